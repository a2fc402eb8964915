/*
 * Code-behind for the main window, which hooks into the window's Win32 message processing.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Interop;
using ELREVIA.Installer.WPF.ViewModels;
using Material = MaterialDesignThemes.Wpf;

using CommunityToolkit.Mvvm.Messaging.Messages;
using CommunityToolkit.Mvvm.Messaging;
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.WPF
{
    [ExcludeFromCodeCoverage]
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The window handle exists only once the source is initialized, so the hook is
            // attached here and not in the constructor.
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(HandleMessage);
        }

#pragma warning disable IDE1006 // Naming Styles
        protected virtual IntPtr HandleMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
#pragma warning restore IDE1006 // Naming Styles
        {
            // Returning zero with handled left false passes every message on to normal processing;
            // a subclass can override this to intercept messages.
            return IntPtr.Zero;
        }
    }
}
