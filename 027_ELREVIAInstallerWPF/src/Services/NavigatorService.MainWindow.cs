using System.Windows;
using ELREVIA.Installer.WPF.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.Services
{
    public sealed partial class NavigatorService
    {
        /// <summary>A navigator over the given main window (AppServices sets it up full-screen or not), with the dialog the command-line verbs show.</summary>
        public NavigatorService(IServiceProvider serviceProvider, Window window)
            : this(serviceProvider, serviceProvider.GetRequiredService<IDispatcher>(), serviceProvider.GetRequiredService<IMessenger>())
        {
            _window = window;
            Configure(Navigation.SelectInstallation, typeof(Dialogs.SelectInstallationDialog));
        }
    }
}
