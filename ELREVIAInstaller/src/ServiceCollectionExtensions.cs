/*
 * Registers the installer engine's services as singletons. Factory lambdas run on first resolve,
 * and each one calling GetInstallationFactory builds its own factory and installer context.
 */
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Update;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer;

/// <summary>
/// IInstallationProvider is registered twice over one shared InstallationProvider. A single resolve
/// returns the last registration, the plain provider, while resolving all of them also yields the
/// process wrapper. InstallationTarget therefore receives the plain provider.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>Registers the engine's services over the registered repository providers.</summary>
    public static IServiceCollection AddInstallerServices(this IServiceCollection services) => services
        .AddSingleton(sp => new InstallationProvider(sp.GetInstallationFactory().Context))
        // The self-update shows its progress through the installations made by a setup process (registered first: the plain provider is the one asked for).
        .AddSingleton<IInstallationProvider>(sp => new ProcessInstallationProvider(sp.GetRequiredService<InstallationProvider>()))
        .AddSingleton<IInstallationProvider>(sp => sp.GetRequiredService<InstallationProvider>())
        .AddSingleton<IInstallationTarget>(sp => new InstallationTarget(sp.GetInstallationFactory(), sp.GetRequiredService<IInstallationProvider>()))
        .AddSingleton<IAddOnInformationProvider>(sp => new AddOnInformationProvider(sp.GetInstallationFactory().Context))
        .AddSingleton<IInstallationTargetProvider>(sp => new InstallationTargetProvider(sp.GetInstallationFactory()))
        .AddSingleton<InstallationManagerFactory>()
        .AddSingleton<IShellService, ShellService>()
        .AddSingleton<IRegistryService, RegistryService>()
        .AddSingleton<ISettingsProvider, SettingsProvider>()
        .AddSingleton<ITime, SystemTime>()
        .AddSingleton<IServiceConfiguration, ServiceConfiguration>()
        .AddSingleton<IPackageDBContext, PackageDBContext>()
        .AddSingleton<IInstallationImportExport, InstallationImportExport>()
        .AddSingleton<IPackageHandler, PackageArchiveHandler>()
        .AddSingleton<ICertificateService, CertificateService>()
        .AddSingleton<IPackageManagerService, PackageManagerService>()
        .AddSingleton<IUpdater, Updater>()
        .AddSingleton<IPackageManagerSelfUpdater, PackageManagerSelfUpdater>()
        .AddSingleton<ICancellationController, CancellationController>()
        .AddSingleton<IInstallationPartModel, InstallationPartModel>();
}
