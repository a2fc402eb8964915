/*
 * Constructor only loads the wizard's layout defined in XAML.
 */
namespace ELREVIA.Installer.WPF.Dialogs;

public partial class InstallationWizardDialogMain
{
    public InstallationWizardDialogMain() => InitializeComponent();
}
