using ELREVIA.Installer.WPF.Services;

namespace ELREVIA.Installer.WPF.Interfaces
{
    /// <summary>
    /// The progress page reports back through MainModel, which has to be set before ActivateAsync.
    /// </summary>
    public interface IInstallationProgressViewModel : IActivatable
    {
        /// <summary>
        /// Gets or sets a reference back to the wizard model.
        /// </summary>
        IInstallationWizardMainViewModel? MainModel { get; set; }
    }
}
