namespace Deployment.Repository.Package.Content
{
    /// <summary>
    /// The package file taken out of a content download; disposing it disposes the stream.
    /// </summary>
    public sealed class OpenPackageResult : IDisposable
    {
        public OpenPackageResult(Stream stream, string fileName)
        {
            Stream = stream ?? throw new ArgumentNullException(nameof(stream));
            FileName = fileName;
        }

        public Stream Stream { get; }

        public string FileName { get; }

        public void Dispose() => Stream.Dispose();
    }
}
