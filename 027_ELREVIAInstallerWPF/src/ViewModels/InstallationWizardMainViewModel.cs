/*
 * Hosts the installation wizard. It holds the progress, metadata and completed pages, points each
 * page's MainModel back at itself in the constructor, and swaps the shown Content when a page
 * calls SwitchContent. The new page's activation is started but not awaited.
 */
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Services;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed class InstallationWizardMainViewModel : ViewModelBase, IInstallationWizardMainViewModel, IActivatable
    {
        private readonly AbstractInstallationProgressViewModel installationProgressViewModel;
        private readonly AbstractInstallationMetadataViewModel installationMetadataViewModel;
        private readonly AbstractInstallationCompletedViewModel installationCompletedViewModel;
        public ViewModelBase Content { get; private set; }

        public InstallationWizardMainViewModel(AbstractInstallationProgressViewModel installationProgressViewModel, AbstractInstallationCompletedViewModel installationCompletedViewModel, AbstractInstallationMetadataViewModel installationMetadataViewModel)
        {
            this.installationProgressViewModel = installationProgressViewModel;
            this.installationCompletedViewModel = installationCompletedViewModel;
            this.installationMetadataViewModel = installationMetadataViewModel;
            // Pages use MainModel from their commands and activation to switch content, so it must
            // be set here before any of them runs.
            installationProgressViewModel.MainModel = this;
            installationCompletedViewModel.MainModel = this;
            installationMetadataViewModel.MainModel = this;
        }

        public Task ActivateAsync(object parameter)
        {
            return Task.CompletedTask;
        }

        public void SwitchContent(string pageKey, object parameter)
        {
            // Only these three keys select a page; any other key gives null, so Content stays as
            // it was and nothing is activated.
            object page = pageKey switch
            {
                "InstallationProgressViewModel" => installationProgressViewModel,
                "InstallationMetadataViewModel" => installationMetadataViewModel,
                nameof(InstallationCompletedViewModel) => installationCompletedViewModel,
                _ => null
            };

            if (page is IActivatable activatable)
            {
                this.Content = (ViewModelBase)activatable;
                // The activation task is discarded, so SwitchContent returns before the page
                // finishes loading, and its exceptions are not observed here.
                _ = activatable.ActivateAsync(parameter);
            }
        }

        public void Standby() { }
    }
}
