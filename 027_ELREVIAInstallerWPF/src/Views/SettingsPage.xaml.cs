/*
 * Shows the settings page; its code-behind only loads the XAML and sets no data context.
 */
using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Views;

/// <summary>The settings page (Navigation.Settings).</summary>
public partial class SettingsPage : UserControl
{
    public SettingsPage() => InitializeComponent();
}
