/*
 * Converts the internal assembly records produced by the analysis into the public result objects
 * of a plug-in or interface bundle. Each public method maps one _AssemblyInfo, or one
 * failed-dependency pair, to one result object. The component methods share RelatedFiles, which
 * combines the collector's linked resources and satellite assemblies with the assembly's module
 * files. The plug-in and interface methods share TypeInformation for per-type records.
 * PlugInAnalyzer calls these methods only after it has resolved base types on the plug-in and
 * interface assemblies.
 */
using ELREVIA.APPlugInAnalyzer.Internal;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Abstractions;
using System.Linq;

namespace ELREVIA.APPlugInAnalyzer
{
    internal class PlugInAnalyzerResultFactory
    {
        /// <summary>
        /// Built from the same file system and logger as this factory, so related-file lookups and
        /// the path combining in RelatedFiles see the same files.
        /// </summary>
        private readonly RelatedFilesCollector _relatedFilesCollector;
        private readonly IFileSystem _fileSystem;

        public PlugInAnalyzerResultFactory(IFileSystem fileSystem, ILogger logger)
        {
            _relatedFilesCollector = new RelatedFilesCollector(fileSystem, logger);
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// PlugInAnalyzer passes each plug-in's own directory as baseDir, whereas interface and GAC
        /// components get the bundle's base directory.
        /// </summary>
        public PlugInComponent PlugInComponent(_AssemblyInfo assemblyInfo, bool includeTypeInfos, string baseDir)
        {
            var component = new PlugInComponent
            {
                AssemblyName = assemblyInfo.GetFullName(),
                Codebase = assemblyInfo.Location,
                ProcessorArchitecture = assemblyInfo.ProcessorArchitecture,
                Title = assemblyInfo.Title,
                Description = assemblyInfo.Description,
                Company = assemblyInfo.Company,
                Product = assemblyInfo.Product,
                Copyright = assemblyInfo.Copyright,
                Trademark = assemblyInfo.Trademark,
                APLayer = assemblyInfo.PlugInInfo.APLayer,
                LicenseProtectionData = assemblyInfo.PlugInInfo.LicenseProtectionData,
                AlternativeLicenseProtectionData = assemblyInfo.PlugInInfo.AlternativeLicenseProtectionData,
                Guid = assemblyInfo.PlugInInfo.Guid,
                Version = assemblyInfo.Version,
                PlugInKey = assemblyInfo.PlugInInfo.Key,
                PlugInKeyFlags = assemblyInfo.PlugInInfo.KeyFlags,
                AlternativeLicenseInformationTextResourceName = assemblyInfo.PlugInInfo.AlternativeLicenseInformationTextResourceName,
                AlternativeLicenseInformationTextResourceIdentifier = assemblyInfo.PlugInInfo.AlternativeLicenseInformationTextResourceIdentifier,
                LicenseAgreementResourceName = assemblyInfo.LicenseAgreementResourceName,
                RelatedFiles = RelatedFiles(assemblyInfo, baseDir)
            };

            // When includeTypeInfos is false, TypeInfos is left null rather than set to an empty
            // collection.
            if (includeTypeInfos)
            {
                // Types with an empty TypeGuid are dropped here, because TypeInformation returns
                // null for them when interfaceComponent is false.
                component.TypeInfos = assemblyInfo.Types
                    .Select(type => TypeInformation(type, interfaceComponent: false, forwarded: false))
                    .Where(typeInfo => typeInfo != null)
                    .ToArray();
            }

            return component;
        }

        public InterfaceComponent InterfaceComponent(_AssemblyInfo itfAssembly, IEnumerable<_AssemblyInfo> allAssemblies, bool includeTypeInfos, string baseDir)
        {
            var component = new InterfaceComponent
            {
                AssemblyName = itfAssembly.GetFullName(),
                Codebase = itfAssembly.Location,
                RuntimeVersion = itfAssembly.RuntimeVersion,
                ProcessorArchitecture = itfAssembly.ProcessorArchitecture,
                RelatedFiles = RelatedFiles(itfAssembly, baseDir)
            };

            if (includeTypeInfos)
            {
                var typeInfos = new List<TypeInformation>();

                // Only the assembly's own types are sorted, by their old-style names; forwarded
                // types are appended afterwards in ExportedTypes order.
                typeInfos.AddRange(itfAssembly.Types
                    .OrderBy(type => NameHelper.ConvertTypeToOldStyle(type.FullName))
                    .Select(type => TypeInformation(type, interfaceComponent: true, forwarded: false))
                    .Where(typeInfo => typeInfo != null));

                // For each exported name, the assemblies are searched in enumeration order and the
                // first type whose old-style name matches is taken. Names with no match anywhere
                // are dropped without a report. Both sides are converted to old-style names so
                // that different notations of the same type still match.
                var forwarded = itfAssembly.ExportedTypes
                    .Select(forwardedTypeName => allAssemblies
                        .Select(asm => asm.Types.FirstOrDefault(t => NameHelper.ConvertTypeToOldStyle(t.FullName) == NameHelper.ConvertTypeToOldStyle(forwardedTypeName)))
                        .FirstOrDefault(type => type != null))
                    .Where(type => type != null);

                typeInfos.AddRange(forwarded
                    .Select(type => TypeInformation(type, interfaceComponent: true, forwarded: true))
                    .Where(typeInfo => typeInfo != null));

                // Interface components get a List here, while plug-in components get an array.
                component.TypeInfos = typeInfos;
            }

            return component;
        }

        public GacComponent GacComponent(_AssemblyInfo assemblyInfo, string baseDir)
        {
            return new GacComponent
            {
                Name = assemblyInfo.GetFullName(),
                Codebase = assemblyInfo.Location,
                RelatedFiles = RelatedFiles(assemblyInfo, baseDir)
            };
        }

        public LicenseAgreementResourceInfo LicenseAgreementResourceInfo(_AssemblyInfo assemblyInfo)
        {
            return new LicenseAgreementResourceInfo
            {
                AssemblyName = assemblyInfo.GetFullName(),
                LicenseAgreementResourceName = assemblyInfo.LicenseAgreementResourceName
            };
        }

        /// <summary>
        /// FoundInGac is true only when the dependency name is contained in the set passed in from
        /// the analyzer context.
        /// </summary>
        public FailedDependency FailedDependency(KeyValuePair<string, string> failedDependency, HashSet<string> failedButFoundInGac)
        {
            return new FailedDependency()
            {
                Name = failedDependency.Key,
                Cause = failedDependency.Value,
                FoundInGac = failedButFoundInGac.Contains(failedDependency.Key)
            };
        }

        /// <summary>
        /// Returns null only for a type with an empty GUID in a non-interface component, so
        /// interface components keep every type.
        /// </summary>
        private TypeInformation TypeInformation(_TypeInfo typeInfo, bool interfaceComponent, bool forwarded)
        {
            if (typeInfo.TypeGuid == Guid.Empty && !interfaceComponent)
            {
                return null;
            }

            var result = new TypeInformation
            {
                TypeGuid = typeInfo.TypeGuid,
                TypeName = NameHelper.ConvertTypeToOldStyle(typeInfo.FullName),
                SystemItf = (typeInfo as _ClassInfo)?.SystemInterface,
                TypeForwardedTo = forwarded ? typeInfo.AssemblyInfo.GetFullName() : null,
                TypeForwardedFrom = typeInfo.APTypeForwardedFrom,
                ItfTypes = typeInfo.InterfaceRefNames.Select(name => NameHelper.ConvertTypeToOldStyle(name)).ToArray()
            };

            // Structs are reported as Kind Class and use the class checksum; enums get their
            // released member values and no checksum. A type matching none of these cases keeps
            // the default Kind and a null Checksum.
            switch (typeInfo)
            {
                case _ClassInfo c:
                    result.Kind = TypeKind.Class;
                    result.Checksum = Checksum.ForClass(c);
                    break;
                case _StructInfo s:
                    result.Kind = TypeKind.Class;
                    result.Checksum = Checksum.ForClass(s);
                    break;
                case _InterfaceInfo i:
                    result.Kind = TypeKind.Interface;
                    // The interface and delegate checksums are formatted with the invariant
                    // culture so the text does not depend on the machine's locale, and they stay
                    // null when no checksum is computed.
                    result.Checksum = Checksum.ForInterface(i)?.ToString(CultureInfo.InvariantCulture);
                    break;
                case _EnumInfo e:
                    result.Kind = TypeKind.Enum;
                    result.ReleasedEnumMembers = e.Values;
                    break;
                case _DelegateInfo d:
                    result.Kind = TypeKind.Delegate;
                    result.Checksum = Checksum.ForDelegate(d)?.ToString(CultureInfo.InvariantCulture);
                    break;
            }

            return result;
        }

        private RelatedFiles RelatedFiles(_AssemblyInfo assemblyInfo, string baseDir)
        {
            var linkedFiles = _relatedFilesCollector.ResolveRelatedFiles(assemblyInfo);

            bool AbsolutePathsContains(string path)
                => linkedFiles.Any(p => p.fullPath == path);

            var moduleFiles = new List<string>();

            foreach (var relativeModuleFilePath in assemblyInfo.ModuleFiles)
            {
                // Module paths are relative; a module already reported as a linked resource is
                // left out, checked both as baseDir combined with the path and as given. Example:
                // with baseDir C:\b and module m.netmodule, a linked file whose fullPath is
                // C:\b\m.netmodule removes it from ModuleFiles.
                if (!AbsolutePathsContains(_fileSystem.Path.Combine(baseDir, relativeModuleFilePath)) && !AbsolutePathsContains(relativeModuleFilePath))
                {
                    moduleFiles.Add(relativeModuleFilePath);
                }
            }

            return new RelatedFiles
            {
                LinkedResources = linkedFiles.Select(p => p.relativePath).ToArray(),
                ModuleFiles = moduleFiles,
                SatelliteAssemblies = _relatedFilesCollector.GetSatelliteAssemblies(assemblyInfo.Location)
            };
        }
    }
}
