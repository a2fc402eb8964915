/*
 * Constructor only loads the dialog's layout defined in XAML.
 */
namespace ELREVIA.Installer.WPF.Dialogs;

public partial class MessageBoxDialog
{
    public MessageBoxDialog() => InitializeComponent();
}
