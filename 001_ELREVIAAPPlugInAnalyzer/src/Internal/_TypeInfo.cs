namespace ELREVIA.APPlugInAnalyzer.Internal
{
    /// <summary>
    /// What the analyzer read from one type definition. Reference names carry an assembly scope
    /// ("[.assembly A] Ns.T") when the type lives in another assembly.
    /// </summary>
    internal abstract class _TypeInfo
    {
        public string FullName { get; set; }
        public _AssemblyInfo AssemblyInfo { get; set; }
        public Guid TypeGuid { get; set; }
        public bool Released { get; set; }
        public string? APTypeForwardedFrom { get; set; }
        public List<string> InterfaceRefNames { get; set; } = new();
        /// <summary>Base types, nearest first; BaseTypeResolver extends the list across assemblies.</summary>
        public List<string> BaseTypeRefNames { get; set; } = new();
    }

    /// <summary>
    /// A type whose public surface is kept as member signature strings.
    /// </summary>
    internal abstract class _TypeWithMembersInfo : _TypeInfo
    {
        public ICollection<string> Members { get; set; } = new HashSet<string>();
    }

    internal class _ClassInfo : _TypeWithMembersInfo
    {
        public string? SystemInterface { get; set; }
    }

    internal class _StructInfo : _TypeWithMembersInfo
    {
    }

    internal class _InterfaceInfo : _TypeWithMembersInfo
    {
    }

    internal class _EnumInfo : _TypeInfo
    {
        /// <summary>Released member names and their values.</summary>
        public IDictionary<string, string> Values { get; set; }
    }

    internal class _DelegateInfo : _TypeInfo
    {
        /// <summary>The signature of the Invoke method.</summary>
        public string? Method { get; set; }
    }
}
