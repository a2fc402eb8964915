/*
 * Turns metadata signatures and attribute blobs into readable type names by implementing the two
 * System.Reflection.Metadata provider interfaces. The decoder calls these methods bottom-up,
 * passing each element's finished string in so that arrays, pointers, generic instantiations and
 * modifiers are composed around it. DisassemblingGenericContext supplies the generic parameter
 * names, with the numbered forms "!n" and "!!n" used when a name is missing. References carry
 * their assembly or module scope in brackets, definitions of the current assembly do not, and
 * nested types are joined with "+".
 */
using System.Collections.Immutable;
using System.Reflection.Metadata;

namespace ELREVIA.APPlugInAnalyzer.Internal.Disassembling
{
    /// <summary>
    /// The generic parameter names of the type and method whose signature is decoded.
    /// </summary>
    internal readonly struct DisassemblingGenericContext
    {
        public DisassemblingGenericContext(ImmutableArray<string> typeParameters, ImmutableArray<string> methodParameters)
        {
            TypeParameters = typeParameters;
            MethodParameters = methodParameters;
        }

        public ImmutableArray<string> TypeParameters { get; }

        public ImmutableArray<string> MethodParameters { get; }
    }

    /// <summary>
    /// Decodes signatures and attribute blobs into IL-assembler-like type names: "int32", "string",
    /// "[.assembly A]Ns.T", "Ns.Outer+Inner", "Ns.List`1[int32]", "T[]", "T&amp;".
    /// </summary>
    internal class Disassembler : ISignatureTypeProvider<string, DisassemblingGenericContext>, ICustomAttributeTypeProvider<string>
    {
        /// <summary>
        /// A code with no name here raises ArgumentOutOfRangeException instead of producing a type
        /// name.
        /// </summary>
        public string GetPrimitiveType(PrimitiveTypeCode typeCode) => typeCode switch
        {
            PrimitiveTypeCode.Boolean => "bool",
            PrimitiveTypeCode.Byte => "uint8",
            PrimitiveTypeCode.Char => "char",
            PrimitiveTypeCode.Double => "float64",
            PrimitiveTypeCode.Int16 => "int16",
            PrimitiveTypeCode.Int32 => "int32",
            PrimitiveTypeCode.Int64 => "int64",
            PrimitiveTypeCode.IntPtr => "native int",
            PrimitiveTypeCode.Object => "object",
            PrimitiveTypeCode.SByte => "int8",
            PrimitiveTypeCode.Single => "float32",
            PrimitiveTypeCode.String => "string",
            PrimitiveTypeCode.TypedReference => "typedref",
            PrimitiveTypeCode.UInt16 => "uint16",
            PrimitiveTypeCode.UInt32 => "uint32",
            PrimitiveTypeCode.UInt64 => "uint64",
            PrimitiveTypeCode.UIntPtr => "native uint",
            PrimitiveTypeCode.Void => "void",
            _ => throw new ArgumentOutOfRangeException(nameof(typeCode))
        };

        public string GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind = 0)
        {
            var typeDef = reader.GetTypeDefinition(handle);
            var declaringType = typeDef.GetDeclaringType();
            // Nested definitions recurse outward, so Inner inside Outer gives "Ns.Outer+Inner".
            // Only the outermost type goes through GetFullName, so the namespace appears once.
            return declaringType.IsNil ? reader.GetFullName(typeDef) : GetTypeFromDefinition(reader, declaringType) + "+" + reader.GetString(typeDef.Name);
        }

        public string GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind = 0)
        {
            var typeRef = reader.GetTypeReference(handle);
            var scope = typeRef.ResolutionScope;
            var name = reader.GetFullName(typeRef);
            // For a nested reference the scope is the enclosing type reference, so the outer chain
            // with its scope is built first and "+name" is appended, e.g. "[.assembly
            // A]Ns.Outer+Inner". Any other scope gives the bare name.
            return scope.Kind switch
            {
                HandleKind.TypeReference => GetTypeFromReference(reader, (TypeReferenceHandle)scope) + "+" + name,
                HandleKind.AssemblyReference => $"[.assembly {reader.GetString(reader.GetAssemblyReference((AssemblyReferenceHandle)scope).Name)}]{name}",
                HandleKind.ModuleReference => $"[.module {reader.GetString(reader.GetModuleReference((ModuleReferenceHandle)scope).Name)}]{name}",
                _ => name
            };
        }

        /// <summary>
        /// Generic instances and other specifications are decoded with the same context,
        /// re-entering this provider for their parts.
        /// </summary>
        public string GetTypeFromSpecification(MetadataReader reader, DisassemblingGenericContext genericContext, TypeSpecificationHandle handle, byte rawTypeKind = 0)
            => reader.GetTypeSpecification(handle).DecodeSignature(this, genericContext);

        public string GetSZArrayType(string elementType) => elementType + "[]";

        /// <summary>
        /// Only the rank is kept: rank 2 gives "T[,]" and rank 3 gives "T[,,]". Bounds and sizes in
        /// the shape are dropped.
        /// </summary>
        public string GetArrayType(string elementType, ArrayShape shape) => elementType + "[" + new string(',', shape.Rank - 1) + "]";

        public string GetByReferenceType(string elementType) => elementType + "&";

        public string GetPointerType(string elementType) => elementType + "*";

        public string GetPinnedType(string elementType) => elementType + " pinned";

        /// <summary>
        /// For example, "[.assembly A]Ns.List`1" with argument int32 becomes "[.assembly
        /// A]Ns.List`1[int32]".
        /// </summary>
        public string GetGenericInstantiation(string genericType, ImmutableArray<string> typeArguments) => genericType + "[" + string.Join(", ", typeArguments) + "]";

        /// <summary>
        /// With only two names in the context, index 2 gives "!2".
        /// </summary>
        public string GetGenericTypeParameter(DisassemblingGenericContext genericContext, int index)
            => index < genericContext.TypeParameters.Length ? genericContext.TypeParameters[index] : "!" + index;

        /// <summary>
        /// The "!!" prefix keeps method parameters apart from type parameters with the same index.
        /// </summary>
        public string GetGenericMethodParameter(DisassemblingGenericContext genericContext, int index)
            => index < genericContext.MethodParameters.Length ? genericContext.MethodParameters[index] : "!!" + index;

        /// <summary>
        /// The modifier is written after the type, e.g. "int32 modreq(Ns.Mod)".
        /// </summary>
        public string GetModifiedType(string modifier, string unmodifiedType, bool isRequired)
            => unmodifiedType + (isRequired ? " modreq(" : " modopt(") + modifier + ")";

        public string GetFunctionPointerType(MethodSignature<string> signature)
            => "method " + signature.ReturnType + " *(" + string.Join(", ", signature.ParameterTypes) + ")";

        public string GetSystemType() => "System.Type";

        /// <summary>
        /// The comparison uses the ConvertTypeToOldStyle form rather than the raw string, so a
        /// System.Type written in this provider's notation is recognised.
        /// </summary>
        public bool IsSystemType(string type) => NameHelper.ConvertTypeToOldStyle(type) == "System.Type";

        /// <summary>
        /// Names serialized in attribute blobs, such as typeof arguments, are returned unchanged.
        /// </summary>
        public string GetTypeFromSerializedName(string name) => name;

        // The enum's own assembly is not read, so enum values in attributes are taken as int32,
        // the underlying type of nearly all enums.
        public PrimitiveTypeCode GetUnderlyingEnumType(string type) => PrimitiveTypeCode.Int32;
    }
}
