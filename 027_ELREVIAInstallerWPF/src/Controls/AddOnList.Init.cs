/*
 * Constructor only loads the list's layout through InitializeComponent.
 */
namespace ELREVIA.Installer.WPF.Controls;

public partial class AddOnList
{
    public AddOnList() => InitializeComponent();
}
