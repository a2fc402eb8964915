// Stand-in for Ookii.Dialogs.Wpf (not served): the folder browser dialog, over the folder dialog WPF has had since .NET 8.
namespace Ookii.Dialogs.Wpf;

public class VistaFolderBrowserDialog
{
    public string SelectedPath { get; set; } = "";
    public string? Description { get; set; }

    public bool? ShowDialog()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { FolderName = SelectedPath, Title = Description ?? "" };
        var result = dlg.ShowDialog();
        if (result == true) SelectedPath = dlg.FolderName;
        return result;
    }
}
