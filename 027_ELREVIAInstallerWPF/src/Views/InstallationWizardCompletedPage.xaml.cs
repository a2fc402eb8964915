/*
 * Shows the wizard's completion page, bound to the given view model, which is set before the XAML
 * loads.
 */
using System.Windows.Controls;
using ELREVIA.Installer.WPF.Interfaces;

namespace ELREVIA.Installer.WPF.Views;

public partial class InstallationWizardCompletedPage : UserControl
{
    public InstallationWizardCompletedPage(AbstractInstallationCompletedViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}
