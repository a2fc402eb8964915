namespace Deployment.Storage.S3
{
	public static class StorageBuilderExtensions
	{
		/// <summary>
		/// Includes support for S3 storage in the builder, under the kind "S3".
		/// </summary>
		public static StorageBuilder UseS3(this StorageBuilder storageBuilder)
			=> storageBuilder.Use<S3StorageConfiguration>("S3", (config, fs) => new S3Storage(config, fs));
	}
}
