using System;
using ELREVIA.APPlugInAnalyzer.Internal;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Collections.Generic;

namespace ELREVIA.APPlugInAnalyzer
{
    /// <summary>
    /// Provides methods for analyzing plug-in and interface bundles.
    /// </summary>
    public class PlugInAnalyzer
    {
        private readonly IPlugInAnalyzerEnvironment _environment;
        private readonly ILogger _logger;

        private readonly AssemblyAnalyzer _analyzer;
        private readonly PlugInAnalyzerResultFactory _resultFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="PlugInAnalyzer"/> class using the given <paramref name="environment"/> and <paramref name="logger"/>.
        /// </summary>
        /// <param name="environment">The <see cref="IPlugInAnalyzerEnvironment"/> implementation.</param>
        /// <param name="logger">The <see cref="ILogger"/> implementation that should be used for logging purposes.</param>
        public PlugInAnalyzer(IPlugInAnalyzerEnvironment environment, ILogger logger)
        {
            _environment = environment ?? throw new ArgumentNullException(nameof(environment));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _analyzer = new AssemblyAnalyzer(_environment);
            _resultFactory = new PlugInAnalyzerResultFactory(environment.FileSystem, _logger);
        }

        /// <summary>
        /// Analyzes the given Interface bundle files.
        /// </summary>
        /// <param name="interfaceFiles">The Interface component to analyze.</param>
        /// <param name="disableReferenceChecks">Disables the reference check for Device Reuse Interfaces when true. Default is false.</param>
        /// <param name="includeTypeInfos">Analyzes and includes the TypeInfos when true. Default is true.</param>
        /// <returns>The analyzed Interface components.</returns>
        public ICollection<InterfaceComponent> AnalyzeInterfaceBundle(IEnumerable<string> interfaceFiles, bool disableReferenceChecks = false, bool includeTypeInfos = true)
        {
            var assemblies = new Dictionary<string, _AssemblyInfo>();
            var failedAssemblyFiles = new Dictionary<string, Exception>();

            // The first file's directory becomes the base directory for the whole bundle, so files
            // from other directories are still resolved relative to it. An empty sequence gives a
            // null base directory instead of throwing.
            var context = new AssemblyAnalyzerContext(interfaceFiles.Any() ? _environment.FileSystem.Path.GetDirectoryName(interfaceFiles.First()) : null, includeTypeInfos, disableReferenceChecks, _logger);

            foreach (var interfaceFile in interfaceFiles)
            {
                // A file that fails to analyze is recorded and skipped, so one bad file does not
                // stop the rest of the bundle from being reported.
                try
                {
                    var analyzedAssemblies = _analyzer.Analyze(interfaceFile, context);

                    foreach (var assembly in analyzedAssemblies)
                    {
                        var fullName = assembly.GetFullName();

                        // The first analyzed assembly with a given full name wins; later files
                        // yielding the same identity are ignored, so input order decides which
                        // location is reported.
                        if (!assemblies.ContainsKey(fullName))
                        {
                            assemblies[fullName] = assembly;
                        }
                    }
                }
                catch (Exception e)
                {
                    failedAssemblyFiles[interfaceFile] = e;
                    _logger.LogError($"Analysis of '{interfaceFile}' failed: {e.Message}");
                }
            }

            // Base types are resolved only after every file has been loaded, because a base type
            // may live in an assembly that appears later in the input.
            var assembliesWithTypes = assemblies.Values
                .Where(asm => asm.IsPlugIn() || asm.IsInterface());

            foreach (var asm in assembliesWithTypes)
            {
                context.BaseTypeResolver.Resolve(asm);
            }

            // The result is materialized with ToArray so the lazy queries run once, after base
            // type resolution has finished.
            return assemblies.Values.Where(asm => asm.IsInterface()).Select(itfAssembly => _resultFactory.InterfaceComponent(itfAssembly, assemblies.Values, includeTypeInfos, context.BaseDir)).ToArray();
        }

