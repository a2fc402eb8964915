using System.Windows;
using ELREVIA.Installer.WPF.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.Services
{
    public sealed partial class NavigatorService
    {
        /// <summary>A navigator over the given main window (AppServices sets it up full-screen or not), with the dialogs the command-line verbs and the installation card show and the pages the nav bar and the screens go to.</summary>
        public NavigatorService(IServiceProvider serviceProvider, Window window)
            : this(serviceProvider, serviceProvider.GetRequiredService<IDispatcher>(), serviceProvider.GetRequiredService<IMessenger>())
        {
            _window = window;
            Configure(Navigation.SelectInstallation, typeof(Dialogs.SelectInstallationDialog));
            Configure(Navigation.RunInstallerPlan, typeof(Dialogs.RunInstallerPlanDialog));
            Configure(Navigation.Installations, typeof(Views.InstallationsPage));
            Configure(Navigation.Settings, typeof(Views.SettingsPage));
            Configure(Navigation.NewInstallation, typeof(Dialogs.NewInstallationDialog));
            Configure(Navigation.About, typeof(Dialogs.AboutDialog));
            Configure(Navigation.InstallationDetail, typeof(Views.InstallationDetailPage));
            // The installations list shows its data again when an installation was removed while it is on screen.
            _messenger.Register<NavigatorService, Messages.RefreshUiMessage>(this, (navigator, m) =>
            {
                if (m.Page == Messages.UiPage.Installations && navigator.CurrentPageKey == Navigation.Installations)
                    _ = navigator._currentDispatcherWrapper.InvokeAsync(() => navigator.RefreshAsync());
            });
        }
    }
}
