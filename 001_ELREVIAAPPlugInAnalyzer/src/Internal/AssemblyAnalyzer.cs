/*
 * Walks a plug-in assembly and, breadth-first, each assembly it references that can be located.
 * Framework assemblies and declared additional files are not walked. Each file's metadata is read
 * with PEReader and MetadataReader into an _AssemblyInfo. Analyze seeds the context queue with the
 * main path. Each dequeued file is processed, recorded as done and registered with the context's
 * BaseTypeResolver, and its references are then probed on disk and queued. References that cannot
 * be located are logged and recorded in the context's failure collections. Rule problems are
 * reported through the context, which chooses between warning and error.
 */
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using ELREVIA.APPlugInAnalyzer.Internal.Disassembling;

namespace ELREVIA.APPlugInAnalyzer.Internal
{
    internal class AssemblyAnalyzer
    {
        private readonly IPlugInAnalyzerEnvironment _environment;

        /// <summary>
        /// Compared against the base directory with separators removed; when the directory ends
        /// with this name, the sibling Common folder is also probed.
        /// </summary>
        private const string CompatibilityInterfacesFolder = "CompatibilityInterfaces";

        /// <summary>
        /// One instance is handed to every AttributeAnalyzer and TypeAnalyzer created in
        /// ProcessAssembly, so all assemblies of a run share it.
        /// </summary>
        private readonly Disassembler _disassembler = new Disassembler();

        public AssemblyAnalyzer(IPlugInAnalyzerEnvironment environment)
        {
            _environment = environment;
        }

        /// <summary>
        /// Returns every assembly recorded in the context, including any done by earlier calls with
        /// the same context. References found while processing one assembly are appended to the
        /// same queue, so the walk is breadth-first and ends when the queue is empty.
        /// </summary>
        public ICollection<_AssemblyInfo> Analyze(string assemblyPath, AssemblyAnalyzerContext context)
        {
            // The main plug-in is queued without a name, so it never enters the pending-name set
            // and is identified only by its path.
            context.AddPendingAssembly(assemblyPath, null);

            while (context.HasPendingAssemblies)
            {
                var assemblyToAnalyze = context.NextPendingAssemblyPath();

                // One path can be queued twice, for example when two references differing only in
                // version both probe to the same Foo.dll, so the check by path skips the second
                // read.
                if (!context.IsAssemblyDoneByPath(assemblyToAnalyze))
                {
                    // Plain string comparison: the main plug-in is recognised only when the
                    // dequeued path is exactly the argument path.
                    var isMainPlugIn = assemblyToAnalyze == assemblyPath;

                    var assemblyInfo = ProcessAssembly(isMainPlugIn, assemblyToAnalyze, context);
                    // Marked done before its references are examined, so a reference back to this
                    // assembly is seen as done and not queued again.
                    context.MarkAssemblyAsDone(assemblyInfo);
                    context.BaseTypeResolver.AddAssembly(assemblyInfo);

                    AnalyzeReferences(assemblyInfo, context);
                }
            }

            return context.DoneAssemblies;
        }

        /// <summary>
        /// Framework assemblies are never read; only their full names are registered with the base
        /// type resolver. Every other reference that is neither done nor pending goes to probing.
        /// </summary>
        private void AnalyzeReferences(_AssemblyInfo assemblyInfo, AssemblyAnalyzerContext context)
        {
            foreach (var asmRefFullName in assemblyInfo.AssemblyReferences)
            {
                if (!context.IsAssemblyDoneByName(asmRefFullName) && !context.IsAssemblyPending(asmRefFullName))
                {
                    var asmName = new AssemblyName(asmRefFullName);
                    if (_environment.IsFrameworkAssembly(asmName))
                    {
                        context.BaseTypeResolver.AddFrameworkAssembly(asmName.FullName);
                    }
                    else
                    {
                        AnalyzeReference(asmName, context);
                    }
                }
            }
        }

