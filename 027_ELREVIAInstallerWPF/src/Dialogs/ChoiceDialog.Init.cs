/*
 * Loads its XAML layout; OK sets the hosting window's DialogResult to true.
 */
using System.Windows;

namespace ELREVIA.Installer.WPF.Dialogs;

public partial class ChoiceDialog
{
    public ChoiceDialog() => InitializeComponent();

    private void Ok_Click(object sender, RoutedEventArgs e) => Window.GetWindow(this).DialogResult = true;
}
