/*
 * Presents one package in a list: its name, ids, state, signature status, and links to release
 * notes, teaser notes and licence texts. It is a plain class that raises no change notifications,
 * so values set after a view has read them are not pushed to that view.
 */
using System.Collections.Generic;

using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Interfaces;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed class PackageMetaInfoViewModel
    {
        public PackageMetaInfoViewModel(PackageInfo package)
        {
            Package = package;
            // The name is copied once. StateDescription and the ids, by contrast, read through to
            // the package on every access.
            PackageName = package.Name;
        }

        public PackageInfo Package { get; }
        public Deployment.Repository.ArtifactId<Deployment.Repository.Package.PackageKey, Deployment.Repository.Versioning.SemanticVersion> Id => Package.Id;
        public string? ProductId => Package.ProductId;
        /// <summary>The add-on shown below this package.</summary>
        public PackageMetaInfoViewModel? Addon { get; set; }
        public string? StatusImage { get; set; }
        public bool AreSignaturesMissing { get; set; }
        /// <summary>
        /// Overwrites the tooltip and the icon, both of which start as the unknown-signature
        /// resources.
        /// </summary>
        public void SetDisplayData(CertificateDisplayResult certificateDisplayResult)
        {
            SignatureToolTipText = certificateDisplayResult.SignatureToolTip;
            SignatureIcon = certificateDisplayResult.Icon;
        }

        public string PackageName
        {
            get;
            init;
        }

        public string HtmlLicenseInformationString { get; set; }

        public string SignatureToolTipText { get; private set; } = Properties.Resources.signing_status_unknown;

        public string SignatureIcon { get; set; } = Properties.Resources.ic_signing_status_unknown;

        public string StateDescription => Package.StateDescription;

        public IList<CertificateViewModel> Certificates { get; }

        public string? TeaserNotesUri { get; set; }

        /// <summary>
        /// Derived on read from ReleaseNotesUri, so there is no separate flag to keep in step.
        /// </summary>
        public bool HasReleaseNotes => ReleaseNotesUri is not null;

        public string? ReleaseNotesUri { get; internal set; }


        public bool HasThirdPartyLicenses { get; set; }

        public string? ThirdPartyLicensesHtml { get; set; }
    }
}
