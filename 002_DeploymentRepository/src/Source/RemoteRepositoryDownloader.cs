/*
 * Downloads metadata, content and browse-data archives over HTTP for a remote repository. The
 * metadata and content methods turn the key and version into query parameters through the artifact
 * handler. Each method builds a URL with the shared delegate and passes it to DownloadArchiveAsync
 * along with the factory of the matching download type. That factory reads the response using the
 * file system and the AsyncContext.
 */
using Deployment.Repository.Internal;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Deployment.Repository.Source
{
    internal class RemoteRepositoryDownloader<TKey, TVersion>
    {
        private readonly HttpClient _httpClient;
        private readonly GetRequestUrlDelegate _getRequestUrl;
        private readonly IArtifactHandler<TKey, TVersion> _artifactHandler;
        private readonly IFileSystem _fileSystem;

        public RemoteRepositoryDownloader(HttpClient httpClient, GetRequestUrlDelegate getRequestUrl, IArtifactHandler<TKey, TVersion> artifactHandler, IFileSystem fileSystem)
        {
            _httpClient = httpClient;
            _getRequestUrl = getRequestUrl;
            _artifactHandler = artifactHandler;
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Key and version parameters are filled before any await, so exceptions from the artifact
        /// handler are thrown from this call directly. URL building and the request run inside the
        /// returned task.
        /// </summary>
        public Task<RepositoryMetadataDownload> GetMetadataAsync(TKey key, TVersion version, string? etag, AsyncContext ctx)
        {
            var parameters = new Dictionary<string, string>();
            _artifactHandler.PutKeyIntoDictionary(key, parameters);
            _artifactHandler.PutVersionIntoDictionary(version, parameters);
            return GetMetadataAsyncInternal(etag, ctx, parameters);
        }

        private async Task<RepositoryMetadataDownload> GetMetadataAsyncInternal(string? etag, AsyncContext ctx, Dictionary<string, string> parameters)
        {
            var url = _getRequestUrl("metadata", null, parameters);
            return await DownloadArchiveAsync(url, etag, RepositoryMetadataDownload.CreateFromHttpResponseAsync, ctx);
        }

        /// <summary>
        /// This method is not async, so errors from the artifact handler or the URL delegate are
        /// thrown here instead of faulting the returned task.
        /// </summary>
        public Task<RepositoryContentDownload> GetContentAsync(TKey key, TVersion version, string? etag, AsyncContext ctx)
        {
            var parameters = new Dictionary<string, string>();
            _artifactHandler.PutKeyIntoDictionary(key, parameters);
            _artifactHandler.PutVersionIntoDictionary(version, parameters);
            var url = _getRequestUrl("content", null, parameters);
            return DownloadArchiveAsync(url, etag, RepositoryContentDownload.CreateFromHttpResponseAsync, ctx);
        }

        public async Task<RepositoryBrowseDataDownload> GetBrowseDataAsync(string? etag, AsyncContext ctx)
        {
            var url = _getRequestUrl("browsedata", null, null);
            return await DownloadArchiveAsync(url, etag, RepositoryBrowseDataDownload.CreateFromHttpResponseAsync, ctx);
        }

        private async Task<TDownload?> DownloadArchiveAsync<TDownload>(string requestUrl, string? etag, Func<HttpResponseMessage, IFileSystem, AsyncContext, Task<TDownload>> downloadCtor, AsyncContext ctx)
            where TDownload : RepositoryDownloadBase
        {
            // The URL is relative, so the client's BaseAddress supplies the scheme, host and
            // leading path.
            var uri = new Uri(requestUrl, UriKind.Relative);
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // Sends the etag as a quoted entity tag; a server whose version still matches answers
            // 304.
            if (etag != null)
                request.Headers.Add("If-None-Match", $"\"{etag}\"");

            try
            {
                // ResponseHeadersRead returns once the headers arrive, leaving the body stream for
                // downloadCtor to read.
                var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);

                if (response.StatusCode == HttpStatusCode.NotFound)
                    throw new RepositoryNoSuchArtifactException(await response.Content.ReadAsStringAsync());

                // A 304 returns null, signalling that the copy matching the etag is still current.
                if (response.StatusCode == HttpStatusCode.NotModified)
                    return default;

                return await downloadCtor(response, _fileSystem, ctx);
            }
            catch (Exception ex)
            {
                // Everything is wrapped, including the no-such-artifact exception thrown inside
                // this try block.
                throw RepositoryException.Wrap(ex);
            }
        }

        public delegate string GetRequestUrlDelegate(string resource, string? continuationToken, Dictionary<string, string>? parameters);
    }
}
