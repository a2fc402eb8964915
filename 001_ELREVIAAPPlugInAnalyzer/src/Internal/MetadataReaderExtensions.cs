using System;
using System.Reflection.Metadata;

namespace ELREVIA.APPlugInAnalyzer.Internal
{
    /// <summary>
    /// Provides methods of the MetadataReader for getting alternative strings.
    /// </summary>
    internal static class MetadataReaderExtensions
    {
        /// <summary>
        /// Gets the full name of a type, including the namespace.
        /// </summary>
        /// <param name="metaReader">The meta reader.</param>
        /// <param name="typeDef">The type definition.</param>
        /// <returns></returns>
        public static string GetFullName(this MetadataReader metaReader, TypeDefinition typeDef)
        {
            // Yields "Name" for a type without a namespace and "Ns.Name" otherwise; nested types
            // also have a nil namespace, so they come back as the bare name without their
            // enclosing type.
            var name = metaReader.GetString(typeDef.Name);
            return typeDef.Namespace.IsNil
                ? name
                : $"{metaReader.GetString(typeDef.Namespace)}.{name}";
        }

        /// <summary>
        /// Gets the full name of a type, including the namespace.
        /// </summary>
        /// <param name="metaReader">The meta reader.</param>
        /// <param name="typeRef">The type reference.</param>
        /// <returns></returns>
        public static string GetFullName(this MetadataReader metaReader, TypeReference typeRef, bool withScope = false)
        {
            var name = metaReader.GetString(typeRef.Name);
            if (typeRef.Namespace.IsNil)
            {
                return name;
            }
            var ns = metaReader.GetString(typeRef.Namespace);
            // Without scope, or with a nil resolution scope, the plain "Ns.Name" form is returned.
            if (!withScope || typeRef.ResolutionScope.IsNil)
            {
                return $"{ns}.{name}";
            }

            // Only module and assembly scopes are formatted; any other scope kind, such as a
            // nested type reference, falls through to the exception.
            switch (typeRef.ResolutionScope.Kind)
            {
                case HandleKind.ModuleReference:
                    var modRef = metaReader.GetModuleReference((ModuleReferenceHandle)typeRef.ResolutionScope);
                    var modName = metaReader.GetString(modRef.Name);
                    // The module prefix carries two spaces after ".module", unlike the assembly
                    // prefix; NameHelper's assembly regex accepts either spacing.
                    return $"[.module  {modName}] {ns}.{name}";
                case HandleKind.AssemblyReference:
                    var assRef = metaReader.GetAssemblyReference((AssemblyReferenceHandle)typeRef.ResolutionScope);
                    var assName = metaReader.GetString(assRef.Name);
                    // For example "[.assembly mscorlib] System.Object"; NameHelper.GetAssemblyFrom
                    // slices this form at fixed offsets.
                    return $"[.assembly {assName}] {ns}.{name}";
            }

            throw new InvalidOperationException("Unhandled resolution scope for base type");
        }

        /// <summary>
        /// Gets the full name of a type, including the namespace.
        /// </summary>
        /// <param name="metaReader">The meta reader.</param>
        /// <param name="exportedType">The exported type.</param>
        /// <returns></returns>
        public static string GetFullName(this MetadataReader metaReader, ExportedType exportedType)
        {
            var name = metaReader.GetString(exportedType.Name);
            // A nested exported type points at its enclosing exported type, so the name is built
            // recursively and joined with '+', for example "Outer.Ns.Outer+Inner".
            if (exportedType.Implementation.Kind == HandleKind.ExportedType)
            {
                var outerExportedType = metaReader.GetExportedType((ExportedTypeHandle)exportedType.Implementation);
                return $"{metaReader.GetFullName(outerExportedType)}+{name}";
            }
            // Only the outermost exported type contributes its namespace.
            return exportedType.Namespace.IsNil
                ? name
                : $"{metaReader.GetString(exportedType.Namespace)}.{name}";
        }
    }
}