        /// <summary>
        /// Analyzes the given Plug-in bundle files.
        /// </summary>
        /// <param name="plugInFiles">The Plug-in component to analyze.</param>
        /// <param name="disableReferenceChecks">Disables the reference check for Device Reuse Interfaces when true. Default is false.</param>
        /// <param name="includeTypeInfos">Analyzes and includes the TypeInfos when true. Default is true.</param>
        /// <returns>The result of the analysis.</returns>
        public PlugInBundle AnalyzePlugInBundle(IEnumerable<string> plugInFiles, bool disableReferenceChecks = false, bool includeTypeInfos = true)
        {
            // Unlike the interface method, a null sequence is rejected here, and an empty one
            // returns empty collections rather than null.
            if (plugInFiles == null)
            {
                throw new ArgumentNullException(nameof(plugInFiles));
            }

            if (!plugInFiles.Any())
            {
                return new PlugInBundle
                {
                    PlugInComponents = Array.Empty<PlugInComponent>(),
                    InterfaceComponents = Array.Empty<InterfaceComponent>(),
                    GacComponents = Array.Empty<GacComponent>(),
                    FailedDependencies = Array.Empty<FailedDependency>(),
                    DependentLicenseAgreementResourceInfos = Array.Empty<LicenseAgreementResourceInfo>()
                };
            }

            var assemblies = new Dictionary<string, _AssemblyInfo>();
            var failedAssemblyFiles = new Dictionary<string, Exception>();

            // The base directory is taken from the first file only, as in the interface method.
            var context = new AssemblyAnalyzerContext(_environment.FileSystem.Path.GetDirectoryName(plugInFiles.First()), includeTypeInfos, disableReferenceChecks, _logger);

            foreach (var file in plugInFiles)
            {
                try
                {
                    var all = _analyzer.Analyze(file, context);

                    foreach (var assembly in all)
                    {
                        var fullName = assembly.GetFullName();

                        if (!assemblies.ContainsKey(fullName))
                        {
                            assemblies[fullName] = assembly;
                        }
                    }
                }
                catch (Exception e)
                {
                    failedAssemblyFiles[file] = e;
                    _logger.LogError($"Analysis of '{file}' failed: {e.Message}");
                }
            }

            // Plug-in and interface assemblies get base type resolution; GAC assemblies are not
            // resolved here.
            var assembliesWithTypes = assemblies.Values.Where(asm => asm.IsPlugIn() || asm.IsInterface());

            foreach (var asm in assembliesWithTypes)
            {
                context.BaseTypeResolver.Resolve(asm);
            }

            // Plug-in components use their own assembly directory for related files, while
            // interface and GAC components use the bundle base directory.
            return new PlugInBundle
            {
                PlugInComponents = assemblies.Values.Where(asm => asm.IsPlugIn()).Select(asm => _resultFactory.PlugInComponent(asm, includeTypeInfos, _environment.FileSystem.Path.GetDirectoryName(asm.Location))).ToArray(),
                InterfaceComponents = assemblies.Values.Where(asm => asm.IsInterface()).Select(itfAssembly => _resultFactory.InterfaceComponent(itfAssembly, assemblies.Values, includeTypeInfos, context.BaseDir)).ToArray(),
                GacComponents = assemblies.Values.Where(asm => asm.IsGac()).Select(asm => _resultFactory.GacComponent(asm, context.BaseDir)).ToArray(),
                DependentLicenseAgreementResourceInfos = assemblies.Values.Where(asm => asm.IsInterface() || asm.IsGac()).Select(asm => _resultFactory.LicenseAgreementResourceInfo(asm)).ToArray(),
                // Bundle files that could not be analyzed are reported with the failed dependencies.
                FailedDependencies = context.FailedDependencies.Concat(failedAssemblyFiles.Select(f => new KeyValuePair<string, string>(f.Key, f.Value.Message))).Select(failedDependency => _resultFactory.FailedDependency(failedDependency, context.FailedButFoundInGac)).ToArray(),
            };
        }
    }
}
