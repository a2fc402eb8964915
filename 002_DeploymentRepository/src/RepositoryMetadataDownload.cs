/*
 * Metadata download type built like the other download types: each factory calls
 * RepositoryDownloadBase with a lambda that sets the content type and the direct-URI flag. Stream
 * and HTTP bodies are labelled application/octet-stream; the HTTP path keeps the base's flag, and
 * the stream path passes false. URI-only instances store JSON and are marked direct.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Net.Http;
using System.Threading.Tasks;

using Deployment.Common;
using Deployment.Repository.Internal;

namespace Deployment.Repository
{
    public class RepositoryMetadataDownload : RepositoryDownloadBase
    {
        /// <summary>
        /// Private, leaving the static factories as the only creators, each passing a buffer the
        /// base then owns.
        /// </summary>
        private RepositoryMetadataDownload(TemporaryStream stream, String etag, String contentType, Boolean wasCreatedFromDirectUri)
            : base(stream, etag, contentType, wasCreatedFromDirectUri)
        { }

        public static Task<RepositoryMetadataDownload> CreateFromStreamAsync(Stream stream, String etag, IFileSystem fileSystem, AsyncContext ctx)
        {
            return CreateFromStreamAsync(stream, etag, fileSystem, (s,e) => new RepositoryMetadataDownload(s, e, "application/octet-stream", false), ctx);
        }

        public static Task<RepositoryMetadataDownload> CreateFromHttpResponseAsync(HttpResponseMessage responseMessage, IFileSystem fileSystem, AsyncContext ctx)
        {
            return CreateFromHttpResponseAsync(responseMessage, fileSystem, (s, e, w) => new RepositoryMetadataDownload(s, e, "application/octet-stream", w), ctx);
        }

        public static RepositoryMetadataDownload CreateFromUri(Uri requestUri, String etag, IFileSystem fileSystem)
        {
            // The stored payload is the base's JSON record of the URI and ETag, which is why the
            // label here is application/json.
            return CreateFromUri(requestUri, etag, fileSystem, (s, e) => new RepositoryMetadataDownload(s, e, "application/json", true));
        }
    }
}
