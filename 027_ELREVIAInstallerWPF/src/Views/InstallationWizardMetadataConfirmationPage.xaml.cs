/*
 * Shows the wizard's metadata confirmation page, bound to the given view model, which is set
 * before the XAML loads.
 */
using System.Windows.Controls;
using ELREVIA.Installer.WPF.Interfaces;

namespace ELREVIA.Installer.WPF.Views;

public partial class InstallationWizardMetadataConfirmationPage : UserControl
{
    public InstallationWizardMetadataConfirmationPage(AbstractInstallationMetadataViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}
