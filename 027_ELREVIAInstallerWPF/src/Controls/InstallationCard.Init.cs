/*
 * Constructor only loads the card's layout defined in XAML.
 */
namespace ELREVIA.Installer.WPF.Controls;

public partial class InstallationCard
{
    public InstallationCard() => InitializeComponent();
}
