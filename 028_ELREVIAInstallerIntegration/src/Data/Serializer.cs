/*
 * Builds a snapshot of what the open project depends on, stores it as XML in the project's
 * auxiliary file entry, and reads it back. CalculateProjectInspectionData collects the project's
 * type GUIDs and keeps those owned by a plug-in. For each one it records the plug-in and, when
 * found, the installed package that ships that exact plug-in version. It also records the profile
 * name and the engine version the profile resolves to. Installed packages that own none of those
 * types are then reported as optional, once per package id and name, at their highest installed
 * version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.PackageManagement;
using PELTELOR.ElreVia.Utilities;

namespace ELREVIA.InstallerIntegration.Data
{
    public class Serializer
    {
        public void SerializeToAuxiliary(int projectHandle)
        {
            ProjectInspectionData content = CalculateProjectInspectionData(projectHandle);
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(ProjectInspectionData));

            using (var memoryStream = new ChunkedMemoryStream())
            {
                xmlSerializer.Serialize(memoryStream, content);
                // Serialization leaves the position at the end of the stream, so it is rewound to
                // let PutAuxiliaryFileEntry read the content from its start.
                memoryStream.Position = 0;
                APEnvironment.ObjectMgr.PutAuxiliaryFileEntry(projectHandle, StringConstants.AUX_PROJECTINSPECTION_DATA, memoryStream);
            }
        }

        /// <summary>
        /// Returns null when the project has no inspection entry. Otherwise the entry is copied
        /// into a fresh stream, rewound and read back as the type SerializeToAuxiliary writes.
        /// </summary>
        public ProjectInspectionData DeserializeFromAuxiliary(int projectHandle)
        {
            ProjectInspectionData result;
            if (APEnvironment.ObjectMgr.ExistsAuxiliaryFileEntry(projectHandle, StringConstants.AUX_PROJECTINSPECTION_DATA))
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(ProjectInspectionData));
                using (var memoryStream = new ChunkedMemoryStream())
                {
                    APEnvironment.ObjectMgr.GetAuxiliaryFileEntry(projectHandle, StringConstants.AUX_PROJECTINSPECTION_DATA, memoryStream);
                    memoryStream.Position = 0;
                    result = xmlSerializer.Deserialize(memoryStream) as ProjectInspectionData;
                }
            }
            else
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Takes the engine versions known to the plug-in cache and the profile's version
        /// constraint for the engine. The result is null if either is missing or if FindVersionFast
        /// finds no matching version.
        /// </summary>
        private static Version GetVersionFromProfile(Profile profile)
        {
            var engineVersions = ComponentManager.Singleton.PlugInCache.GetPlugInVersionsFast(Common.s_GUID_ENGINE);
            var constraint = Common.GetVersionConstraint(profile, Common.s_GUID_ENGINE);
            if (engineVersions == null || constraint == null)
            {
                return null;
            }

            var profileVersion = constraint.FindVersionFast(engineVersions);
            if (profileVersion == null)
            {
                return null;
            }

            return profileVersion;
        }

        private static ProjectInspectionData CalculateProjectInspectionData(int projectHandle)
        {
            var libGuids = new LHashSet<Guid>();
            var typeGuids = new LHashSet<Guid>();
            Common.CollectTypeGuids(projectHandle, libGuids, typeGuids, null);

            ProjectInspectionData result = new ProjectInspectionData()
            {
                ProfileName = APEnvironment.ProfileName,
                ProfileVersion = (VersionXml)GetVersionFromProfile(APEnvironment.Profile)
            };

            var installedPackages = new List<IPackageInstallationInfo2>();
            var detailedTypes = new List<ProjectInspectionDetail>();
            // A type with no type information, or whose owner is not a plug-in, gets no entry at
            // all. A plug-in-owned type always gets an entry, and its package fields stay empty
            // when no installed package carries its plug-in.
            foreach (var type in typeGuids)
            {
                var typeInformation = APEnvironment.TryGetTypeInformation(type);
                var detail = new ProjectInspectionDetail() { TypeGuid = type };
                if (typeInformation != null)
                {
                    var owningComponent = typeInformation.OwningComponent;
                    if (owningComponent is OwningPlugInComponent owningPlugIn)
                    {
                        detail.OwningPluginGuid = owningPlugIn.PlugInName.Guid;
                        detail.OwningPluginVersion = new VersionXml(owningPlugIn.PlugInName.Version);
                        detail.OwningPluginName = owningPlugIn.PlugInInfo.Title;
                        // Matches on plug-in GUID and exact version. If several installed packages
                        // list that plug-in, the last one in AllInstalledPackagesFiltered wins.
                        // Matched packages are gathered so that CalculateOptionalPackages can
                        // leave them out.
                        var handledPackage = Common.AllInstalledPackagesFiltered
                            .LastOrDefault(p => p.PluginInfos.Any(plugin =>
                                                plugin.PluginGuid == owningPlugIn.PlugInName.Guid &&
                                                plugin.PluginVersion == owningPlugIn.PlugInName.Version));

                        if (handledPackage != null)
                        {
                            installedPackages.Add(handledPackage);
                            detail.OwningPackageID = handledPackage.Id;
                            detail.OwningPackageName = handledPackage.Name.NeutralString;
                            detail.OwningPackageVersion = new VersionXml(handledPackage.Version);
                        }

                        detailedTypes.Add(detail);
                    }
                }
            }
            result.MandatoryTypes = detailedTypes.ToArray();

            result.OptionalPackages = CalculateOptionalPackages(installedPackages);

            return result;
        }

        private static ProjectInspectionDetail[] CalculateOptionalPackages(List<IPackageInstallationInfo2> handledPackages)
        {
            List<ProjectInspectionDetail> optionalPackagesList = new List<ProjectInspectionDetail>();
            // Packages already matched to a mandatory type are excluded using the list's default
            // equality. The rest are grouped by id and neutral name, and only the highest version
            // is kept. Example: unmatched X 1.0 and X 1.2 give one entry, X 1.2. If X 1.0 was
            // matched and X 1.2 is also installed, X 1.2 is still listed as optional.
            var distinct = Common.AllInstalledPackagesFiltered.Where(p => !handledPackages.Contains(p))
                .GroupBy(group => new { group.Id, Name = group.Name.NeutralString }).Select(sel => new { sel.Key.Id, sel.Key.Name, Version = sel.Max(row => row.Version)});

            foreach (var distinctOptionalPackage in distinct)
            {
                // The grouped row carries only id, name and version, so the package object is
                // looked up again by id and version to reach its plug-ins.
                var pkgInfo = Common.AllInstalledPackagesFiltered.FirstOrDefault(
                    p => p.Id == distinctOptionalPackage.Id && p.Version == distinctOptionalPackage.Version);

                ProjectInspectionDetail inspectionOptionalPackage = new ProjectInspectionDetail()
                {
                    OwningPackageID = distinctOptionalPackage.Id,
                    OwningPackageName = distinctOptionalPackage.Name,
                    OwningPackageVersion = new VersionXml(distinctOptionalPackage.Version)
                };

                if (pkgInfo != null && pkgInfo.PluginInfos.Any())
                {
                    // Uses the first plug-in of the package that declares at least one type,
                    // records that plug-in and its first type GUID, then stops. A package with no
                    // such plug-in keeps only its package fields.
                    foreach (var p in pkgInfo.PluginInfos)
                    {
                        var plInfo = ComponentManager.Singleton.PlugInCache.GetPlugInInformation(new PlugInName(p.PluginGuid, p.PluginVersion));
                        var typesInfo = plInfo.TypeInfosFast;
                        if (typesInfo.Any())
                        {
                            var first = typesInfo.First();
                            inspectionOptionalPackage.OwningPluginGuid = p.PluginGuid;
                            inspectionOptionalPackage.OwningPluginVersion = (VersionXml)p.PluginVersion;
                            inspectionOptionalPackage.TypeGuid = first.TypeGuid;
                            break;
                        }
                    }
                }
                optionalPackagesList.Add(inspectionOptionalPackage);
            }

            return optionalPackagesList.ToArray();
        }
    }
}
