/*
 * Matches a zipped project against local installations using the profile and tools-version entries
 * from its Setup/PackageManifest.xml. Both public methods open the project file read-only and read
 * that entry as text into ProjectInspectionData. They return null when the entry is missing or has
 * no profile entries. GetMatchingInstallations returns installations with an updated
 * DistributionFolder. GetProfile returns the first profile.
 */
using ValreFen.Utilities.Components;
using ELREVIA.Installer.Interfaces;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace ELREVIA.Installer.WPF.Utils;

public class ProjectInspector(FileInfo project)
{
    public IEnumerable<Installation>? GetMatchingInstallations(IEnumerable<Installation> localInstallations)
    {
        using var stream = File.Open(project.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);

        // The archive leaves the stream open, and the using on the file stream closes the file
        // when the method ends.
        var zipFile = new ZipArchive(stream, ZipArchiveMode.Read, true);
        var manifest = zipFile.Entries.FirstOrDefault(entry => entry.FullName == "Setup/PackageManifest.xml");
        if (manifest is not null)
        {
            using (var manifestStream = manifest.Open())
            {

                using var reader = new StreamReader(manifestStream);
                var xmlString = reader.ReadToEnd();

                ProjectInspectionData? inspectionData = new ProjectInspectionData(xmlString);
                // Treats null inspection data and an empty profile list alike, and both fall
                // through to a null result.
                if ((inspectionData?.installationTypeInfo.Any()).GetValueOrDefault())
                {
                    // Full matches: local installations whose distribution folder matches a
                    // profile and whose tools version matches that profile's first entry.
                    var matchingTypeInstallations = localInstallations!
                        .Where(local => inspectionData!.installationTypeInfo!
                            .Select(inst => inst.Profile)
                            .Any(profile => local.MatchesCustomizationDistributionFolder(profile)
                                && local.MatchesCustomizationToolsVersion(inspectionData!.installationTypeInfo!.First(inst => inst.Profile == profile).ToolsVersion)))
                        .Cast<IInstallation>();

                    // With no full match, each installation whose folder matches any profile gets
                    // the first profile whose folder matches and whose tools version differs.
                    if (!matchingTypeInstallations.Any())
                    {
                        var matchingInstallations = localInstallations!
                            .Where(local => inspectionData!.installationTypeInfo!
                                .Select(inst => inst.Profile)
                                .Any(profile => local.MatchesCustomizationDistributionFolder(profile)));

                        var matching = matchingInstallations.Select(local => new
                        {
                            local,
                            match = inspectionData!.installationTypeInfo!
                                .Select(inst => inst.Profile)
                                .First(profile => local.MatchesCustomizationDistributionFolder(profile)
                            && !local.MatchesCustomizationToolsVersion(inspectionData!.installationTypeInfo!.First(inst => inst.Profile == profile).ToolsVersion))
                        });
                        // DistributionFolder is set inside a lazy Select, so the change happens
                        // when the caller enumerates the result, and again on each enumeration.
                        var updatedInstallations = matching.Select(m =>
                        {
                            m.local.DistributionFolder = m.match;
                            return m.local;
                        });
                        return updatedInstallations;
                    }
                    else
                    {
                        // The filter keeps installations that match a profile folder and are not
                        // already in matchingTypeInstallations, compared by ID.
                        var matchingInstallations = localInstallations!
                            .Where(local => inspectionData!.installationTypeInfo!
                                .Select(inst => inst.Profile)
                                .Any(profile => local.MatchesCustomizationDistributionFolder(profile)))
                            .Where(local => matchingTypeInstallations.Cast<Installation>().All(inst => inst.ID != local.ID));

                        // For each folder-only match, the first full match is chosen whose folder
                        // starts with the local customization directory name and which has
                        // matching add-ons. Its distribution folder is then copied.
                        var matching = matchingInstallations.Select(local => new
                        {
                            local,
                            match = matchingTypeInstallations.First(match => match.DistributionFolder.StartsWith(local.CustomizationDirectory?.Name!)
                                && ((Installation)match).HasMatchingAddOns(local, local.Packages?.Select(xs => xs.ArtifactId)!))
                        });
                        var updatedInstallations = matching.Select(m =>
                        {
                            m.local.DistributionFolder = m.match.DistributionFolder;
                            return m.local;
                        });
                        // Installations that were already full matches are removed from the
                        // result.
                        return updatedInstallations.Except(matchingTypeInstallations.Cast<Installation>());
                    }
                }
            }
        }
        return default;
    }

    /// <summary>
    /// Returns the Profile of the first entry in the project manifest, or null when there is no
    /// manifest or no entries.
    /// </summary>
    public string? GetProfile()
    {
        using var stream = File.Open(project.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);

        var zipFile = new ZipArchive(stream, ZipArchiveMode.Read, true);
        var manifest = zipFile.Entries.FirstOrDefault(entry => entry.FullName == "Setup/PackageManifest.xml");
        if (manifest is not null)
        {
            using (var manifestStream = manifest.Open())
            {

                using var reader = new StreamReader(manifestStream);
                var xmlString = reader.ReadToEnd();

                var inspectionData = new ProjectInspectionData(xmlString);
                if ((inspectionData?.installationTypeInfo.Any()).GetValueOrDefault())
                    return inspectionData!.installationTypeInfo!.First().Profile;
            }
        }
        return default;
    }
}
