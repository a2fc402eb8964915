/*
 * Gives XAML one bindable object whose properties fetch view models from App.ServiceProvider on
 * every read, so instance lifetimes follow the container's registrations. GetService returns null
 * for an unregistered type. The null-forgiving operator only silences the warning, so such a
 * property gives the binding a null source.
 */
using System.Diagnostics.CodeAnalysis;
using ELREVIA.Installer.WPF.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>
/// These attributes affect only analysis and coverage tools, not behaviour at run time.
/// </summary>
[SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
[ExcludeFromCodeCoverage]
public sealed class ViewModelLocator
{
    public MainViewModel MainViewModel => App.ServiceProvider.GetService<MainViewModel>()!;
    public NavBarViewModel NavBarViewModel => App.ServiceProvider.GetService<NavBarViewModel>()!;
    public IInstallationsViewModel InstallationsViewModel => App.ServiceProvider.GetService<IInstallationsViewModel>()!;
    public SettingsViewModel SettingsViewModel => App.ServiceProvider.GetService<SettingsViewModel>()!;
    public NewInstallationViewModel NewInstallationViewModel => App.ServiceProvider.GetService<NewInstallationViewModel>()!;
    public IInstallationWizardMainViewModel InstallationWizardDialogMainViewModel => App.ServiceProvider.GetService<IInstallationWizardMainViewModel>()!;
    public IFooterViewModel FooterViewModel => App.ServiceProvider.GetService<IFooterViewModel>()!;
    public AboutViewModel AboutViewModel => App.ServiceProvider.GetService<AboutViewModel>()!;
    public SelectInstallationViewModel SelectInstallationViewModel => App.ServiceProvider.GetService<SelectInstallationViewModel>()!;
    public RunInstallerPlanViewModel RunInstallerPlanViewModel => App.ServiceProvider.GetService<RunInstallerPlanViewModel>()!;
}
