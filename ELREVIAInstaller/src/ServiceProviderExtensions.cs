/*
 * Builds the engine's core objects from the service provider. Each call resolves the repository
 * providers and configures them from IConfiguration again. Every installation factory or product
 * search provider gets a new InstallerContext, which also replaces InstallerContext.Current.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer;

/// <summary>The engine's services over the host's settings ("Installer" section) and repository providers.</summary>
public static class ServiceProviderExtensions
{
    public static ISetupRepositoryProvider GetSetupRepositoryProvider(this IServiceProvider services)
    {
        var provider = services.GetRequiredService<ISetupRepositoryProvider>();
        provider.Configure(services.GetRequiredService<IConfiguration>());
        return provider;
    }

    public static IPackageRepositoryProvider GetPackageRepositoryProvider(this IServiceProvider services)
    {
        var provider = services.GetRequiredService<IPackageRepositoryProvider>();
        provider.Configure(services.GetRequiredService<IConfiguration>());
        return provider;
    }

    public static InstallerServicesProvider GetInstallerServicesProvider(this IServiceProvider services) => new(services);

    public static InstallationFactory GetInstallationFactory(this IServiceProvider services)
    {
        var folder = services.GetRequiredService<IConfiguration>()["Installer:InstallationsFolder"];
        // A relative folder setting resolves against the application's base directory, not the
        // working directory. A missing or empty setting leaves SettingsFolder null, and each call
        // overwrites this static value.
        InstallationPathResolver.SettingsFolder = string.IsNullOrEmpty(folder) ? null : Path.GetFullPath(folder, AppContext.BaseDirectory);
        return new InstallationFactory(services.GetInstallerContext());
    }

    public static ProductSearchProvider GetProductSearchProvider(this IServiceProvider services) => new(services.GetInstallerContext());

    /// <summary>
    /// The last context built becomes Current for any code reading it statically.
    /// </summary>
    private static InstallerContext GetInstallerContext(this IServiceProvider services) =>
        InstallerContext.Current = new(services.GetSetupRepositoryProvider(), services.GetPackageRepositoryProvider());
}
