/*
 * Base for the completion-page view model: subclasses supply activation, standby and the reference
 * to the main wizard model.
 */
using ELREVIA.Installer.WPF.Services;

namespace ELREVIA.Installer.WPF.Interfaces;

public abstract class AbstractInstallationCompletedViewModel : ViewModelBase, IInstallationProgressViewModel, IActivatable
{
    public abstract Task ActivateAsync(object parameter);

    public abstract void Standby();

    public abstract IInstallationWizardMainViewModel MainModel { get; set; }
}
