/*
 * Wizard host contract: SwitchContent swaps the page by key and parameter, exposed through
 * Content.
 */
using ELREVIA.Installer.WPF.Services;

namespace ELREVIA.Installer.WPF.Interfaces
{
    public interface IInstallationWizardMainViewModel : IActivatable
    {
        void SwitchContent(string pageKey, object parameter);

        public ViewModelBase? Content { get; }
    }
}
