/*
 * Constructor only loads the dialog's layout defined in XAML.
 */
namespace ELREVIA.Installer.WPF.Dialogs;

public partial class RunningTaskDialog
{
    public RunningTaskDialog() => InitializeComponent();
}
