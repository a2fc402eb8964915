/*
 * Maps artifact keys and versions to slash-separated storage paths and back, and searches proxy
 * storage for paths that already exist. Each path has a key section, then a version section, then
 * a leaf name. A section is the artifact handler's dictionary written as sorted, escaped
 * name=value pairs joined by '&'. The Get methods build paths directly from values. The Find
 * methods enumerate stored objects, parse their sections back through the handler and match them
 * with the handler's comparers, so they find stored paths whose text differs whenever the comparer
 * still calls the values equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Deployment.Storage;

namespace Deployment.Repository.Virtual
{
    internal class ProxyRepositoryMapping<TKey, TVersion>
    {
        private readonly IStorage _proxyStorage;
        private readonly IArtifactHandler<TKey, TVersion> _artifactHandler;
        /// <summary>
        /// When true, FindPrefix(key) emits a prefix for every matching stored object instead of
        /// stopping at the first, so one key can yield the same prefix several times.
        /// </summary>
        private readonly bool _findKeyTakeAll;

        public ProxyRepositoryMapping(IStorage proxyStorage, IArtifactHandler<TKey, TVersion> artifactHandler, bool findKeyTakeAll)
        {
            _proxyStorage = proxyStorage;
            _artifactHandler = artifactHandler;
            _findKeyTakeAll = findKeyTakeAll;
        }

        #region Mapping

        public bool TryGetKey(string storageKey, out TKey result)
        {
            return TryGetPart(storageKey, 0, _artifactHandler.GetKeyFromDictionary, out result);
        }

        public bool TryGetVersion(string storageKey, out TVersion result)
        {
            return TryGetPart(storageKey, 1, _artifactHandler.GetVersionFromDictionary, out result);
        }

        public ArtifactId<TKey, TVersion>? GetArtifactId(string storageKey)
        {
            if (TryGetKey(storageKey, out var key) && TryGetVersion(storageKey, out var version))
                return new ArtifactId<TKey, TVersion>(key, version);
            else
                return null;
        }

        /// <summary>
        /// Reads the section at the given slash position and parses it into a dictionary for the
        /// handler; for example 'name=app/v=1.0/content' at level 1 gives {v: 1.0}. A missing
        /// section, a pair without '=', a repeated name or an exception from the handler all yield
        /// false with a default result.
        /// </summary>
        private static bool TryGetPart<T>(string storageKey, int level, Func<Dictionary<string, string>, T> func, out T result)
        {
            result = default!;
            try
            {
                var part = storageKey.Split('/').ElementAtOrDefault(level);
                if (part == null)
                    return false;

                var keyValues = part.Split('&').Select(entry =>
                {
                    var t = entry.Split('=');
                    return (Uri.UnescapeDataString(t[0]), Uri.UnescapeDataString(t[1]));
                }).ToDictionary(t => t.Item1, t => t.Item2);

                result = func(keyValues);

                return true;
            }
            catch { return false; }
        }

        #endregion

        #region Mapping

        public string GetPrefix(TKey key)
        {
            return GetSectionFromPart(key, _artifactHandler.PutKeyIntoDictionary) + "/";
        }

        /// <summary>
        /// For a handler that writes name=app and v=1.0, this returns 'name=app/v=1.0/', and the
        /// etag, metadata and content paths below append their leaf to it.
        /// </summary>
        public string GetPrefix(TKey key, TVersion version)
        {
            if (key is null) throw new ArgumentNullException(nameof(key));
            if (version is null) throw new ArgumentNullException(nameof(version));

            var keySection = GetSectionFromPart(key, _artifactHandler.PutKeyIntoDictionary);

            var versionSection = GetSectionFromPart(version, _artifactHandler.PutVersionIntoDictionary);

            return keySection + "/" + versionSection + "/";
        }

        private static string GetSectionFromPart<T>(T part, Action<T, Dictionary<string, string>> action)
        {
            var dictionary = new Dictionary<string, string>();
            action(part, dictionary);
            // An empty dictionary is written as a lone '=', which parses back to one empty name
            // and value, so a section is never empty and the path never contains '//'.
            if (dictionary.Count == 0)
                dictionary[""] = "";
            // Sorting the names makes equal dictionaries produce identical text whatever order the
            // handler inserted them in.
            var parts = dictionary.Keys.OrderBy(k => k).Select(k => $"{Uri.EscapeDataString(k)}={Uri.EscapeDataString(dictionary[k])}");
            return string.Join("&", parts);
        }

        public string GetETagPath(TKey key, TVersion version)
        {
            return GetPrefix(key, version) + "etag";
        }

        public string GetMetadataPath(TKey key, TVersion version)
        {
            return GetPrefix(key, version) + "metadata";
        }

        public string GetContentPath(TKey key, TVersion version)
        {
            return GetPrefix(key, version) + "content";
        }

        #endregion Mapping

        #region InternalMapping

        /// <summary>
        /// Scans all stored objects rather than a single prefix, because keys are compared only
        /// after parsing, not by their section text.
        /// </summary>
        public IObservable<string> FindPrefix(TKey key)
        {
            if (_findKeyTakeAll)
            {
                return _proxyStorage.EnumerateObjects()
                    .Where(storageKey => TryGetKey(storageKey, out var itKey) && _artifactHandler.KeyComparer.Compare(itKey, key) == 0)
                    .Select(storageKey => storageKey.Split('/').First() + "/");
            }
            return _proxyStorage.EnumerateObjects()
                .Where(storageKey => TryGetKey(storageKey, out var itKey) && _artifactHandler.KeyComparer.Compare(itKey, key) == 0)
                .Select(storageKey => storageKey.Split('/').First() + "/")
                .Take(1);
        }

        /// <summary>
        /// Searches only under each found key prefix, trims a match to its first two sections, and
        /// stops after the first match.
        /// </summary>
        public IObservable<string> FindPrefix(TKey key, TVersion version)
        {
            return FindPrefix(key)
                .SelectMany(storageKey => _proxyStorage.EnumerateObjects(storageKey))
                .Where(storageKey => TryGetVersion(storageKey, out var itVersion) && _artifactHandler.VersionComparer.Compare(itVersion, version) == 0)
                .Select(storageKey => string.Join("/", storageKey.Split('/').Take(2)) + "/")
                .Take(1);
        }

        public async Task<string?> FindPrefixAsync(TKey key, TVersion version)
        {
            // The first prefix completes the task, so the later completion's TrySetResult does
            // nothing; completion without any match gives null.
            var tcs = new TaskCompletionSource<string?>();
            FindPrefix(key, version)
                .Subscribe(pfx => tcs.TrySetResult(pfx), ex => tcs.TrySetException(ex), () => tcs.TrySetResult(null));
            return await tcs.Task;
        }

        /// <summary>
        /// When no prefix is found, the null result concatenates as an empty string, so this
        /// returns just 'etag'.
        /// </summary>
        public async Task<string> FindGetETagPathAsync(TKey key, TVersion version)
        {
            return await FindPrefixAsync(key, version) + "etag";
        }

        public async Task<string> FindMetadataPathAsync(TKey key, TVersion version)
        {
            return await FindPrefixAsync(key, version) + "metadata";
        }
        public async Task<string> FindContentPathAsync(TKey key, TVersion version)
        {
            return await FindPrefixAsync(key, version) + "content";
        }
        #endregion InternalMapping
    }
}
