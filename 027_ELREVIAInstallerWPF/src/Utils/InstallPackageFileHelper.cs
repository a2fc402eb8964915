/*
 * Loads a package file's metadata and manifest and builds the values for the installation
 * selection view. Installations and add-ons from the metadata are combined with manifest entries
 * whose names the metadata does not already list.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Models;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.ViewModels;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.Utils;

public partial class InstallPackageFileHelper
{
    public async Task<SelectInstallationViewValues> GetViewValues(string packageFilePath)
    {
        var repositoryHandler = new FilePackageRepositoryHandler();
        await repositoryHandler.LoadMetadataFile(packageFilePath);
        var metadata = repositoryHandler.Metadata;
        var packageManifest = repositoryHandler.Manifest;

        // Manifest entries are passed on only when no metadata entry has the same name, so
        // metadata wins on duplicates. A null manifest list passes null to Merge.
        return new SelectInstallationViewValues(ToViewModels(Merge(metadata.Installations, packageManifest.Installations?.Where(inst => metadata.Installations.All(mi => mi.Name != inst.Name)))),
                                                ToViewModels(Merge(metadata.AddOns, packageManifest.AddOns?.Where(a => metadata.AddOns.All(ma => ma.Name != a.Name)))));
    }
}
