/*
 * Streams repository keys, and the versions of one key, as cold observables that page through the
 * remote API. Each subscription starts its own background loop. The loop requests a page, emits
 * its items and follows the continuation token until the server returns none or the subscription
 * is disposed. Failures reach subscribers through OnError, wrapped as repository exceptions.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Deployment.Repository.Source
{
    internal class RemoteRepositoryEnumerator<TKey, TVersion>
    {
        private readonly HttpClient _httpClient;
        private readonly GetRequestUrlDelegate _getRequestUrl;
        private readonly IArtifactHandler<TKey, TVersion> _artifactHandler;
        private readonly JsonConverter[] _jsonConverters;

        public RemoteRepositoryEnumerator(HttpClient httpClient, GetRequestUrlDelegate getRequestUrl, IArtifactHandler<TKey, TVersion> artifactHandler, IEnumerable<JsonConverter> jsonConverters)
        {
            _httpClient = httpClient;
            _getRequestUrl = getRequestUrl;
            _artifactHandler = artifactHandler;
            _jsonConverters = jsonConverters?.ToArray() ?? throw new ArgumentNullException(nameof(jsonConverters));
        }

        public IObservable<TKey> EnumerateKeys()
        {
            return Observable.Create<TKey>(o =>
            {
                // There is one token source per subscription; disposing the subscription cancels
                // it, and the loop checks it only between pages.
                var cts = new CancellationTokenSource();

                // The token passed to Task.Run only stops the loop from starting if cancellation
                // comes before the task is scheduled.
                Task.Run(async () =>
                {
                    try
                    {
                        string? continuationToken = null;
                        do
                        {
                            var requestUri = new Uri(_getRequestUrl("keys", continuationToken, null), UriKind.Relative);
                            // Paging example: page one returns keys a and b with token t1. The
                            // next request carries ?continuationToken=t1 and returns c with no
                            // token, so a, b and c are emitted and the sequence completes.
                            var response = JsonConvert.DeserializeObject<KeysResponse<TKey>>(await _httpClient.GetStringAsync(requestUri), _jsonConverters)!;

                            // A page without Items throws here and ends the sequence through
                            // OnError.
                            foreach (var item in response.Items!)
                            {
                                o.OnNext(item.Key!);
                            }

                            continuationToken = response.ContinuationToken;
                        } while (continuationToken != null && !cts.IsCancellationRequested);

                        o.OnCompleted();
                    }
                    catch (Exception ex)
                    {
                        o.OnError(RepositoryException.Wrap(ex));
                    }
                }, cts.Token);

                return Disposable.Create(cts.Cancel);
            });
        }


        public IObservable<ArtifactId<TKey, TVersion>> EnumerateVersions(TKey key)
        {
            // The key parameters are computed once per EnumerateVersions call and shared by all
            // subscriptions and pages; the URL delegate copies them before adding the token.
            var parameters = new Dictionary<string, string>();
            _artifactHandler.PutKeyIntoDictionary(key, parameters);

            return Observable.Create<ArtifactId<TKey, TVersion>>(o =>
            {
                var cts = new CancellationTokenSource();

                Task.Run(async () =>
                {
                    try
                    {
                        string? continuationToken = null;
                        do
                        {
                            var requestUri = new Uri(_getRequestUrl("versions", continuationToken, parameters), UriKind.Relative);
                            var response = JsonConvert.DeserializeObject<VersionsResponse<TVersion>>(await _httpClient.GetStringAsync(requestUri), _jsonConverters)!;

                            foreach (var version in response.Versions!)
                            {
                                // Each version is paired with the requested key, because the
                                // response carries versions only.
                                o.OnNext(new ArtifactId<TKey, TVersion>(key, version));
                            }

                            continuationToken = response.ContinuationToken;
                        } while (continuationToken != null && !cts.IsCancellationRequested);

                        o.OnCompleted();
                    }
                    catch (Exception ex)
                    {
                        o.OnError(RepositoryException.Wrap(ex));
                    }
                }, cts.Token);

                return Disposable.Create(cts.Cancel);
            });
        }


        public delegate string GetRequestUrlDelegate(string resource, string? continuationToken, Dictionary<string, string>? parameters);
    }
}
