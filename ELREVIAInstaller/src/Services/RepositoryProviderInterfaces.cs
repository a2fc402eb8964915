/*
 * Contracts for the two repository providers, plus wrappers that forward every call but let only
 * the first Configure call reach the wrapped provider. The flag is swapped atomically, so of
 * several concurrent callers only one configures. Later calls are ignored even when they pass a
 * different configuration.
 */
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using ELREVIA.Installer.Services.Repositories;
using Microsoft.Extensions.Configuration;

namespace ELREVIA.Installer.Services;

public interface ISetupRepositoryProvider
{
    void Configure(IConfiguration configuration);
    IReadOnlyList<ChannelRepository<ISetupRepository>> GetReadOnlyService();
}

public interface IPackageRepositoryProvider
{
    void Configure(IConfiguration configuration);
    IReadOnlyList<ChannelRepository<IPackageRepository>> GetReadOnlyService();
    /// <summary>Adds the package folder at <see cref="PackageRepositoryLocation.Location"/> as a repository of its channel.</summary>
    IPackageRepository Add(PackageRepositoryLocation location);
}

/// <summary>
/// Add uses the local path of Location and the Channel.
/// </summary>
public sealed record PackageRepositoryLocation(Uri Location, string Channel, DateTime Created, DateTime Modified);

/// <summary>Configures the wrapped provider once, on first use, so one set of repositories serves the whole run.</summary>
public sealed class SetupRepositoryProviderWrapper(ISetupRepositoryProvider inner) : ISetupRepositoryProvider
{
    private int _configured;
    /// <summary>
    /// Exchange returns the earlier flag value, so only the caller that sees 0 configures the
    /// wrapped provider.
    /// </summary>
    public void Configure(IConfiguration configuration) { if (Interlocked.Exchange(ref _configured, 1) == 0) inner.Configure(configuration); }
    public IReadOnlyList<ChannelRepository<ISetupRepository>> GetReadOnlyService() => inner.GetReadOnlyService();
}

public sealed class PackageRepositoryProviderWrapper(IPackageRepositoryProvider inner) : IPackageRepositoryProvider
{
    private int _configured;
    /// <summary>
    /// The same once-only rule applies as in the setup wrapper.
    /// </summary>
    public void Configure(IConfiguration configuration) { if (Interlocked.Exchange(ref _configured, 1) == 0) inner.Configure(configuration); }
    public IReadOnlyList<ChannelRepository<IPackageRepository>> GetReadOnlyService() => inner.GetReadOnlyService();
    public IPackageRepository Add(PackageRepositoryLocation location) => inner.Add(location);
}
