using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Controls
{
    /// <summary>
    /// Interaction logic for AddOnList.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class AddOnList : UserControl
    {
    }
}
