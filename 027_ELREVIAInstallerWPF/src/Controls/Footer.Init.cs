/*
 * Constructor only loads the footer's XAML layout; no other logic.
 */
namespace ELREVIA.Installer.WPF.Controls;

public partial class Footer
{
    public Footer() => InitializeComponent();
}