        /// <summary>
        /// Probes candidate paths in the order CreateProbingPaths builds them and queues the first
        /// existing file under the reference's full name. When none exists nothing is queued, so a
        /// later assembly with the same reference probes again and overwrites the same
        /// FailedDependencies key.
        /// </summary>
        private void AnalyzeReference(AssemblyName asmName, AssemblyAnalyzerContext context)
        {
            var fileToProcess = CreateProbingPaths(context.BaseDir, asmName).FirstOrDefault(p => _environment.FileSystem.File.Exists(p));
            if (fileToProcess != null)
            {
                context.AddPendingAssembly(fileToProcess, asmName.FullName);
                return;
            }

            // A strong-named reference gets the search-path message and a GAC lookup; a reference
            // without a token is reported as plainly not found.
            var publicKeyToken = asmName.GetPublicKeyToken();
            if (publicKeyToken != null && publicKeyToken.Length > 0 && !_environment.IsFrameworkAssembly(asmName))
            {
                var message = "Did not find any matching assembly in the search path while searching for " + asmName.FullName + ".";

                // A GAC hit only lowers the report to a warning regardless of
                // DisableReferenceChecks; the name is still stored as a failed dependency.
                if (_environment.IsAssemblyInGac(asmName))
                {
                    message += " However, the Assembly was found in the Global Assembly Cache.";
                    context.FailedButFoundInGac.Add(asmName.FullName);
                    context.LogWarning(message);
                }
                else
                {
                    context.LogReferenceCheckProblem(message);
                }

                context.FailedDependencies[asmName.FullName] = message;
            }
            else
            {
                var message = "Error: No assembly found for: " + asmName.FullName;
                context.LogReferenceCheckProblem(message);
                context.FailedDependencies[asmName.FullName] = message;
            }
        }

        /// <summary>
        /// Reads one file into an _AssemblyInfo. Attributes are processed first because later steps
        /// read what they set. AdditionalFileReferences and PlugInInfo drive the reference filter
        /// and the interface and plug-in checks. An attribute-supplied license resource name
        /// suppresses the resource search.
        /// </summary>
        private _AssemblyInfo ProcessAssembly(bool isMainPlugIn, string assemblyPath, AssemblyAnalyzerContext context)
        {
            // Every metadata read below happens inside this method while this stream is open.
            using var inputStream = _environment.FileSystem.File.OpenRead(assemblyPath);

            var peInfo = new PEReader(inputStream);
            var metaReader = peInfo.GetMetadataReader();
            var asmDef = metaReader.GetAssemblyDefinition();

            var attributeAnalyzer = new AttributeAnalyzer(metaReader, _disassembler);
            var typeAnalyzer = new TypeAnalyzer(metaReader, attributeAnalyzer, _disassembler);

            // A full public key blob is reduced to its token and written as lowercase hex;
            // GetFullName builds the done-assembly key from this value.
            var assemblyInfo = new _AssemblyInfo
            {
                Location = assemblyPath,
                Name = metaReader.GetString(asmDef.Name),
                Version = asmDef.Version,
                Culture = GetCulture(metaReader, asmDef.Culture),
                PublicKeyToken = metaReader.GetBlobBytes(asmDef.PublicKey).GetKeyTokenFromFullKey().ToHexToken().ToLower(),
                ProcessorArchitecture = GetProcessorArchitecture(peInfo),
                RuntimeVersion = metaReader.MetadataVersion
            };

            // assembly attributes
            ProcessAssemblyAttributes(attributeAnalyzer, asmDef, assemblyInfo);

            // assembly references
            ProcessAssemblyReferences(metaReader, asmDef, assemblyInfo, context);

            // type references
            ProcessTypeReferences(metaReader, assemblyInfo);

            // exported types
            ProcessExportedTypes(metaReader, assemblyInfo);

            // modules
            ProcessModules(metaReader, assemblyPath, assemblyInfo);

            // license agreement resource name
            ResolveLicenseAgreementResourceName(metaReader, attributeAnalyzer, asmDef, assemblyInfo);

            // When IncludeTypeInfos is false, Types is left unassigned.
            if (context.IncludeTypeInfos)
            {
                ProcessTypeDefinitions(metaReader, typeAnalyzer, assemblyInfo);
            }

            // Fires for a transitively reached assembly that ended up with PlugInInfo, that is,
            // one with a non-empty plug-in GUID; the main plug-in is exempt.
            if (!isMainPlugIn && assemblyInfo.IsPlugIn())
            {
                context.LogReferenceCheckProblem($"Plug-in component '{assemblyInfo.GetFullName()}' is directly referenced. This is not allowed!");
            }

            return assemblyInfo;
        }

