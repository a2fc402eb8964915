using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>
/// Supplies the selection view with a loader for its content and a callback that receives the
/// chosen installation.
/// </summary>
public class SelectInstallationViewModelParameter
{
    public Func<Installation, Task<bool>> ApplySelection { get; }
    public Func<Task<SelectInstallationViewValues>> GetInstallationsInformation { get; } 

}
