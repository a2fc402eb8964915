using System.Windows;

namespace ELREVIA.Installer.WPF.Utils;

internal static class WindowExtensions
{
    /// <summary>Brings the window back from minimized or hidden and to the front.</summary>
    public static void Restore(this Window window)
    {
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Show();
        window.Activate();
    }
}
