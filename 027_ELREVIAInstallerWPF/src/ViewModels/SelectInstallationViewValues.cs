/*
 * Immutable result of loading the picker: explanation text, the installations, an optional error
 * and the autostart flag. A null error is stored as null behind a non-nullable property.
 */
using System.Collections.Generic;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.ViewModels;

public class SelectInstallationViewValues
{
    public string Explanation { get; }
    public IEnumerable<Installation> Installations { get; }
    public string Error { get; }
    public bool Autostart { get; }

    public SelectInstallationViewValues(string explanation, IEnumerable<Installation> installations, string? error, bool autostart)
    {
        Explanation = explanation;
        Installations = installations;
        Error = error!;
        Autostart = autostart;
    }
}
