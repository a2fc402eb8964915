/*
 * Mirrors every artifact version of a source repository into proxy storage and publishes a summary
 * of each run through WhenUpdated. TryUpdate starts a run, and the _updating flag rejects
 * overlapping runs until the run's final step clears it. Artifacts are pulled one at a time,
 * metadata first and then content, using each artifact's stored ETag. After that, storage objects
 * whose artifact was not seen in the run are deleted. The final step writes a cache trigger object
 * when anything changed, rebuilds or patches the "__BrowseData" index, and then publishes the
 * result. A per-run State object carries the result and a lazily loaded snapshot of storage keys.
 * The _updatedBrowseData field collects browse data extracted during the run and is cleared after
 * the result is published.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Deployment.Common;
using Deployment.Repository.Internal;
using Deployment.Storage;
using Newtonsoft.Json;

namespace Deployment.Repository.Virtual
{
    internal class ProxyRepositoryUpdater<TKey, TVersion, TArtifactBrowseData>
        where TArtifactBrowseData : ArtifactBrowseData<TKey, TVersion>
    {
        private readonly IRepository<TKey, TVersion> _sourceRepository;
        private readonly IStorage _proxyStorage;
        private readonly ProxyRepositoryMapping<TKey, TVersion> _mapping;
        private readonly IEqualityComparer<TKey> _keyEqualityComparer;
        private readonly IEqualityComparer<ArtifactId<TKey, TVersion>> _artifactEqualityComparer;
        private readonly Func<bool> _disposedFunc;
        /// <summary>
        /// Set by TryUpdate and reset only near the end of DeleteMissingArtifactsAndFinish, just
        /// before the result is published.
        /// </summary>
        private bool _updating;
        private readonly Subject<ProxyRepositoryUpdateResult<TKey, TVersion>> _whenUpdatedSubject =
            new Subject<ProxyRepositoryUpdateResult<TKey, TVersion>>();
        /// <summary>
        /// Browse data extracted from metadata downloads in the current run, grouped by key.
        /// GetUpdatedBrowseData looks values up here by version, and the collection is cleared once
        /// the result has been published.
        /// </summary>
        private readonly Dictionary<TKey, List<TArtifactBrowseData>> _updatedBrowseData;
        /// <summary>
        /// Used only while pulling metadata. When it is null, no browse data is gathered during
        /// pulls.
        /// </summary>
        private readonly Func<TKey, TVersion, RepositoryMetadataDownload, TArtifactBrowseData>? _extractBrowseDataFromRepo;
        /// <summary>
        /// Used only when the browse-data index is rebuilt from storage. ExtractBrowseData
        /// dereferences it without a null check.
        /// </summary>
        private readonly Func<TKey, TVersion, StorageObjectContent, TArtifactBrowseData>? _extractBrowseDataFromStorage;
        private readonly JsonConverter[] _jsonConverters;

        public ProxyRepositoryUpdater(
            IRepository<TKey, TVersion> sourceRepository,
            IStorage proxyStorage,
            ProxyRepositoryMapping<TKey, TVersion> mapping,
            IEqualityComparer<ArtifactId<TKey, TVersion>> artifactEqualityComparer,
            IEqualityComparer<TKey> keyEqualityComparer,
            Func<TKey, TVersion, RepositoryMetadataDownload, TArtifactBrowseData>? extractBrowseDataFromRepo,
            Func<TKey, TVersion, StorageObjectContent, TArtifactBrowseData>? extractBrowseDataFromStorage,
            Func<bool> disposedFunc,
            JsonConverter[] jsonConverters)
        {
            this._sourceRepository = sourceRepository;
            this._proxyStorage = proxyStorage;
            this._mapping = mapping;
            this._artifactEqualityComparer = artifactEqualityComparer;
            this._keyEqualityComparer = keyEqualityComparer;
            this._disposedFunc = disposedFunc;
            this._extractBrowseDataFromRepo = extractBrowseDataFromRepo;
            this._extractBrowseDataFromStorage = extractBrowseDataFromStorage;
            this._updatedBrowseData = new Dictionary<TKey, List<TArtifactBrowseData>>(keyEqualityComparer);
            this._jsonConverters = jsonConverters;
        }

        public IObservable<ProxyRepositoryUpdateResult<TKey, TVersion>> WhenUpdated => this._whenUpdatedSubject;

        /// <summary>
        /// Returns false and does nothing if a run is already in progress. The returned task
        /// completes after the pull pass. The deletion pass runs from a subscription that is not
        /// awaited, so it and the publishing of the result can finish later.
        /// </summary>
        public async Task<bool> TryUpdate(long sequence, CancellationToken stoppingToken)
        {
            if (this._updating)
            {
                return false;
            }

            this._updating = true;

            await this.BeginUpdate(sequence, stoppingToken);

            return true;
        }

        private async Task BeginUpdate(long sequence, CancellationToken stoppingToken)
        {
            var state = new State { Result = new ProxyRepositoryUpdateResult<TKey, TVersion>(sequence, this._artifactEqualityComparer) };
            // The linked source is cancelled when stoppingToken fires or the owner reports
            // disposal. The same source is then passed to the deletion pass.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);

            // Versions of all keys are flattened into one stream of artifacts. TakeUntil evaluates
            // its predicate once per artifact and ends the stream only when the owner is disposed.
            // A stop request only cancels the token, so any remaining pulls run with an already
            // cancelled token.
            await this._sourceRepository.EnumerateKeys()
                .SelectMany(key => this._sourceRepository.EnumerateVersions(key))
                .TakeUntil(_ =>
                {
                    var disposed = this._disposedFunc();
                    if (disposed || stoppingToken.IsCancellationRequested)
                    {
                        cts.Cancel();
                    }

                    return disposed;
                })
                .Select(artifact => Observable.FromAsync(() => this.PullArtifactAsync(artifact, state, cts.Token)))
                .Concat()
                .Finally(() =>
                {
                    // Finally runs whether the pull stream completes, fails or is cut short. That
                    // way the deletion pass and the publishing of the result still happen.
                    this.DeleteMissingArtifactsAndFinish(state, cts);
                })
                .FromObservableAsync();
        }

        /// <summary>
        /// Any failure is stored in the result rather than thrown, so one bad artifact does not end
        /// the run; that artifact counts as unchanged, so its cached objects are kept.
        /// </summary>
        private async Task PullArtifactAsync(ArtifactId<TKey, TVersion> artifact, State state, CancellationToken cancellationToken)
        {
            try
            {
                // Storage keys are listed once per run, at the first pull. GetStoredETagAsync then
                // checks this snapshot instead of querying storage for each artifact.
                if (state.ProxyStorageKeys == null)
                {
                    IEnumerable<string> keys = await this._proxyStorage.EnumerateObjectsAsync(null, cancellationToken);
                    state.ProxyStorageKeys = new HashSet<string>(keys);
                }

                TKey key = artifact.Key;
                TVersion version = artifact.Version;

                // One stored ETag is sent with both the metadata and the content request.
                string? storedETag = await this.GetStoredETagAsync(key, version, state, cancellationToken);
                string metadataPath = this._mapping.GetMetadataPath(key, version);
                string contentPath = this._mapping.GetContentPath(key, version);

                // Only the content result decides the classification. Content path absent and an
                // ETag returned means Added. Path present and an ETag returned means Changed. A
                // null ETag means Unchanged.
                await this.PullArtifactPartAsync(key, version, metadataPath, storedETag, this._sourceRepository.GetMetadataAsync, cancellationToken);
                var (added, newETag) = await this.PullArtifactPartAsync(key, version, contentPath, storedETag, this._sourceRepository.GetContentAsync, cancellationToken);

                if (newETag != null)
                {
                    // The new ETag is written only after the content has been stored, so the next
                    // run sends it with its requests.
                    string eTagPath = this._mapping.GetETagPath(key, version);
                    using Stream stream = new MemoryStream(Encoding.UTF8.GetBytes(newETag));
                    await this._proxyStorage.CreateObjectAsync(eTagPath, stream, cancellationToken);

                    if (added)
                    {
                        state.Result.AddedArtifacts.Add(artifact);
                    }
                    else
                    {
                        state.Result.ChangedArtifacts.Add(artifact);
                    }
                }
                else
                {
                    state.Result.UnchangedArtifacts.Add(artifact);
                }
            }
            catch (Exception ex)
            {
                state.Result.Exceptions.Add(ex);
                state.Result.UnchangedArtifacts.Add(artifact);
            }
        }

        private async Task<(bool added, string? newETag)> PullArtifactPartAsync<TDownload>(
            TKey key, TVersion version, string path, string? storedETag, Func<TKey, TVersion, string?, IProgress<RepositoryProgressInfo>?, CancellationToken, bool, Task<TDownload>> downloadFunc,
            CancellationToken cancellationToken) where TDownload : RepositoryDownloadBase
        {
            // A stored ETag is forwarded only for a part that still exists in storage. A part
            // missing from storage is requested without it.
            bool pathExists = await this._proxyStorage.ExistsObjectAsync(path, cancellationToken);
            if (!pathExists)
            {
                storedETag = null;
            }

            var download = await downloadFunc(key, version, storedETag, null, cancellationToken, false);
            try
            {
                // A null download means there is nothing to write, and the caller sees (false,
                // null).
                if (download == null)
                {
                    return (false, null);
                }
                // Content downloads fail this type test, so browse data is gathered from metadata
                // downloads only.
                if (this._extractBrowseDataFromRepo != null && download is RepositoryMetadataDownload metadataDownload)
                {
                    if (!this._updatedBrowseData.TryGetValue(key, out List<TArtifactBrowseData>? values))
                    {
                        values = new List<TArtifactBrowseData>();
                        this._updatedBrowseData.Add(key, values);
                    }

                    TArtifactBrowseData artifactData = this._extractBrowseDataFromRepo(key, version, metadataDownload);
                    values.Add(artifactData);
                }
                // The part is overwritten in storage. The added flag is true exactly when the path
                // did not exist before this pull.
                await this._proxyStorage.CreateObjectAsync(path, download.OpenStream(), cancellationToken);

                return (!pathExists, download.ETag);
            }
            finally
            {
                // The download is disposed even when the storage write throws.
                download?.Dispose();
            }
        }

        /// <summary>
        /// Requires state.ProxyStorageKeys to be loaded already, which PullArtifactAsync does
        /// first. Returns null when the ETag object is absent from the snapshot, or when it
        /// vanished after the snapshot was taken.
        /// </summary>
        private async Task<string?> GetStoredETagAsync(TKey key, TVersion version, State state, CancellationToken cancellationToken)
        {
            try
            {
                string eTagPath = this._mapping.GetETagPath(key, version);
                if (!state.ProxyStorageKeys!.Contains(eTagPath))
                {
                    return null;
                }

                return await ProxyRepositoryBase<TKey, TVersion, TArtifactBrowseData>.GetStringOrThrowAsync(this._proxyStorage, eTagPath, cancellationToken);
            }
            catch (StorageNoSuchKeyException)
            {
                return null;
            }
        }

        private void DeleteMissingArtifactsAndFinish(State state, CancellationTokenSource cts)
        {
            // Every storage object is visited. Keys that map to no artifact are left alone. An
            // artifact with several objects, such as metadata, content and ETag, has each object
            // deleted separately, but it enters DeletedArtifacts once because that collection is a
            // set.
            this._proxyStorage.EnumerateObjects()
                .TakeUntil(_ =>
                {
                    var disposed = this._disposedFunc();
                    // The cts.Token check only matters if the token was already cancelled. It
                    // re-cancels the source so in-flight deletes stop.
                    if (disposed || cts.Token.IsCancellationRequested)
                    {
                        cts.Cancel();
                    }

                    return disposed;
                })
                .Select(storageKey => (artifact: this._mapping.GetArtifactId(storageKey), storageKey))
                .Where(t => t.artifact != null)
                .Select(t => Observable.FromAsync(() => this.MaybeDeleteMissingArtifactAsync(t.artifact!, t.storageKey, state.Result, cts.Token)))
                .Concat()
                .Finally(() =>
                {
                    // Only additions, changes and deletions count as changes. A run with only
                    // unchanged artifacts and exceptions writes no cache trigger.
                    bool anyChanges = state.Result.AddedArtifacts.Any() || state.Result.ChangedArtifacts.Any() || state.Result.DeletedArtifacts.Any();
                    if (anyChanges)
                    {
                        try
                        {
                            // tell consumers that the cache has changed
                            DateTimeOffset now = this._sourceRepository.Environment.Scheduler.Now;
                            using Stream timestampStream = new MemoryStream(BitConverter.GetBytes(now.Ticks));
                            this._proxyStorage.CreateObjectAsync("__CacheTrigger", timestampStream).Wait();
                        }
                        catch (Exception ex)
                        {
                            state.Result.Exceptions.Add(new InvalidOperationException("Error during the update of the cache trigger: " + ex.GetDetailedMessage(), ex));
                        }
                    }

                    try
                    {
                        // Runs even when nothing changed, so a missing or unreadable index is
                        // still rebuilt. Failures here and in the trigger write are recorded in
                        // the result instead of being thrown.
                        this.UpdateOrCreateBrowseDataObjectAsync(state.Result, anyChanges).Wait();
                    }
                    catch (Exception ex)
                    {
                        state.Result.Exceptions.Add(new InvalidOperationException("Error during the update of the browse data: " + ex.GetDetailedMessage(), ex));
                    }

                    // The flag is cleared before OnNext, so a subscriber reacting to the result
                    // can already start a new run.
                    this._updating = false;
                    this._whenUpdatedSubject.OnNext(state.Result);
                    this._updatedBrowseData.Clear();
                })
                .Subscribe();
        }

        private async Task MaybeDeleteMissingArtifactAsync(ArtifactId<TKey, TVersion> artifact, string storageKey,
            ProxyRepositoryUpdateResult<TKey, TVersion> result, CancellationToken cancellationToken)
        {
            // Artifacts seen in this run keep their objects. This includes artifacts whose pull
            // failed, because those were recorded as unchanged.
            if (result.AddedArtifacts.Contains(artifact) || result.ChangedArtifacts.Contains(artifact) || result.UnchangedArtifacts.Contains(artifact))
            {
                return;
            }

            try
            {
                // A failed delete is swallowed, and the artifact is then not recorded as deleted
                // for that object.
                await this._proxyStorage.DeleteObjectAsync(storageKey, cancellationToken);
                result.DeletedArtifacts.Add(artifact);
            }
            catch
            {
                // ignored
            }
        }

        private async Task UpdateOrCreateBrowseDataObjectAsync(ProxyRepositoryUpdateResult<TKey, TVersion> updateResult, bool anyChanges)
        {
            List<ArtifactBrowseDataCollectionWithSameKey<TKey, TVersion, TArtifactBrowseData>>? newBrowseDataList = null;
            // A missing index and an unreadable one, either deserializing to null or throwing
            // JsonException, are both rebuilt from storage. A readable index is patched only when
            // anyChanges is true. Otherwise newBrowseDataList stays null and nothing is written.
            if (!await this._proxyStorage.ExistsObjectAsync("__BrowseData"))
            {
                newBrowseDataList = await this.CreateBrowseDataFromProxyStorageAsync();
            }
            else
            {
                using StorageObjectContent content = await this._proxyStorage.GetObjectContentAsync("__BrowseData");
                try
                {
                    List<ArtifactBrowseDataCollectionWithSameKey<TKey, TVersion, TArtifactBrowseData>>? currentBrowseDataList =
                        ArtifactBrowseDataHelper.Deserialize<TKey, TVersion, TArtifactBrowseData>(content.Stream, this._jsonConverters);
                    if (currentBrowseDataList == null)
                    {
                        newBrowseDataList = await this.CreateBrowseDataFromProxyStorageAsync();
                    }
                    else
                    {
                        if (anyChanges)
                        {
                            newBrowseDataList = this.CreateUpdatedBrowseData(currentBrowseDataList, updateResult);
                        }
                    }
                }
                catch (JsonException)
                {
                    newBrowseDataList = await this.CreateBrowseDataFromProxyStorageAsync();
                }
            }

            if (newBrowseDataList != null)
            {
                using Stream stream = ArtifactBrowseDataHelper.Serialize<TKey, TVersion, TArtifactBrowseData>(newBrowseDataList, this._jsonConverters);
                await this._proxyStorage.CreateObjectAsync("__BrowseData", stream);
            }
        }

        private List<ArtifactBrowseDataCollectionWithSameKey<TKey, TVersion, TArtifactBrowseData>> CreateUpdatedBrowseData(
            List<ArtifactBrowseDataCollectionWithSameKey<TKey, TVersion, TArtifactBrowseData>> currentBrowseDataList,
            ProxyRepositoryUpdateResult<TKey, TVersion> updateResult)
        {
            // Duplicate keys in the stored list make ToDictionary throw. The caller's Finally
            // records that exception.
            var browseDataByKeyDict = currentBrowseDataList.ToDictionary(i => i.Key, this._keyEqualityComparer);

            // New keys are appended to currentBrowseDataList itself, so the projection below also
            // covers the collections added here.
            foreach (ArtifactId<TKey, TVersion> artifactId in updateResult.AddedArtifacts)
            {
                if (!browseDataByKeyDict.TryGetValue(artifactId.Key, out ArtifactBrowseDataCollectionWithSameKey<TKey, TVersion, TArtifactBrowseData>? sameKeyColl))
                {
                    sameKeyColl = new ArtifactBrowseDataCollectionWithSameKey<TKey, TVersion, TArtifactBrowseData>
                    {
                        Key = artifactId.Key,
                        Collection = new List<TArtifactBrowseData>()
                    };
                    browseDataByKeyDict.Add(sameKeyColl.Key, sameKeyColl);
                    currentBrowseDataList.Add(sameKeyColl);
                }

                TArtifactBrowseData browseData = this.GetUpdatedBrowseData(artifactId.Key, artifactId.Version);
                sameKeyColl.Collection.Add(browseData);
            }

            return currentBrowseDataList
                .Select(collWithSameKey =>
                {
                    // Items are looked up directly in the result sets. A deleted item becomes
                    // null, and a changed item is replaced by this run's extracted data. A changed
                    // item with no extracted data also ends up null, so it is dropped.
                    IEnumerable<TArtifactBrowseData> collWithoutChangedOrDeleted =
                        from item in collWithSameKey.Collection
                        let value = updateResult.DeletedArtifacts.Contains(item) ? null : item // Remove deleted ones
                        let updatedValue = updateResult.ChangedArtifacts.Contains(item) ? this.GetUpdatedBrowseData(item.Key, item.Version) : value // Update changed ones
                        where updatedValue != null
                        select updatedValue;

                    var updatedColl = new ArtifactBrowseDataCollectionWithSameKey<TKey, TVersion, TArtifactBrowseData>
                    {
                        Key = collWithSameKey.Key,
                        Collection = collWithoutChangedOrDeleted.ToList(),
                    };
                    return updatedColl;
                })
                .Where(collWithSameKey => collWithSameKey.Collection.Count > 0)
                .ToList();
        }

        private async Task<List<ArtifactBrowseDataCollectionWithSameKey<TKey, TVersion, TArtifactBrowseData>>> CreateBrowseDataFromProxyStorageAsync()
        {
            // This source is cancelled only on disposal. A stop request from TryUpdate's caller
            // does not reach the rebuild.
            using var cts = new CancellationTokenSource();
            IEnumerable<TArtifactBrowseData> browseData = await this._proxyStorage.EnumerateObjects()
                .TakeUntil(_ =>
                {
                    var disposed = this._disposedFunc();
                    if (disposed)
                    {
                        cts.Cancel();
                    }

                    return disposed;
                })
                .Select(storageKey => this._mapping.GetArtifactId(storageKey))
                .Where(artifactId => artifactId != null)
                .Distinct(this._artifactEqualityComparer)
                .Select(artifactId => Observable.FromAsync(() => this.ExtractBrowseData(artifactId!, cts)))
                .Concat()
                .FromObservableAsync();

            var browseDataByKeyDict = new Dictionary<TKey, ArtifactBrowseDataCollectionWithSameKey<TKey, TVersion, TArtifactBrowseData>>(this._keyEqualityComparer);
            foreach (TArtifactBrowseData item in browseData)
            {
                // Null extraction results are skipped. The remaining items are grouped by key
                // using the key comparer.
                if (item != null)
                {
                    if (!browseDataByKeyDict.TryGetValue(item.Key, out ArtifactBrowseDataCollectionWithSameKey<TKey, TVersion, TArtifactBrowseData>? sameKeyColl))
                    {
                        sameKeyColl = new ArtifactBrowseDataCollectionWithSameKey<TKey, TVersion, TArtifactBrowseData>
                        {
                            Key = item.Key,
                            Collection = new List<TArtifactBrowseData>()
                        };
                        browseDataByKeyDict.Add(item.Key, sameKeyColl);
                    }

                    sameKeyColl.Collection.Add(item);
                }
            }

            return browseDataByKeyDict.Values.ToList();
        }

        private async Task<TArtifactBrowseData> ExtractBrowseData(ArtifactId<TKey, TVersion> artifactId, CancellationTokenSource cts)
        {
            string metadataPath = this._mapping.GetMetadataPath(artifactId.Key, artifactId.Version);
            using StorageObjectContent content = await this._proxyStorage.GetObjectContentAsync(metadataPath, null, cts.Token);
            return this._extractBrowseDataFromStorage!(artifactId.Key, artifactId.Version, content);

        }

        private TArtifactBrowseData? GetUpdatedBrowseData(TKey key, TVersion version)
        {
            if (this._updatedBrowseData.TryGetValue(key, out List<TArtifactBrowseData>? values))
            {
                // Returns the first entry whose version Equals the requested one. Returns null
                // when the key was not gathered in this run or no version matches.
                return values.FirstOrDefault(item => item.Version.Equals(version));
            }

            return null;
        }

        /// <summary>
        /// Created once per run by BeginUpdate and shared by every pull and by the final step of
        /// that run.
        /// </summary>
        private class State
        {
            public ProxyRepositoryUpdateResult<TKey, TVersion> Result { get; set; } = null!;
            public HashSet<string>? ProxyStorageKeys { get; set; }
        }
    }
}
