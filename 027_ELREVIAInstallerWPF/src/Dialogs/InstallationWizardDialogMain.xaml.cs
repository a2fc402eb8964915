using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

using ELREVIA.Installer.WPF.Interfaces;



namespace ELREVIA.Installer.WPF.Dialogs
{
    [ExcludeFromCodeCoverage]
    public partial class InstallationWizardDialogMain : UserControl
    {
    }
}
