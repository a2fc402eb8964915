/*
 * Shows the package metadata page of the installation wizard, bound to the view model passed in,
 * and hides every tab of tbPackageInfo that is disabled.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

using ELREVIA.Installer.WPF.ViewModels;

namespace ELREVIA.Installer.WPF.Dialogs
{
    [ExcludeFromCodeCoverage]
    public partial class InstallationWizardMetadataOverviewPage : UserControl
    {
        public InstallationWizardMetadataOverviewPage(AbstractInstallationMetadataViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
            // This runs once, at construction, so a tab that is disabled at that moment stays
            // collapsed even if it is enabled later.
            foreach (TabItem tabItem in tbPackageInfo.Items.OfType<TabItem>().Where(ti => ti.IsEnabled == false))
            {
                tabItem.Visibility = Visibility.Collapsed;
            }
        }
    }
}
