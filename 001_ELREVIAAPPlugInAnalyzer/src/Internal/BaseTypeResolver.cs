using System.Reflection;
using Microsoft.Extensions.Logging;

namespace ELREVIA.APPlugInAnalyzer.Internal
{
    /// <summary>
    /// TypeAnalyzer follows base types only inside one assembly. Once all assemblies are read, this
    /// follows a chain that ends in another analyzed assembly and appends the base types and
    /// interfaces found there, so a type also lists what it inherits. Chains into framework
    /// assemblies end quietly; others that cannot be followed are logged.
    /// </summary>
    internal class BaseTypeResolver
    {
        private readonly ILogger _logger;
        private readonly Dictionary<string, _AssemblyInfo> _assemblies = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _frameworkAssemblies = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<_TypeInfo> _resolved = new();

        public BaseTypeResolver(ILogger logger)
        {
            _logger = logger;
        }

        public void AddAssembly(_AssemblyInfo assembly) => _assemblies.TryAdd(assembly.Name, assembly);

        public void AddFrameworkAssembly(string fullName) => _frameworkAssemblies.Add(new AssemblyName(fullName).Name!);

        public void Resolve(_AssemblyInfo assembly)
        {
            foreach (var type in assembly.Types)
            {
                Resolve(type);
            }
        }

        private void Resolve(_TypeInfo type)
        {
            var last = type.BaseTypeRefNames.LastOrDefault();
            if (!_resolved.Add(type) || last == null || !NameHelper.IsTypeReference(last))
            {
                return;
            }

            var assemblyName = NameHelper.GetAssemblyFrom(last);
            if (_frameworkAssemblies.Contains(assemblyName))
            {
                return;
            }

            var baseName = NameHelper.RemoveGenericArguments(NameHelper.ConvertTypeToOldStyle(last));
            var baseType = _assemblies.TryGetValue(assemblyName, out var assembly) ? assembly.Types.FirstOrDefault(t => t.FullName == baseName) : null;
            if (baseType == null)
            {
                _logger.LogWarning($"Base type '{last}' of '{type.FullName}' could not be resolved.");
                return;
            }

            Resolve(baseType);
            type.BaseTypeRefNames.AddRange(baseType.BaseTypeRefNames);
            type.InterfaceRefNames.AddRange(baseType.InterfaceRefNames.Except(type.InterfaceRefNames).ToList());
        }
    }
}
