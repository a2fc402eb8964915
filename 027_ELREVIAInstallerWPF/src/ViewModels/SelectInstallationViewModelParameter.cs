/*
 * Carries what the installation picker needs from its caller: a callback that loads the list and
 * texts, and a callback that applies the chosen installation. It can also carry a file and verb
 * from the command line.
 */
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.ViewModels;

public class SelectInstallationViewModelParameter
{
    public Func<Installation, Task<bool>> ApplySelection { get; }
    /// <summary>
    /// Called by the view model during activation. Its result fills the dialog.
    /// </summary>
    public Func<Task<SelectInstallationViewValues>> GetInstallationsInformation { get; } 
    /// <summary>The file the command line named and its verb (e.g. a project and "open").</summary>
    public string? File { get; }
    public string? Verb { get; }

    public SelectInstallationViewModelParameter(Func<Installation, Task<bool>> applySelection, Func<Task<SelectInstallationViewValues>> getInstallationsInformation, string? file = null, string? verb = null)
    {
        ApplySelection = applySelection;
        GetInstallationsInformation = getInstallationsInformation;
        File = file;
        Verb = verb;
    }

}
