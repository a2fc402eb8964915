/*
 * Constructor only loads the panel's layout defined in XAML.
 */
namespace ELREVIA.Installer.WPF.Controls;

public partial class AddOnDetailPanel
{
    public AddOnDetailPanel() => InitializeComponent();
}
