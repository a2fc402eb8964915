using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Controls;

[ExcludeFromCodeCoverage]
public partial class AddOnDetailPanel : UserControl
{
}