        private static void ProcessTypeDefinitions(MetadataReader metaReader, TypeAnalyzer typeAnalyzer, _AssemblyInfo assemblyInfo)
        {
            // A type handle can expand into several entries, for example with its nested types,
            // which is why the results are flattened. Nested types are left to that recursion.
            assemblyInfo.Types = metaReader.TypeDefinitions.Where(hTypeDefinition => !hTypeDefinition.IsNil && !metaReader.GetTypeDefinition(hTypeDefinition).IsNested)
                .SelectMany(hTypeDefinition => typeAnalyzer.ProcessType(hTypeDefinition, assemblyInfo, null))
                .ToArray();
        }

        /// <summary>
        /// Collects file names, not paths, of extra metadata modules that exist beside the
        /// assembly. If the manifest module's name equals the assembly file, the path comparison
        /// excludes it. Entries in the file table without metadata are ignored.
        /// </summary>
        private void ProcessModules(MetadataReader metaReader, string assemblyPath, _AssemblyInfo assemblyInfo)
        {
            var moduleFiles = new List<string>();

            var dir = _environment.FileSystem.Path.GetDirectoryName(assemblyPath);

            // additional modules
            var moduleDef = metaReader.GetModuleDefinition();
            var moduleName = metaReader.GetString(moduleDef.Name);
            var path = _environment.FileSystem.Path.Combine(dir, moduleName);
            if (assemblyPath != path && _environment.FileSystem.File.Exists(path))
            {
                moduleFiles.Add(moduleName);
            }

            // assembly files / modules
            foreach (var hAssemblyFile in metaReader.AssemblyFiles)
            {
                var assemblyFile = metaReader.GetAssemblyFile(hAssemblyFile);
                if (assemblyFile.ContainsMetadata)
                {
                    moduleName = metaReader.GetString(assemblyFile.Name);
                    path = _environment.FileSystem.Path.Combine(dir, moduleName);
                    if (assemblyPath != path && _environment.FileSystem.File.Exists(path))
                    {
                        moduleFiles.Add(moduleName);
                    }
                }
            }

            assemblyInfo.ModuleFiles = moduleFiles;
        }

        /// <summary>
        /// Keeps only forwarders, so ExportedTypes lists type names this assembly forwards
        /// elsewhere, not the types it defines itself.
        /// </summary>
        private static void ProcessExportedTypes(MetadataReader metaReader, _AssemblyInfo assemblyInfo)
        {
            assemblyInfo.ExportedTypes = metaReader.ExportedTypes.Select(hExportedType => metaReader.GetExportedType(hExportedType))
                .Where(exportedType => exportedType.IsForwarder)
                .Select(exportedType => metaReader.GetFullName(exportedType))
                .ToArray();
        }

        /// <summary>
        /// Full names of every entry in the type reference table, in table order, without removing
        /// repeats.
        /// </summary>
        private static void ProcessTypeReferences(MetadataReader metaReader, _AssemblyInfo assemblyInfo)
        {
            assemblyInfo.TypeReferences = metaReader.TypeReferences.Select(hTypeReference => metaReader.GetTypeReference(hTypeReference))
                .Select(typeReference => metaReader.GetFullName(typeReference, false))
                .ToArray();
        }

