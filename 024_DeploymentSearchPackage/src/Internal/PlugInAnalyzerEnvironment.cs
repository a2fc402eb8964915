/*
 * Gives the plug-in analyzer an environment that reads files through the injected IFileSystem,
 * reports an empty common folder and no GAC search paths, and never treats an assembly as
 * installed in the GAC. Framework detection compares an assembly's name and public key token
 * against a list that is loaded once from an XML resource and then cached for later calls.
 */
namespace Deployment.Search.Package.Internal
{
    using System;
    using System.Collections.Generic;
    using System.IO.Abstractions;
    using System.Linq;
    using System.Reflection;
    using System.Xml;
    using Deployment.Search.Package.Properties;
    using ELREVIA.APPlugInAnalyzer;

    internal class PlugInAnalyzerEnvironment : IPlugInAnalyzerEnvironment
    {
        /// <summary>
        /// Maps each element's AssemblyName attribute to its PublicKeyToken attribute; it stays
        /// null until the first IsFrameworkAssembly call builds it.
        /// </summary>
        private Dictionary<string, string> _nameToToken;

        public PlugInAnalyzerEnvironment(IFileSystem fileSystem)
        {
            FileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        }

        public IFileSystem FileSystem { get; }

        public string CommonFolder => "";

        public IEnumerable<string> GacSearchPaths { get; } = Enumerable.Empty<string>();

        public bool IsAssemblyInGac(AssemblyName assemblyName)
        {
            return false;
        }

        public bool IsFrameworkAssembly(AssemblyName assemblyName)
        {
            if (assemblyName == null)
            {
                throw new ArgumentNullException(nameof(assemblyName));
            }

            if (_nameToToken == null)
            {
                var doc = new XmlDocument();
                doc.LoadXml(Resources.FrameworkList);

                // ToDictionary throws if two elements share the same AssemblyName value.
                _nameToToken = doc.DocumentElement.ChildNodes.OfType<XmlElement>()
                    .ToDictionary(element => element.GetAttribute("AssemblyName"), element => element.GetAttribute("PublicKeyToken"));
            }

            byte[] publicKeyToken = assemblyName.GetPublicKeyToken();
            // An assembly without a public key token can never match the list.
            if (publicKeyToken == null)
            {
                return false;
            }

            // Formats the bytes as uppercase hex without dashes, e.g. {0xB7, 0x7A} gives "B7-7A"
            // and then "B77A", which is then compared with the list value ignoring case.
            string token = BitConverter.ToString(publicKeyToken).Replace("-", "");
            return _nameToToken.TryGetValue(assemblyName.Name, out string value) && string.Equals(token, value, StringComparison.OrdinalIgnoreCase);
        }
    }
}
