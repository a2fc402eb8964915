/*
 * Shows the installations list; its code-behind only loads the XAML and sets no data context.
 */
using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Views;

/// <summary>The installations list (Navigation.Installations).</summary>
public partial class InstallationsPage : UserControl
{
    public InstallationsPage() => InitializeComponent();
}
