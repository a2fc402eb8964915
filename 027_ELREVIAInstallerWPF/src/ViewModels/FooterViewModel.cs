using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Services;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Input;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Services;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public partial class FooterViewModel : ViewModelBase, IFooterViewModel
    {
        public ICommand AboutCommand { get; }
        public ICommand RestartCommand { get; }
        public string Copyright { get; }
        public bool IsElevated { get; }
        public ObservableTask BackgroundTask { get; }
        public FooterViewModel(INavigator navigator, IMessenger messenger, IShellService shellService, ICustomization customization)
        {
            // Opens the About view as a dialog titled with the About resource text.
            AboutCommand    = new AsyncRelayCommand(() => navigator.ShowDialogAsync(Navigation.About, Properties.Resources.About));
            RestartCommand  = new RelayCommand(Restart);
            Copyright       = string.Format(Properties.Resources.CopyrightTemplate, "ELREVIA Development GmbH", ProgramAssemblyName.Version);
            IsElevated      = _registryService.IsElevated;

            // Starts with a new background task object that the footer can observe.
            BackgroundTask = new();
        }
    }
}