        /// <summary>
        /// Builds each reference's display name from name, version, culture and token and stores
        /// it. References named as additional file references are skipped, so they are never probed
        /// or analyzed.
        /// </summary>
        private void ProcessAssemblyReferences(MetadataReader metaReader, AssemblyDefinition asmDef, _AssemblyInfo assemblyInfo, AssemblyAnalyzerContext context)
        {
            var references = new List<string>();

            foreach (var refHandle in metaReader.AssemblyReferences)
            {
                var reference = metaReader.GetAssemblyReference(refHandle);

                var culture = GetCulture(metaReader, reference.Culture);
                // The reference blob may be empty, a token, or a full key; a full key is reduced
                // to its token.
                var publicKeyToken = metaReader.GetBlobBytes(reference.PublicKeyOrToken).GetKeyTokenFromFullKey().ToHexToken();

                var assemblyFullName = NameHelper.GetAssemblyFullName(
                    metaReader.GetString(reference.Name),
                    reference.Version,
                    culture,
                    publicKeyToken
                );

                // Parsing the display name back gives the simple name for the additional-file test
                // and the argument for the framework check.
                var assemblyName = new AssemblyName(assemblyFullName);
                if (!assemblyInfo.IsAdditionalFileReference(assemblyName.Name))
                {
                    // An interface component, one with neither plug-in GUID nor strong name, may
                    // strongly reference only framework assemblies. A violation is reported, but
                    // the reference is still kept and later analyzed.
                    if (assemblyInfo.IsInterface()
                        && !publicKeyToken.Equals("null", StringComparison.InvariantCultureIgnoreCase)
                        && !_environment.IsFrameworkAssembly(assemblyName))
                    {
                        context.LogReferenceCheckProblem($"Interface component '{assemblyInfo.GetFullName()}' references strong named assembly '{assemblyFullName}'. This is not allowed!");
                    }

                    references.Add(assemblyFullName);
                }
            }

            assemblyInfo.AssemblyReferences = references;
        }

