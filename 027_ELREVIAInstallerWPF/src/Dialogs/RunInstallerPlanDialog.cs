using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Dialogs;

public partial class RunInstallerPlanDialog : UserControl
{
}
