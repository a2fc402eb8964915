using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed partial class InstallerPlanConfirmationViewModel
    {
        public InstallerPlan Plan { get; }

        /// <summary>The unsigned packages of the plan, one line each; null when all are signed.</summary>
        public string? PackageSignatureWarnings => Plan.PackagesWithoutSignature.Count == 0 ? null
            : string.Join(Environment.NewLine, Plan.PackagesWithoutSignature.Select(p => string.Format(Properties.Resources.add_on_no_signature, p.Name)));
    }
}