        /// <summary>
        /// Precedence: a name already set during attribute processing stays. Otherwise the first
        /// manifest resource with the license suffix is used. Otherwise the attributes are scanned
        /// for the name.
        /// </summary>
        private static void ResolveLicenseAgreementResourceName(MetadataReader metaReader, AttributeAnalyzer attributeAnalyzer, AssemblyDefinition asmDef, _AssemblyInfo assemblyInfo)
        {
            if (string.IsNullOrEmpty(assemblyInfo.LicenseAgreementResourceName))
            {
                // search based on name pattern
                assemblyInfo.LicenseAgreementResourceName = GetLicenseAgreementResourceName(metaReader);

                if (string.IsNullOrEmpty(assemblyInfo.LicenseAgreementResourceName))
                {
                    // search for attribute LicenseAgreementResourceNameAttribute value
                    attributeAnalyzer.ProcessAttributes(asmDef.GetCustomAttributes(), (fullName, attrib) =>
                    {
                        if (fullName == "PELTELOR.ElreVia.Core.Components.LicenseAgreementResourceNameAttribute")
                        {
                            assemblyInfo.LicenseAgreementResourceName = attributeAnalyzer.GetFirstFixedValueAsString(attrib);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// An I386 image is X86 only when the Requires32Bit CorFlag is set, otherwise MSIL; Amd64
        /// maps directly. Any other machine value throws, and the exception propagates out of
        /// Analyze.
        /// </summary>
        private static ProcessorArchitecture GetProcessorArchitecture(PEReader peReader)
        {
            var peHeaders = peReader.PEHeaders;
            return peHeaders.CoffHeader.Machine switch
            {
                Machine.I386 => (peHeaders.CorHeader!.Flags & CorFlags.Requires32Bit) != 0 ? ProcessorArchitecture.X86 : ProcessorArchitecture.MSIL,
                Machine.Amd64 => ProcessorArchitecture.Amd64,
                _ => throw new InvalidOperationException($"Unhandled machine type: {peHeaders.CoffHeader.Machine}")
            };
        }

        /// <summary>
        /// A nil handle or empty text becomes "neutral", the culture word used in assembly display
        /// names, so defined and referenced names are built alike.
        /// </summary>
        private static string GetCulture(MetadataReader metaReader, StringHandle cultureHandle)
        {
            string culture = null;
            if (!cultureHandle.IsNil)
            {
                culture = metaReader.GetString(cultureHandle);
            }
            if (string.IsNullOrEmpty(culture))
            {
                culture = "neutral";
            }
            return culture;
        }

        /// <summary>
        /// PlugInInfo is attached only when a non-empty plug-in GUID was read. Other plug-in
        /// attributes on an assembly without one are collected and then dropped. The reference list
        /// is created before the scan so the handler can append to it.
        /// </summary>
        private static void ProcessAssemblyAttributes(AttributeAnalyzer attributeAnalyzer, AssemblyDefinition asmDef, _AssemblyInfo assemblyInfo)
        {
            var plugInInfo = new _PlugInInfo();
            assemblyInfo.AdditionalFileReferences = new List<_AdditionalFileReference>();

            attributeAnalyzer.ProcessAttributes(asmDef.GetCustomAttributes(), (fullName, attrib) => ProcessAssemblyAttribute(attributeAnalyzer, fullName, attrib, assemblyInfo, plugInInfo));

            if (plugInInfo.Guid != Guid.Empty)
            {
                assemblyInfo.PlugInInfo = plugInInfo;
            }
        }

        /// <summary>
        /// Dispatches one assembly attribute by its full name. The || chain stops at the first
        /// helper whose name matches, so at most one fetch, convert and assign runs. The GUID and
        /// layer values go through Guid.Parse and int.Parse, which throw on malformed text.
        /// </summary>
        private static void ProcessAssemblyAttribute(AttributeAnalyzer attributeAnalyzer, string fullName, CustomAttribute attrib, _AssemblyInfo assemblyInfo, _PlugInInfo plugInInfo)
        {
            // Runs fetch, convert and assign only on a name match and returns whether it matched,
            // which lets the chain stop.
            bool IfAttribute<TAtt, TRes>(string ifAttributeName, Func<CustomAttribute, TAtt> thenFetch, Func<TAtt, TRes> andThenConvert, Action<TRes> andThenAssign)
            {
                if (fullName == ifAttributeName)
                {
                    var fetched = thenFetch(attrib);
                    var converted = andThenConvert(fetched);
                    andThenAssign(converted);
                    return true;
                }
                return false;
            }

            bool IfStringAttribute<T>(string ifAttributeName, Func<string, T> thenConvert, Action<T> andThenAssign)
                => IfAttribute<string, T>(ifAttributeName, attributeAnalyzer.GetFirstFixedValueAsString, thenConvert, andThenAssign);

            bool IfStringArrayAttribute<T>(string ifAttributeName, Func<string[], T[]> thenConvert, Action<T[]> andThenAssign)
                => IfAttribute<string[], T[]>(ifAttributeName, attributeAnalyzer.GetFirstFixedValueAsStringArray, thenConvert, andThenAssign);

            var handled = IfStringAttribute("PELTELOR.ElreVia.Core.Components.PlugInGuidAttribute", s => Guid.Parse(s), v => plugInInfo.Guid = v)
                ||
                IfStringAttribute(AttributeNames.Company, s => s, v => assemblyInfo.Company = v)
                ||
                IfStringAttribute(AttributeNames.Copyright, s => s, v => assemblyInfo.Copyright = v)
                ||
                IfStringAttribute(AttributeNames.Description, s => s, v => assemblyInfo.Description = v)
                ||
                IfStringAttribute(AttributeNames.Product, s => s, v => assemblyInfo.Product = v)
                ||
                IfStringAttribute(AttributeNames.Title, s => s, v => assemblyInfo.Title = v)
                ||
                IfStringAttribute(AttributeNames.Trademark, s => s, v => assemblyInfo.Trademark = v)
                ||
                IfStringArrayAttribute("PELTELOR.ElreVia.Core.Licensing.LicenseProtectionAttribute", s => s, v => plugInInfo.LicenseProtectionData = v)
                ||
                IfStringArrayAttribute("PELTELOR.ElreVia.Core.Licensing.AlternativeLicenseProtectionAttribute", s => s, v => plugInInfo.AlternativeLicenseProtectionData = v)
                ||
                IfStringAttribute("PELTELOR.ElreVia.Core.Components.PlugInLayerAttribute", s => int.Parse(s), v => plugInInfo.APLayer = v)
                ||
                IfStringAttribute("PELTELOR.ElreVia.Core.Components.LicenseAgreementResourceNameAttribute", s => s, v => assemblyInfo.LicenseAgreementResourceName = v)
                ;

            if (handled)
            {
                return;
            }

            // The first positional value is the key and the rest become flags; values
            // ["K","A","B"] give Key "K" and KeyFlags ["A","B"].
            if (fullName == "PELTELOR.ElreVia.Core.Components.PlugInKeyAttribute")
            {
                var props         = attributeAnalyzer.GetAttributeValues(attrib, out _);
                plugInInfo.Key    = (string)props[0];
                var keyFlags      = new string[props.Length - 1];
                Array.Copy(props, 1, keyFlags, 0, props.Length - 1);
                plugInInfo.KeyFlags = keyFlags;
                return;
            }

            if (fullName == "PELTELOR.ElreVia.Core.Components.AdditionalFileReferencesAttribute")
            {
                // Each occurrence of this attribute adds its own entry with its own Optional and
                // UsePatternMatching settings; a first value that is not a string array adds
                // nothing.
                var additionalFileRefs = GetAdditionalFileRefs(attrib, attributeAnalyzer, out bool optional, out bool usePatternMatching);
                if (additionalFileRefs != null)
                {
                    var fileReference = new _AdditionalFileReference
                    {
                        FileReferences     = additionalFileRefs,
                        Optional           = optional,
                        UsePatternMatching = usePatternMatching
                    };
                    assemblyInfo.AdditionalFileReferences.Add(fileReference);
                }
            }
            else if (fullName == "PELTELOR.ElreVia.Core.Components.AlternativeLicenseInformationTextAttribute")
            {
                // Reads two positional values in order: the resource name, then the resource
                // identifier.
                var props = attributeAnalyzer.GetAttributeValues(attrib, out _);
                plugInInfo.AlternativeLicenseInformationTextResourceName = (string)props[0];
                plugInInfo.AlternativeLicenseInformationTextResourceIdentifier = (string)props[1];
            }
        }

        /// <summary>
        /// Ordinal, case-insensitive suffix match on manifest resource names; returns null when
        /// none matches.
        /// </summary>
        private static string GetLicenseAgreementResourceName(MetadataReader metaReader)
        {
            return metaReader.ManifestResources.Select(hManifestResource => metaReader.GetManifestResource(hManifestResource))
                .Select(manifestResource => metaReader.GetString(manifestResource.Name))
                .FirstOrDefault(resourceName => resourceName.EndsWith("._3S_About_License.txt", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the first positional value as a string array, or null when it has another type.
        /// Both flags default to false. Their named values go through bool.Parse, so text other
        /// than true or false throws. Unknown names are ignored.
        /// </summary>
        private static string[] GetAdditionalFileRefs(CustomAttribute attrib, AttributeAnalyzer attributeAnalyzer, out bool optional, out bool usePatternMatching)
        {
            var props = attributeAnalyzer.GetAttributeValues(attrib, out var namedArgs);

            optional = false;
            usePatternMatching = false;
            
            foreach (var namedArg in namedArgs)
            {
                switch (namedArg.Key)
                {
                    case "Optional":
                        optional = bool.Parse(namedArg.Value);
                        break;
                    case "UsePatternMatching":
                        usePatternMatching = bool.Parse(namedArg.Value);
                        break;
                    default:
                        break;
                }
            }
            
            return props[0] as string[];
        }

        private IList<string> CreateProbingPaths(string baseDir, AssemblyName candidate)
        {
            var fileSystem = _environment.FileSystem;
            // A null GacSearchPaths is treated as no extra search directories.
            var searchDirs = (_environment.GacSearchPaths ?? Array.Empty<string>()).ToArray();
            
            var assemblyDll = candidate.Name + ".dll";

            var defaultPath = fileSystem.Path.Combine(candidate.Name, candidate.Version.ToString(), assemblyDll);

            var publicKeyToken = candidate.GetPublicKeyToken().ToHexToken();

            var probingPaths = new List<string>(3 + (string.IsNullOrEmpty(publicKeyToken) ? 2 : 5) * searchDirs.Length)
            {
                fileSystem.Path.GetFullPath(fileSystem.Path.Combine(baseDir, assemblyDll)),
                fileSystem.Path.GetFullPath(fileSystem.Path.Combine(baseDir, defaultPath)),
                fileSystem.Path.GetFullPath(fileSystem.Path.Combine(baseDir, "..", "..", "..", "..", "GAC Binaries", defaultPath)),
                fileSystem.Path.GetFullPath(fileSystem.Path.Combine(baseDir, "..", "..", "..", "..", "GAC Binaries 64", defaultPath)),
                fileSystem.Path.GetFullPath(fileSystem.Path.Combine(baseDir, "..", "..", "..", "..", "Contributions", defaultPath))
            };
            
            // Separators are stripped before the suffix test, so a base directory with or without
            // a trailing separator matches. The probe adds the Common folder itself and
            // Common\<name>.dll.
            if (!string.IsNullOrEmpty(baseDir) && (baseDir.Replace("\\", "").Replace("/", "")).EndsWith(CompatibilityInterfacesFolder, StringComparison.OrdinalIgnoreCase))
            {
                probingPaths.Add(fileSystem.Path.GetFullPath(fileSystem.Path.Combine(baseDir, "..", "Common")));
                probingPaths.Add(fileSystem.Path.GetFullPath(fileSystem.Path.Combine(baseDir, "..", "Common", assemblyDll)));
            }

            foreach (var searchDir in searchDirs)
            {
                probingPaths.Add(fileSystem.Path.GetFullPath(fileSystem.Path.Combine(baseDir, searchDir, assemblyDll)));
                probingPaths.Add(fileSystem.Path.GetFullPath(fileSystem.Path.Combine(baseDir, searchDir, defaultPath)));

                if (!string.IsNullOrEmpty(publicKeyToken))
                { 
                    probingPaths.Add(fileSystem.Path.GetFullPath(fileSystem.Path.Combine(baseDir, searchDir, "GAC_MSIL", candidate.Name, candidate.Version + "__" + publicKeyToken, assemblyDll)));
                    probingPaths.Add(fileSystem.Path.GetFullPath(fileSystem.Path.Combine(baseDir, searchDir, "GAC_32", candidate.Name, candidate.Version + "__" + publicKeyToken, assemblyDll)));
                    probingPaths.Add(fileSystem.Path.GetFullPath(fileSystem.Path.Combine(baseDir, searchDir, "GAC_64", candidate.Name, candidate.Version + "__" + publicKeyToken, assemblyDll)));
                }
            }

            return probingPaths;
        }
    }
}
