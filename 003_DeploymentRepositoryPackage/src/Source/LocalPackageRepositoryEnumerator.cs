/*
 * Lists package keys and versions in a local repository. It scans storage for objects ending in
 * ".package" and maps each to a PackageId through the shared id table. If the table has no entry,
 * the sibling package.manifest is parsed to record the id, with a full package analysis as the
 * fallback. Key enumeration skips folders already identified. Version enumeration scans only the
 * folders the id table links to the key, running a full key enumeration first if the table knows
 * none. Errors in either stream are wrapped with RepositoryException.Wrap.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Abstractions;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using ConcurrentCollections;
using Deployment.Common;
using Deployment.Repository.Package.Internal;
using Deployment.Repository.Versioning;
using Deployment.Storage;

namespace Deployment.Repository.Package.Source;

internal class LocalPackageRepositoryEnumerator : LocalPackageRepositoryCommon
{
    /// <summary>
    /// Deduplicates versions by comparing ids through PackageHandler.Bare rather than by reference.
    /// </summary>
    private readonly ArtifactIdEqualityComparer<PackageKey, SemanticVersion> _equalityComparer = new(PackageHandler.Bare);

    public LocalPackageRepositoryEnumerator(IStorage storage, LocalPackageRepositoryIdTable idTable, LocalPackageRepositoryMetadataStore metadataStore, IFileSystem fileSystem)
        : base(storage, idTable, metadataStore, fileSystem)
    {
    }

    public IObservable<PackageKey> EnumerateKeys()
    {
        // The set is new on each call and is written from concurrent SelectMany callbacks, so it
        // must be thread-safe.
        var ignorableFolders = new ConcurrentHashSet<string>();

        // The try only catches errors while building the pipeline. Errors raised during a
        // subscription go through the Catch operator instead.
        try
        {
            // The folder filter only drops objects that arrive after another object in the same
            // folder has resolved. Overlapping lookups can still both run, and Distinct removes
            // the duplicate key. Tuples with a null Item1 come from objects where neither the
            // manifest nor the full analysis gave an id.
            return _storage
                .EnumerateObjects() // let us enumerate all objects (no separate metadata storage accessed)
                .Where(storageKey => storageKey.EndsWith(".package"))
                .Where(storageKey => !ignorableFolders.Contains(GetPackageFolder(storageKey)))
                .SelectMany(storageKey => _idTable.GetPackageIdAsync(storageKey, () => AnalyzePackageManifestAsync(storageKey, CancellationToken.None)).ToObservable())
                .Where(tuple => tuple.Item1 != null)
                .Do(tuple =>
                {
                    // Item2 is the storage key. With key "a/b/1.0.0/x.package", folder "a/b" is
                    // marked so later objects under it are skipped.
                    string folder = GetPackageFolder(tuple.Item2);
                    ignorableFolders.Add(folder);
                })
                .Select(tuple => tuple.Item1.Key)
                .Distinct()
                .Catch<PackageKey, Exception>(ex => Observable.Throw<PackageKey>(RepositoryException.Wrap(ex)));
        }
        catch(Exception ex)
        {
            throw RepositoryException.Wrap(ex);
        }
    }

    public IObservable<ArtifactId<PackageKey, SemanticVersion>> EnumerateVersions(PackageKey key)
    {
        if (key == null)
        {
            throw new ArgumentNullException(nameof(key));
        }

        // Rejects malformed key parts before any storage or table access.
        PackageHandlerBare.ValidatePackageKeyParts(key.Id?.ToString(), key.Id2, out _);

        try
        {
            // A null folder, from the empty-enumeration fallback or a table miss, yields no
            // objects. Each found object is identified and deduplicated as in EnumerateKeys.
            return _idTable.GetCommonStorageFolders(key, () => EnumerateKeys().SwitchIfEmpty(() => Observable.Return<PackageKey>(null)).ToTask())
                .SelectMany(storageFolder => storageFolder != null ? _storage.EnumerateObjects(storageFolder) : Observable.Empty<string>())
                .Where(storageKey => storageKey.EndsWith(".package"))
                .SelectMany(storageKey => _idTable.GetPackageIdAsync(storageKey, () => AnalyzePackageManifestAsync(storageKey, CancellationToken.None)).ToObservable())
                .Where(tuple => tuple.Item1 != null)
                .Select(tuple => tuple.Item1)
                .Distinct(_equalityComparer)
                .Catch<ArtifactId<PackageKey, SemanticVersion>, Exception>(ex => Observable.Throw<ArtifactId<PackageKey, SemanticVersion>>(RepositoryException.Wrap(ex)));
        }
        catch(Exception ex)
        {
            throw RepositoryException.Wrap(ex);
        }
    }


    public delegate Task AnalyzeFullPackageAsyncDelegate(string storageKey);

    /// <summary>
    /// Reads only the small manifest next to the package and records its key and version in the id
    /// table. The package file is opened only if that fails.
    /// </summary>
    private async Task AnalyzePackageManifestAsync(string storageKey, CancellationToken cancellationToken)
    {
        string[] tokens = storageKey.Split('/');
        // Replaces the last path segment. For example, "a/b/1.0.0/x.package" becomes
        // "a/b/1.0.0/package.manifest".
        string manifestStorageKey = string.Join("/", tokens.Take(tokens.Length - 1)) + "/package.manifest";

        try
        {
            // Get package manifest without downloading whole package file.
            using(var soc = await _storage.GetObjectContentAsync(manifestStorageKey, null, cancellationToken))
            using(var stream = new TemporaryStream(_fileSystem))
            {
                await soc.Stream.CopyToAsync(stream, cancellationToken: cancellationToken);
                // The copy leaves the position at the end, so it is rewound before parsing.
                stream.Position = 0;

                PackageManifestParser parser = new(stream);
                var packageManifest = parser.Parse();
                
                // This way we don't have to analyze the package itself, and thereby we escape from
                // the FileNotFoundException:
                _idTable.Update(storageKey, new PackageId(packageManifest.Key, packageManifest.Version));
            }
        }
        catch(OperationCanceledException)
        {
            // Cancellation propagates as-is instead of triggering the costly full analysis.
            throw;
        }
        catch
        {
            // A missing manifest, a failed read and a parse error all fall back to analyzing the
            // whole package.
            await AnalyzeFullPackageAsync(storageKey, cancellationToken);
        }
    }
    
    /// <summary>
    /// Drops the version folder and the file name, so "a/b/1.0.0/x.package" gives "a/b". Several
    /// versions of one package therefore share a folder.
    /// </summary>
    internal static string GetPackageFolder(string storageKey)
    {
        string[] tokens = storageKey.Split('/');
        string folder = string.Join("/", tokens.Take(tokens.Length - 2));
        return folder;
    }
}
