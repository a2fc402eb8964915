using System.Diagnostics.CodeAnalysis;
using System.Windows;



namespace ELREVIA.Installer.WPF.Dialogs;

[ExcludeFromCodeCoverage]
public partial class SelectInstallationDialog : Window 
{
}
