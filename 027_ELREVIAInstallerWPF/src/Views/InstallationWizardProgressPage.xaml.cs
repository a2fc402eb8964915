/*
 * Shows the wizard's progress page, bound to the given view model, which is set before the XAML
 * loads.
 */
using System.Windows.Controls;
using ELREVIA.Installer.WPF.Interfaces;

namespace ELREVIA.Installer.WPF.Views;

public partial class InstallationWizardProgressPage : UserControl
{
    public InstallationWizardProgressPage(AbstractInstallationProgressViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}
