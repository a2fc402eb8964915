/*
 * Wraps repositories and installations for the settings page. RepositoryModel forwards every
 * repository member to the wrapped repository and shows its name. ChannelModel and
 * AddOnChannelModel fix the key and version types to setup and package repositories.
 * InstallationCardModel and InstallationModel expose installation info through IInstallationInfo;
 * InstallationModel adds rename and deregister permissions that are set when it is made.
 */
using Deployment.Common;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using Deployment.Storage;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>A repository as a channel of the settings page: the repository itself, shown with its name.</summary>
public abstract class RepositoryModel<TKey, TVersion>(IRepository<TKey, TVersion> repository) : IRepository<TKey, TVersion>, Deployment.Repository.Inventory.IRepository
{
    /// <summary>
    /// The shown name is the repository's name, unchanged.
    /// </summary>
    public string DisplayName => Repository.Name;
    public IRepository<TKey, TVersion> Repository { get; } = repository;
    public string Name => Repository.Name;
    public bool IsPublic => Repository.IsPublic;
    public IEnvironment Environment => Repository.Environment;
    public IArtifactHandler<TKey, TVersion> ArtifactHandler => Repository.ArtifactHandler;
    /// <summary>
    /// The initialization state comes from the wrapped repository, with both arguments passed
    /// through.
    /// </summary>
    public bool IsInitialized(ICollection<IRepository<TKey, TVersion>>? waitingFor = null, bool combined = true) => Repository.IsInitialized(waitingFor, combined);
    public IObservable<TKey> EnumerateKeys() => Repository.EnumerateKeys();
    public IObservable<ArtifactId<TKey, TVersion>> EnumerateVersions(TKey key) => Repository.EnumerateVersions(key);
    /// <summary>
    /// Downloads go straight to the wrapped repository with all arguments unchanged.
    /// </summary>
    public Task<RepositoryContentDownload?> GetContentAsync(TKey key, TVersion version, string? etag = null, IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false) =>
        Repository.GetContentAsync(key, version, etag, progress, cancellationToken, allowRedirection);
    public Task<RepositoryMetadataDownload?> GetMetadataAsync(TKey key, TVersion version, string? etag = null, IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false) =>
        Repository.GetMetadataAsync(key, version, etag, progress, cancellationToken, allowRedirection);
    public Task<RepositoryBrowseDataDownload?> GetBrowseDataAsync(string? etag = null, IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false) =>
        Repository.GetBrowseDataAsync(etag, progress, cancellationToken, allowRedirection);
    public IEnumerable<IStorage> GetAssociatedStorages() => Repository.GetAssociatedStorages();
    public IEnumerable<IRepository<TKey, TVersion>> GetAssociatedRepositories() => Repository.GetAssociatedRepositories();
    /// <summary>
    /// Disposing the model disposes the wrapped repository.
    /// </summary>
    public ValueTask DisposeAsync() => Repository.DisposeAsync();
    /// <summary>
    /// The name is returned, so a list bound without a template shows it.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// Adds no members; it only fixes the key and version types to setups.
/// </summary>
public sealed class ChannelModel(ISetupRepository repository) : RepositoryModel<SetupKey, SetupVersion>(repository), ISetupRepository;

public sealed class AddOnChannelModel(IPackageRepository repository) : RepositoryModel<PackageKey, Deployment.Repository.Versioning.SemanticVersion>(repository), IPackageRepository
{
    /// <summary>
    /// Read from the constructor parameter, which is the same object as Repository.
    /// </summary>
    public PackageHandler PackageHandler => repository.PackageHandler;
}

/// <summary>An installation card's installation as the settings page lists it.</summary>
public sealed class InstallationCardModel(Installation model) : IInstallationInfo
{
    public Installation Model { get; } = model;
    public string Name => Model.Name;
    public InstallationId? Id => Model.Id;
    /// <summary>
    /// Read through the model's IInstallationInfo interface.
    /// </summary>
    public string? Version => ((IInstallationInfo)Model).Version;
    public VersionType VersionTypeEnum => ((IInstallationInfo)Model).VersionTypeEnum;
    public bool AutoRepair => ((IInstallationInfo)Model).AutoRepair;
    /// <summary>
    /// A card stands for one installation, so this list holds only its model.
    /// </summary>
    public IEnumerable<Installation> Installations => [Model];
}

/// <summary>An installation in the settings page's list, and whether it may be renamed or deregistered there.</summary>
public sealed class InstallationModel(IInstallationInfo value) : IInstallationInfo
{
    public IInstallationInfo Value { get; } = value;
    /// <summary>
    /// Init-only, so both permissions are fixed when the model is made.
    /// </summary>
    public bool CanDeregister { get; init; }
    public bool CanRename { get; init; }
    public string Name => Value.Name;
    public InstallationId? Id => Value.Id;
    public string? Version => Value.Version;
    public VersionType VersionTypeEnum => Value.VersionTypeEnum;
    public bool AutoRepair => Value.AutoRepair;
    /// <summary>
    /// Passed through from the wrapped info.
    /// </summary>
    public IEnumerable<Installation> Installations => Value.Installations;
}
