/*
 * Presents setups stored as nested folders under one root as a setup repository. Keys come from
 * walking three levels of subfolders, and versions from the fourth level, in ordinal order. Both
 * walks are deferred, so the folders are read only when an observer subscribes, and a missing
 * folder gives an empty sequence rather than an error. The content, metadata and browse calls all
 * throw; callers find a setup's files through GetDirectory instead. InstallerEnvironment supplies
 * the real file system, a null logger and the default Rx scheduler, and Dirs reads the file system
 * through it.
 */
using System.IO.Abstractions;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Deployment.Common;
using Deployment.Repository;
using Deployment.Repository.Setup;
using Deployment.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELREVIA.Installer.Services.Repositories;

/// <summary>
/// Setup repository over a folder: one folder per setup, &lt;root&gt;/&lt;product&gt;/&lt;generation&gt;/&lt;variant&gt;/&lt;version&gt;/,
/// holding the files an installation is made of.
/// </summary>
public sealed class LocalSetupRepository : ISetupRepository, Files.FileRepository
{
    /// <summary>
    /// Every path the repository builds starts here; FileRepository.Path exposes the same value.
    /// </summary>
    private readonly string _root;

    /// <summary>
    /// Nothing is checked here: a root that does not exist is accepted, and enumerating it then
    /// yields nothing.
    /// </summary>
    public LocalSetupRepository(string name, bool isPublic, string root, IEnvironment environment)
    {
        Name = name;
        IsPublic = isPublic;
        _root = root;
        Environment = environment;
    }

    public string Name { get; }
    string Files.FileRepository.Path => _root;
    public bool IsPublic { get; }
    public IEnvironment Environment { get; }
    public IArtifactHandler<SetupKey, SetupVersion> ArtifactHandler => SetupHandler.Bare;

    /// <summary>
    /// There is no index to load, so this reports ready at once and ignores both arguments.
    /// </summary>
    public bool IsInitialized(ICollection<IRepository<SetupKey, SetupVersion>>? waitingFor = null, bool combined = true) => true;

    /// <summary>
    /// Each key comes from a product/generation/variant folder chain, and its arguments are passed
    /// innermost first. For example, root/P/2/x64 gives SetupKey("x64", "2", "P"), the same order
    /// FromDirectory uses.
    /// </summary>
    public IObservable<SetupKey> EnumerateKeys() => Observable.Defer(() =>
        (from product in Dirs(_root)
         from generation in Dirs(product)
         from variant in Dirs(generation)
         select new SetupKey(Path.GetFileName(variant), Path.GetFileName(generation), Path.GetFileName(product))).ToObservable());

    /// <summary>
    /// A key's versions are the subfolders of its folder without a version; a key whose folder is
    /// missing yields no versions.
    /// </summary>
    public IObservable<ArtifactId<SetupKey, SetupVersion>> EnumerateVersions(SetupKey key) => Observable.Defer(() =>
        Dirs(GetDirectory(key, null)).Select(v => new ArtifactId<SetupKey, SetupVersion>(key, new SetupVersion(Path.GetFileName(v)))).ToObservable());

    /// <summary>The folder of one setup (or of all versions of a key).</summary>
    public string GetDirectory(SetupKey key, SetupVersion? version) =>
        Path.Combine(new[] { _root, key.ProductName, key.VersionString, key.Variant, version?.Value ?? "" });

    /// <summary>
    /// The check for a missing folder keeps enumeration from throwing. Ordinal sorting gives a
    /// culture-independent but textual order, so "10.0.0" comes before "9.0.0".
    /// </summary>
    private IEnumerable<string> Dirs(string dir) =>
        Environment.FileSystem.Directory.Exists(dir) ? Environment.FileSystem.Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.Ordinal) : Enumerable.Empty<string>();

    // A setup is a folder of files, not one downloadable artifact: the factory copies GetDirectory.
    public Task<RepositoryContentDownload?> GetContentAsync(SetupKey key, SetupVersion version, string? etag = null, IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false) =>
        throw new NotSupportedException("A local setup is a folder; use GetDirectory.");

    /// <summary>
    /// Setups carry no metadata artifact here, so this always throws.
    /// </summary>
    public Task<RepositoryMetadataDownload?> GetMetadataAsync(SetupKey key, SetupVersion version, string? etag = null, IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false) =>
        throw new NotSupportedException("A local setup has no metadata artifact.");

    /// <summary>
    /// Browse data is not offered either, so this always throws.
    /// </summary>
    public Task<RepositoryBrowseDataDownload?> GetBrowseDataAsync(string? etag = null, IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false) =>
        throw new NotSupportedException();

    /// <summary>
    /// The repository has no storages or sibling repositories, and it holds nothing that needs
    /// releasing on disposal.
    /// </summary>
    public IEnumerable<IStorage> GetAssociatedStorages() => Enumerable.Empty<IStorage>();
    public IEnumerable<IRepository<SetupKey, SetupVersion>> GetAssociatedRepositories() => Enumerable.Empty<IRepository<SetupKey, SetupVersion>>();
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>The installer's environment for the repositories: the real file system, no logging.</summary>
public sealed class InstallerEnvironment : IEnvironment
{
    /// <summary>
    /// Each environment instance gets its own file system wrapper over the real disk.
    /// </summary>
    public IFileSystem FileSystem { get; } = new FileSystem();
    /// <summary>
    /// Log messages written through this environment are discarded.
    /// </summary>
    public ILogger Logger => NullLogger.Instance;
    public IScheduler Scheduler => System.Reactive.Concurrency.Scheduler.Default;
    /// <summary>
    /// The HTTP client is left unchanged.
    /// </summary>
    public void ConfigureHttpClient(HttpClient httpClient) { }
}
