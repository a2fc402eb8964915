/*
 * Turns an installer plan into text for the confirmation dialog. The header texts are fixed at
 * construction. GetInfoText adds one resource line for each non-empty change list of the plan.
 * GetWarningText yields the package signature warnings, or null when there are none. MainViewModel
 * builds one of these for each plan and shows the dialog only when a warning exists.
 */
using System.Text;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed partial class InstallerPlanConfirmationViewModel : ViewModelBase, IConfirmationViewModel
    {
        [ObservableProperty]
        private bool _isConfirmed;

        [ObservableProperty]
        private string _infoHeader;

        /// <summary>
        /// True when either the stored warning text or the signature warnings are set. It is
        /// computed on each read, so it raises no change notification of its own.
        /// </summary>
        public bool HasWarnings => WarningText != null || PackageSignatureWarnings != null;

        [ObservableProperty]
        private string _warningHeader;

        [ObservableProperty]
        private string _warningConfirmationText;

        [ObservableProperty]
        private string _warningText;

        public InstallerPlanConfirmationViewModel(InstallerPlan plan)
        {
            Plan = plan;

            IsConfirmed = false;
            InfoHeader = Properties.Resources.header_installation_confirmations;
            WarningHeader = Properties.Resources.confirmation_warning_title;
            WarningConfirmationText = Properties.Resources.confirm_warnings;
            // Read once here: if PackageSignatureWarnings changes later, WarningText keeps the
            // value it had at construction.
            WarningText = GetWarningText();
        }

        /// <summary>
        /// The lines come in a fixed order: add-ons to add, remove and update, then new setup
        /// versions, then setups to uninstall. A plan with all five lists empty gives an empty
        /// string.
        /// </summary>
        public string GetInfoText()
        {
            var stringBuilder = new StringBuilder();

            if (Plan.AddOnsToAdd.Count > 0)
            {
                stringBuilder.AppendLine(Properties.Resources.add_on_installation_confirmation);
            }

            if (Plan.AddOnsToRemove.Count > 0)
            {
                stringBuilder.AppendLine(Properties.Resources.add_on_removal_confirmation);
            }

            if (Plan.AddOnsToUpdate.Count > 0)
            {
                stringBuilder.AppendLine(Properties.Resources.add_on_update_confirmation);
            }

            if (Plan.SetupVersionsToInstall.Count > 0)
            {
                stringBuilder.AppendLine(Properties.Resources.install_new_versions_confirmation);
            }

            if (Plan.SetupsToUninstall.Count > 0)
            {
                stringBuilder.AppendLine(Properties.Resources.setup_removal_confirmation);
            }

            return stringBuilder.ToString();
        }

        public string? GetWarningText()
        {
            var stringBuilder = new StringBuilder();

            if (PackageSignatureWarnings != null)
            {
                stringBuilder.Append(PackageSignatureWarnings);
            }

            // An empty builder maps to null, so callers test for null rather than for empty text.
            return stringBuilder.Length > 0 ? stringBuilder.ToString() : null;
        }
    }
}
