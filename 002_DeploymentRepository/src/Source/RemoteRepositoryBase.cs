/*
 * Base for repositories served over HTTP. Both constructors end with an HttpClient and a remote
 * name. They then give the client, the GetRequestUrl method and the base class's ArtifactHandler
 * to an enumerator for key and version listings and to a downloader for archives, so all requests
 * share one client and one URL scheme. The public listing and download methods only delegate,
 * wrapping each call's progress and cancellation token in a new AsyncContext. The repository has
 * no associated storages or repositories and counts as initialized on its own.
 */
using Deployment.Common;
using Deployment.Repository.Internal;
using Deployment.Storage;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO.Abstractions;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text;

namespace Deployment.Repository.Source
{
    public abstract class RemoteRepositoryBase<TKey, TVersion> : RepositoryBase<TKey, TVersion>
    {
        private readonly RemoteRepositoryEnumerator<TKey, TVersion> _enumerator;
        private readonly RemoteRepositoryDownloader<TKey, TVersion> _downloader;

        /// <summary>
        /// Uses the caller's HttpClient as given, including its BaseAddress, which the relative
        /// request URLs depend on.
        /// </summary>
        protected RemoteRepositoryBase(string localName, bool isPublic, HttpClient httpClient, string remoteName, IEnvironment environment, JsonConverter[] jsonConverters)
            : base(environment, false)
        {
            Name = localName ?? throw new ArgumentNullException(nameof(localName));
            IsPublic = isPublic;
            HttpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            RemoteName = remoteName ?? throw new ArgumentNullException(nameof(remoteName));

            _enumerator = new RemoteRepositoryEnumerator<TKey, TVersion>(HttpClient, GetRequestUrl, ArtifactHandler, jsonConverters);
            _downloader = new RemoteRepositoryDownloader<TKey, TVersion>(HttpClient, GetRequestUrl, ArtifactHandler, environment.FileSystem);
        }

        protected RemoteRepositoryBase(RemoteRepositoryConfiguration<TKey, TVersion> configuration, IEnvironment environment, JsonConverter[] jsonConverters)
            : base(environment, true)
        {
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));

            Name = configuration.Name ?? throw new ConfigurationErrorsException("Name is missing.");
            IsPublic = configuration.IsPublic;

            if (configuration.BaseAddress == null)
                throw new ConfigurationErrorsException("BaseAddress is missing.");

            // TryCreate leaves baseAddress null for a relative or malformed address, and the next
            // check turns that into a configuration error.
            Uri.TryCreate(configuration.BaseAddress, UriKind.Absolute, out var baseAddress);
            if (baseAddress == null)
                throw new ConfigurationErrorsException($"BaseAddress '{configuration.BaseAddress}' is invalid.");

            // This path creates its own client, and environment.ConfigureHttpClient can adjust it
            // before any request is sent.
            HttpClient = new HttpClient() { BaseAddress = baseAddress };
            environment.ConfigureHttpClient(HttpClient);

            RemoteName = configuration.RemoteName ?? throw new ConfigurationErrorsException("RemoteName is missing.");

            _enumerator = new RemoteRepositoryEnumerator<TKey, TVersion>(HttpClient, GetRequestUrl, ArtifactHandler, jsonConverters);
            _downloader = new RemoteRepositoryDownloader<TKey, TVersion>(HttpClient, GetRequestUrl, ArtifactHandler, environment.FileSystem);
        }

        public override string Name { get; }

        public override bool IsPublic { get; }

        public string RemoteName { get; }

        public HttpClient HttpClient { get; }

        public override IObservable<TKey> EnumerateKeys() => _enumerator.EnumerateKeys();

        public override IObservable<ArtifactId<TKey, TVersion>> EnumerateVersions(TKey key) => _enumerator.EnumerateVersions(key);

        public override Task<RepositoryContentDownload> GetContentAsync(TKey key, TVersion version, string? etag = null, IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false)
            => _downloader.GetContentAsync(key, version, etag, new AsyncContext(progress, cancellationToken));

        public override Task<RepositoryMetadataDownload> GetMetadataAsync(TKey key, TVersion version, string? etag = null, IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false)
            => _downloader.GetMetadataAsync(key, version, etag, new AsyncContext(progress, cancellationToken));

        public override Task<RepositoryBrowseDataDownload> GetBrowseDataAsync(string? etag = null, IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false)
            => _downloader.GetBrowseDataAsync(etag, new AsyncContext(progress, cancellationToken));

        public override IEnumerable<IStorage> GetAssociatedStorages()
        {
            yield break;
        }

        public override IEnumerable<IRepository<TKey, TVersion>> GetAssociatedRepositories()
        {
            yield break;
        }

        protected override bool IsInitializedSelf => true;

        /// <summary>
        /// Builds the relative path api/1/repositories/{UrlPart}/{RemoteName}/{resource}, plus a
        /// query string with escaped keys and values in dictionary order. Example: resource keys,
        /// token t1 and no parameters give .../keys?continuationToken=t1. The path has no leading
        /// slash, so it resolves against BaseAddress, which keeps its own path only up to the last
        /// slash.
        /// </summary>
        private string GetRequestUrl(string resource, string? continuationToken, Dictionary<string, string>? parameters = null)
        {
            var url = new StringBuilder($"api/1/repositories/{ArtifactHandler.UrlPart}/{RemoteName}/{resource}");

            // Copying leaves the caller's dictionary untouched, which matters because
            // EnumerateVersions reuses one dictionary for every page. A continuationToken entry
            // added here overrides any parameter of the same name.
            parameters = parameters != null ? new Dictionary<string, string>(parameters) : new Dictionary<string, string>();

            if (continuationToken != null)
                parameters["continuationToken"] = continuationToken;

            bool first = true;
            foreach (var pair in parameters!)
            {
                // The first pair starts the query with ?, and later pairs use &. With no pairs,
                // the path is returned without a query.
                url.Append(first ? '?' : '&');
                url.Append(Uri.EscapeDataString(pair.Key));
                url.Append('=');
                url.Append(Uri.EscapeDataString(pair.Value));
                first = false;
            }

            return url.ToString();
        }
    }
}
