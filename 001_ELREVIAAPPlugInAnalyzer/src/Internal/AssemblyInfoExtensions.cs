/*
 * Classifies an _AssemblyInfo for the analyzer's rules. It is a plug-in when PlugInInfo is set,
 * strong-named when it has a real token, and an interface when neither. It also tells whether a
 * reference name is declared as an additional file.
 */
namespace ELREVIA.APPlugInAnalyzer.Internal
{
    internal static class AssemblyInfoExtensions
    {
        public static string GetFullName(this _AssemblyInfo assemblyInfo)
        {
            return NameHelper.GetAssemblyFullName(assemblyInfo.Name, assemblyInfo.Version, assemblyInfo.Culture, assemblyInfo.PublicKeyToken);
        }

        public static bool IsPlugIn(this _AssemblyInfo assemblyInfo)
        {
            return assemblyInfo.PlugInInfo != null;
        }

        public static bool IsGac(this _AssemblyInfo assemblyInfo)
        {
            // The token text "null" means no strong name, matching how display names write a
            // missing token.
            return !string.IsNullOrEmpty(assemblyInfo.PublicKeyToken) && assemblyInfo.PublicKeyToken != "null";
        }

        public static bool IsInterface(this _AssemblyInfo assemblyInfo)
        {
            return !assemblyInfo.IsPlugIn() && !assemblyInfo.IsGac();
        }

        /// <summary>
        /// Appends ".dll" when missing, so "Foo" becomes "Foo.dll". The result is compared
        /// case-insensitively and as exact text against every declared file reference entry.
        /// </summary>
        public static bool IsAdditionalFileReference(this _AssemblyInfo assemblyInfo, string referencedAssemblyName)
        {
            if (assemblyInfo is null)
            {
                throw new ArgumentNullException(nameof(assemblyInfo));
            }

            if (string.IsNullOrEmpty(referencedAssemblyName))
            {
                return false;
            }
            
            if (assemblyInfo.AdditionalFileReferences == null)
            {
                return false;
            }
            
            if (!referencedAssemblyName.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase))
            {
                referencedAssemblyName += ".dll";
            }

            return assemblyInfo.AdditionalFileReferences.Any() && assemblyInfo.AdditionalFileReferences.Any(p => p.FileReferences.Any(adfr => adfr.Equals(referencedAssemblyName, StringComparison.InvariantCultureIgnoreCase)));
        }
    }
}
