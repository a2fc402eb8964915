/*
 * Hosts the wizard's completion view and binds it to the completion view model given to its
 * constructor.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

using ELREVIA.Installer.WPF.Interfaces;

namespace ELREVIA.Installer.WPF.Dialogs
{
    [ExcludeFromCodeCoverage]
    public partial class InstallationWizardCompletedDialog : UserControl
    {
        public InstallationWizardCompletedDialog(AbstractInstallationCompletedViewModel viewModel)
        {
            // Set before InitializeComponent, so the bindings that the markup creates find the
            // view model already in place.
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
