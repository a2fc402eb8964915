using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace ELREVIA.Installer.WPF.Dialogs;

public partial class RunInstallerPlanDialog : Window
{
}
