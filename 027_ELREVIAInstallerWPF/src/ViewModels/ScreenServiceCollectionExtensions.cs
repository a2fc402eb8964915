/*
 * Registers the view models of the installer's screens and the certificate display as singletons,
 * so each screen is one instance per service provider and keeps its state between navigations.
 * Screens registered under an interface or abstract base are resolved through that type.
 */
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>
/// InstallationDetailViewModel is built through ActivatorUtilities.CreateInstance, which chooses a
/// constructor and fills its parameters from the provider.
/// </summary>
public static class ScreenServiceCollectionExtensions
{
    /// <summary>The screens' view models and the certificate display (the engine's services come with AddInstallerServices).</summary>
    public static IServiceCollection AddScreens(this IServiceCollection services) => services
        .AddSingleton<ICertificateDisplayService, CertificateDisplayService>()
        .AddSingleton<MainViewModel>()
        .AddSingleton<NavBarViewModel>()
        .AddSingleton<IInstallationsViewModel, InstallationsViewModel>()
        .AddSingleton<SettingsViewModel>()
        .AddSingleton<IInstallationDetailViewModel>(p => ActivatorUtilities.CreateInstance<InstallationDetailViewModel>(p))
        .AddSingleton<NewInstallationViewModel>()
        .AddSingleton<AbstractInstallationMetadataViewModel, InstallationMetadataViewModel>()
        .AddSingleton<AbstractInstallationProgressViewModel, InstallationProgressViewModel>()
        .AddSingleton<AbstractInstallationCompletedViewModel, InstallationCompletedViewModel>()
        .AddSingleton<AboutViewModel>()
        .AddSingleton<IFooterViewModel, FooterViewModel>()
        .AddSingleton<IInstallationWizardMainViewModel, InstallationWizardMainViewModel>()
        .AddSingleton<SelectInstallationViewModel>()
        .AddSingleton<RunInstallerPlanViewModel>();
}
