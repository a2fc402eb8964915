using System.Collections.Generic;
using System.IO.Abstractions;
using System.Reflection;

namespace ELREVIA.APPlugInAnalyzer
{
    /// <summary>
    /// Supplies the file system and the knowledge about framework and GAC assemblies that the analyzer needs.
    /// </summary>
    public interface IPlugInAnalyzerEnvironment
    {
        IFileSystem FileSystem { get; }

        /// <summary>
        /// Folders, relative to the bundle's base directory, that are probed for referenced assemblies.
        /// </summary>
        IEnumerable<string> GacSearchPaths { get; }

        bool IsFrameworkAssembly(AssemblyName assemblyName);

        bool IsAssemblyInGac(AssemblyName assemblyName);
    }
}
