using System;
using System.Text.RegularExpressions;

namespace Deployment.Storage.S3
{
	/// <summary>
	/// A class for doing misc common functions related to S3 storageing.
	/// </summary>
	public static class S3Helper
	{
			/// <summary>
		/// Creates the name of a queue (to receive S3 notifications about storage) from the name of the S3 bucket.
		/// </summary>
		public static string CreateQueueNameFromBucket(string bucket)
		{
			// Every character outside letters, digits, hyphen and underscore becomes a hyphen,
			// then runs of hyphens collapse to one, so "my.bucket..x" gives "s3-my-bucket-x".
			string queue = s_queueReplaceRegex.Replace(bucket, "-");
			queue = s_queueOneHyphenRegex.Replace(queue, "-");
			return "s3-" + queue;
		}

		private static readonly Regex s_queueReplaceRegex = new Regex(@"[^a-zA-Z0-9-_]");
		private static readonly Regex s_queueOneHyphenRegex = new Regex(@"-+");
	}
}
