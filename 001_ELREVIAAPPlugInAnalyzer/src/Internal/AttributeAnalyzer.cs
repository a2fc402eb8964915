/*
 * Reads custom attributes straight from metadata without loading their types. ProcessAttributes
 * resolves each attribute's constructor to the full name of its declaring type and passes the name
 * and attribute to a callback. The callback's code can then pull values through
 * GetFirstFixedValueAsString, GetFirstFixedValueAsStringArray or GetAttributeValues. Values are
 * decoded by the shared Disassembler, and ToValue turns decoded arrays into string[] or object?[].
 * AttributeNames holds the attribute full names to compare against.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Reflection.Metadata;
using ELREVIA.APPlugInAnalyzer.Internal.Disassembling;

namespace ELREVIA.APPlugInAnalyzer.Internal
{
    internal static class AttributeNames
    {
        public const string Company = "System.Reflection.AssemblyCompanyAttribute";
        public const string Copyright = "System.Reflection.AssemblyCopyrightAttribute";
        public const string Description = "System.Reflection.AssemblyDescriptionAttribute";
        public const string Product = "System.Reflection.AssemblyProductAttribute";
        public const string Title = "System.Reflection.AssemblyTitleAttribute";
        public const string Trademark = "System.Reflection.AssemblyTrademarkAttribute";
    }

    /// <summary>
    /// Reads custom attributes from metadata by the full name of their type, without loading it.
    /// </summary>
    internal class AttributeAnalyzer
    {
        private readonly MetadataReader _metaReader;
        private readonly Disassembler _disassembler;

        public AttributeAnalyzer(MetadataReader metaReader, Disassembler disassembler)
        {
            _metaReader = metaReader;
            _disassembler = disassembler;
        }

        /// <summary>
        /// Calls <paramref name="action"/> with the full type name ("Ns.Name") of each attribute.
        /// </summary>
        public void ProcessAttributes(CustomAttributeHandleCollection handles, Action<string, CustomAttribute> action)
        {
            foreach (var handle in handles)
            {
                var attrib = _metaReader.GetCustomAttribute(handle);
                // A constructor is a MemberReference when the attribute type lives elsewhere (its
                // Parent is the type) or a MethodDefinition when it is defined here. Any other
                // kind gives a default handle, which matches neither case below, so the attribute
                // is skipped.
                var type = attrib.Constructor.Kind switch
                {
                    HandleKind.MemberReference => _metaReader.GetMemberReference((MemberReferenceHandle)attrib.Constructor).Parent,
                    HandleKind.MethodDefinition => _metaReader.GetMethodDefinition((MethodDefinitionHandle)attrib.Constructor).GetDeclaringType(),
                    _ => default(EntityHandle)
                };
                // A parent that is neither a type reference nor a definition, such as a type
                // specification, gives null, and that attribute never reaches the callback.
                var fullName = type.Kind switch
                {
                    HandleKind.TypeReference => _metaReader.GetFullName(_metaReader.GetTypeReference((TypeReferenceHandle)type)),
                    HandleKind.TypeDefinition => _metaReader.GetFullName(_metaReader.GetTypeDefinition((TypeDefinitionHandle)type)),
                    _ => null
                };
                if (fullName != null)
                {
                    action(fullName, attrib);
                }
            }
        }

        public string? GetFirstFixedValueAsString(CustomAttribute attrib)
        {
            var values = GetAttributeValues(attrib, out _);
            // The invariant culture keeps the text the same on every machine, so a double 1.5
            // becomes "1.5" and not "1,5".
            return values.Length > 0 ? Convert.ToString(values[0], CultureInfo.InvariantCulture) : null;
        }

        public string[]? GetFirstFixedValueAsStringArray(CustomAttribute attrib)
        {
            var values = GetAttributeValues(attrib, out _);
            // Null also results when the first value is a scalar or a mixed object?[] rather than
            // an all-string array.
            return values.Length > 0 ? values[0] as string[] : null;
        }

        /// <summary>
        /// Returns the constructor values (string arrays as string[], other arrays as object[]) and
        /// the named values as invariant strings.
        /// </summary>
        public object?[] GetAttributeValues(CustomAttribute attrib, out IEnumerable<KeyValuePair<string, string>> namedArgs)
        {
            // The Disassembler is the type provider, so enum arguments are read as int32 and type
            // arguments come back as type-name strings.
            var value = attrib.DecodeValue(_disassembler);
            namedArgs = value.NamedArguments.Select(a => new KeyValuePair<string, string>(a.Name!, Convert.ToString(ToValue(a.Value), CultureInfo.InvariantCulture)!)).ToArray();
            return value.FixedArguments.Select(a => ToValue(a.Value)).ToArray();
        }

        private static object? ToValue(object? value)
        {
            if (value is ImmutableArray<CustomAttributeTypedArgument<string>> array)
            {
                // If every element is a string or null, the array becomes string?[], which the
                // cast in GetFirstFixedValueAsStringArray needs. Otherwise each element is
                // converted recursively into object?[]. For example, {"a", null} gives string[]
                // {"a", null}, {1, "x"} gives object[] {1, "x"}, and an empty array gives an empty
                // string[].
                return array.All(a => a.Value is string or null) ? array.Select(a => (string?)a.Value).ToArray() : array.Select(a => ToValue(a.Value)).ToArray();
            }
            return value;
        }
    }
}
