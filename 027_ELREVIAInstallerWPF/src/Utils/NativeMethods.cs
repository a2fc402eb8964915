/*
 * Win32 imports for posting registered messages that instances of the installer broadcast.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace ELREVIA.Installer.WPF.Utils
{
    [ExcludeFromCodeCoverage]
    internal static class NativeMethods
    {
        /// <summary>
        /// The Win32 broadcast handle: PostMessage with it reaches all top-level windows.
        /// </summary>
        public const int HWND_BROADCAST = 0xffff;

        /// <summary>
        /// RegisterWindowMessage gives the same id for the same string in every process, so
        /// separate instances agree on it.
        /// </summary>
        public static readonly int WM_INSTALLER_SHOW = RegisterWindowMessage("WM_INSTALLER_SHOW");
        public static readonly int WM_INSTALLER_REFRESH_INSTALLATIONS = RegisterWindowMessage("WM_INSTALLER_REFRESH_INSTALLATIONS");
        public static readonly int WM_INSTALLER_SHUTDOWN = RegisterWindowMessage("WM_INSTALLER_SHUTDOWN");

        [DllImport("user32")]
        public static extern bool PostMessage(nint hwnd, int msg, nint wparam, nint lparam);

        [DllImport("user32", CharSet = CharSet.Unicode)]
        public static extern int RegisterWindowMessage(string message);
    }
}
