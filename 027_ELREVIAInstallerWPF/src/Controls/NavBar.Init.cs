/*
 * Constructor only loads the navigation bar's XAML layout.
 */
namespace ELREVIA.Installer.WPF.Controls;

public partial class NavBar
{
    public NavBar() => InitializeComponent();
}
