/*
 * Holds the shared static analysis manager and the project and library lookups used across this
 * plug-in.
 */
using System.Linq;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.StaticAnalysisManager
{
    internal static class Common
    {
        internal const string STATIC_ANALYSIS_MESSAGE_KEY = "StaticAnalysis";

        /// <summary>
        /// Created once with the class and shared by every caller.
        /// </summary>
        internal static StaticAnalysisManager SAM { get; } = new StaticAnalysisManager();

        /// <summary>The handle of the primary project; -1 when none is open.</summary>
        internal static int PrimaryProjectHandle => APEnvironment.Engine.Projects.PrimaryProject?.Handle ?? -1;

        /// <summary>
        /// A non-empty LibraryPath marks a library signature; a null signature throws.
        /// </summary>
        internal static bool IsLibrarySignature(ISignature signature) => !string.IsNullOrEmpty(signature.LibraryPath);

        /// <summary>
        /// Compares project paths case-insensitively; null when none matches.
        /// </summary>
        internal static IProject GetProjectByLibraryId(string stLibraryPath) =>
            APEnvironment.Engine.Projects.Projects.FirstOrDefault(p => string.Equals(p.Path, stLibraryPath, System.StringComparison.OrdinalIgnoreCase));
    }
}
