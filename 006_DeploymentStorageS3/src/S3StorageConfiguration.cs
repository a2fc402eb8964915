namespace Deployment.Storage.S3
{
	/// <summary>
	/// Configuration for <see cref="S3Storage"/>.
	/// </summary>
	public class S3StorageConfiguration
	{
		/// <summary>
		/// AWS region system name (e.g. "eu-central-1"); absent: the region from environment or config, else EU Central 1.
		/// </summary>
		public string? Region { get; set; }
		/// <summary>
		/// Access key and secret key; both absent: IAM role, credential files or environment variables.
		/// </summary>
		public string? AccessKey { get; set; }
		public string? SecretKey { get; set; }
		public string? Bucket { get; set; }
		/// <summary>
		/// Name of the SQS queue that receives the bucket's event notifications.
		/// </summary>
		public string? Queue { get; set; }
		public bool CreateIfNotExisting { get; set; }
		public bool DeleteOnDispose { get; set; }
		/// <summary>
		/// Address of an S3/SQS compatible service (e.g. "http://127.0.0.1:5000"); absent: the normal AWS endpoint.
		/// </summary>
		public string? ServiceUrl { get; set; }
	}
}
