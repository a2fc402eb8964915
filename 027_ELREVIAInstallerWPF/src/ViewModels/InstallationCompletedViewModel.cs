/*
 * Shows the outcome of an installation run and leads back to the installations list. ActivateAsync
 * turns the success flag passed in by the progress page into a result text. The close command
 * first asks listeners to refresh the current installation information, then navigates to the
 * installations page.
 */
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Services;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed class InstallationCompletedViewModel : AbstractInstallationCompletedViewModel
    {
        public string InstallationResult { get; private set; }
        public bool Succeeded { get; private set; }
        public override IInstallationWizardMainViewModel MainModel { get; set; }
        public ICommand CloseDialogCommand { get; }

        public InstallationCompletedViewModel(INavigator navigator)
        {
            CloseDialogCommand = new RelayCommand(() =>
            {
                // Messenger may be unset; then no refresh message goes out, but navigation still
                // happens.
                if (this.Messenger is not null)
                { 
                    this.Messenger.Send(new ViewModels.Messages.UpdateCurrentInstallationInformationMessage());
                }
                navigator.NavigateTo(Navigation.Installations);
            });
        }

        public override Task ActivateAsync(object parameter)
        {
            // Any parameter that is not a bool leaves the previous flag and text as they were.
            if (parameter is bool succeeded)
            {
                Succeeded = succeeded;
                InstallationResult = succeeded ? "Installation completed successfully" : "Installation failed";
            }

            return Task.CompletedTask;
        }

        public override void Standby() { }
    }
}
