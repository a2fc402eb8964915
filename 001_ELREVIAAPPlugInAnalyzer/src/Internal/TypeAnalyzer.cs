/*
 * Turns type definitions read from assembly metadata into _TypeInfo records (interface, class,
 * struct, enum or delegate), each holding its name, base types, implemented interfaces and a set
 * of member signature strings. ProcessType is the entry point: it reads the type's flags and
 * marker attributes, drops types that fail the visibility rule, builds the matching record through
 * CreateTypeInfo, then recurses into nested types with the new record as parent. Member strings
 * are built from signatures decoded by the shared Disassembler under a DisassemblingGenericContext
 * that carries the generic parameter names of the type and method. Base types are found by walking
 * the inheritance chain through metadata handles, which also decides whether a type is an enum,
 * delegate or struct.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Text;
using ELREVIA.APPlugInAnalyzer.Internal.Disassembling;

namespace ELREVIA.APPlugInAnalyzer.Internal
{
    /// <summary>
    /// Keeps no state of its own between calls; each handle it receives is resolved through the
    /// same MetadataReader, and decoded signatures are formatted by the same Disassembler.
    /// </summary>
    internal class TypeAnalyzer
    {
        /// <summary>
        /// Every handle passed to this class, or reached from one, is looked up through this
        /// reader, so all handles must come from the metadata it reads.
        /// </summary>
        private readonly MetadataReader _metaReader;
        private readonly AttributeAnalyzer _attributeAnalyzer;
        /// <summary>
        /// Acts as the signature type provider for every DecodeSignature call here, so all type
        /// names in member strings come out in its text format.
        /// </summary>
        private readonly Disassembler _disassembler;
        public TypeAnalyzer(MetadataReader metaReader, AttributeAnalyzer attributeAnalyzer, Disassembler disassembler)
        {
            _metaReader = metaReader;
            _attributeAnalyzer = attributeAnalyzer;
            _disassembler = disassembler;
        }

        /// <summary>
        /// Iterator: nothing is read until the caller enumerates the result. The type itself is
        /// yielded first, followed by its nested types depth first, each nested type right after
        /// its own parent. parentTypeInfo is the record of the enclosing type and is only used to
        /// build the "Outer+Inner" style name.
        /// </summary>
        public IEnumerable<_TypeInfo> ProcessType(TypeDefinitionHandle typeDefHandle, _AssemblyInfo assemblyInfo, _TypeInfo parentTypeInfo)
        {
            TypeDefinition typeDef = _metaReader.GetTypeDefinition(typeDefHandle);
            // Visibility and semantics come straight from the raw TypeAttributes bits.
            // ClassSemanticsMask consists of the Interface bit alone, so isInterface is true
            // exactly when that bit is set.
            bool isPublic = typeDef.Attributes.HasFlag(TypeAttributes.Public);
            bool isNestedPublic = typeDef.Attributes.HasFlag(TypeAttributes.NestedPublic);
            bool isInterface = (typeDef.Attributes & TypeAttributes.ClassSemanticsMask) == TypeAttributes.ClassSemanticsMask;
            bool isClass = (typeDef.Attributes & TypeAttributes.AnsiClass) == 0;
            bool isAbstract = typeDef.Attributes.HasFlag(TypeAttributes.Abstract);

            // Process attributes
            bool isReleased = false;
            // Guid.Empty stands for "no TypeGuid attribute found". The visibility rule below
            // relies on it to keep non-public types that do carry a GUID.
            Guid typeGuid = Guid.Empty;
            string? systemInterface = null;
            string? typeForwardedFrom = null;
            // Attributes are read before the visibility check so that the GUID can keep a type
            // that would otherwise be dropped. The callback writes its results straight into these
            // locals through ref parameters.
            _attributeAnalyzer.ProcessAttributes(
                typeDef.GetCustomAttributes(),
                (fullName, attrib) => ProcessTypeAttributes(fullName, attrib, ref isReleased, ref typeGuid, ref systemInterface, ref typeForwardedFrom));

            // skip if not/non-public class / interface
            if (assemblyInfo.IsInterface())
            {
                // The == operator binds tighter than &, so this reads as (isPublic ==
                // isNestedPublic) & isInterface. In an interface assembly, only interfaces where both
                // flags or neither flag are set get skipped.
                if (isPublic == isNestedPublic & isInterface)
                    yield break;
            }
            else
            {
                // Outside interface assemblies a type is skipped only if all three hold. Example:
                // an internal top-level class has neither visibility flag (false == false), is not
                // abstract and has no GUID, so it is skipped; give it a TypeGuid and it is kept.
                if ((isPublic == isNestedPublic) && !isAbstract && typeGuid == Guid.Empty)
                    yield break;
            }

            // A null result (the <Module> type, or a type CreateTypeInfo does not handle) yields
            // nothing, and the nested types of that type are then not visited either.
            _TypeInfo? typeInfo = CreateTypeInfo(assemblyInfo, parentTypeInfo, typeDef, isInterface, isClass);
            if (typeInfo != null)
            {
                // These values come from this method's own attribute pass and are assigned after
                // the record is built. For a class this overwrites the TypeGuid and
                // SystemInterface that ProcessClass already set from the same attributes.
                typeInfo.Released = isReleased;
                typeInfo.TypeGuid = typeGuid;
                typeInfo.APTypeForwardedFrom = typeForwardedFrom;
                if (typeInfo is _ClassInfo classInfo)
                    classInfo.SystemInterface = systemInterface;
                yield return typeInfo;

                // Nil handles are filtered out before recursing. Passing typeInfo as the parent
                // makes every nested record's name extend this record's full name.
                foreach (_TypeInfo nestedType in typeDef.GetNestedTypes().Where(hNestedType => !hNestedType.IsNil).SelectMany(hNestedType => ProcessType(hNestedType, assemblyInfo, typeInfo)))
                {
                    yield return nestedType;
                }
            }
        }

        /// <summary>
        /// Decides which record builder handles the type, after working out its display name;
        /// returns null for types that get no record.
        /// </summary>
        private _TypeInfo? CreateTypeInfo(_AssemblyInfo assemblyInfo, _TypeInfo? parentTypeInfo, TypeDefinition typeDef, bool isInterface, bool isClass)
        {
            // build name
            string? typeFullName;
            if (parentTypeInfo != null)
            {
                // The parent's FullName already contains its own enclosing types, so three levels
                // of nesting produce "Namespace.A+B+C".
                typeFullName = parentTypeInfo.FullName + "+" + _metaReader.GetString(typeDef.Name);
            }
            else
            {
                // Only top-level types (no parent given) take the namespace-qualified name from
                // metadata.
                typeFullName = _metaReader.GetFullName(typeDef);
            }

            // ignore <Module>, compiler artefact
            if (typeFullName == "<Module>")
                return null;

            // standard interface?
            if (isInterface)
                return ProcessInterface(typeDef, typeFullName, assemblyInfo);

            // enum, delegate, struct or standard class?
            else if (isClass)
                return ProcessClass(typeDef, typeFullName, assemblyInfo);

            else
                return null;
        }

        /// <summary>
        /// Recognizes marker attributes by full name and stores their values through the ref
        /// parameters; attributes with any other name are ignored. If an attribute occurs twice,
        /// the later one overwrites the earlier value.
        /// </summary>
        private void ProcessTypeAttributes(string fullName, CustomAttribute attrib, ref bool isReleased, ref Guid typeGuid, ref string? systemInterface, ref string? typeForwardedFrom)
        {
            switch (fullName)
            {
                case "PELTELOR.ElreVia.Core.Components.TypeGuidAttribute":
                    // Guid.Parse throws FormatException when the attribute's first constructor
                    // argument is not a GUID string, which aborts enumeration of this type.
                    typeGuid = Guid.Parse(_attributeAnalyzer.GetFirstFixedValueAsString(attrib)!);
                    break;
                // Any one of the three release markers sets the same flag; the code does not check
                // which kind of type carries which marker.
                case "PELTELOR.ElreVia.Core.Components.ReleasedClassAttribute":
                case "PELTELOR.ElreVia.Core.Components.ReleasedInterfaceAttribute":
                case "PELTELOR.ElreVia.Core.Components.ReleasedDelegateAttribute":
                    isReleased = true;
                    break;
                case "PELTELOR.ElreVia.Core.Components.SystemInterfaceAttribute":
                    systemInterface = _attributeAnalyzer.GetFirstFixedValueAsString(attrib);
                    break;
                case "PELTELOR.ElreVia.Core.Components.APTypeForwardedFromAttribute":
                    typeForwardedFrom = _attributeAnalyzer.GetFirstFixedValueAsString(attrib);
                    break;
            }
        }

        /// <summary>
        /// An interface's member set combines its public methods, properties and events. Fields and
        /// nested types are not collected for interfaces.
        /// </summary>
        private _InterfaceInfo ProcessInterface(TypeDefinition typeDef, string typeFullName, _AssemblyInfo info)
        {
            // extract type name information for generic types
            ImmutableArray<string> genericTypeParameters = typeDef.GetGenericParameters().Select(h => _metaReader.GetString(_metaReader.GetGenericParameter(h).Name)).ToImmutableArray();

            List<string> members = new();
            members.AddRange(ProcessMethodsAsMembers(typeDef, genericTypeParameters));
            members.AddRange(ProcessPropertiesAsMembers(typeDef, genericTypeParameters));
            members.AddRange(ProcessEventsAsMembers(typeDef, genericTypeParameters));

            // The out flags of GetBaseTypesOfType are discarded because an interface is never
            // treated as an enum, delegate or struct. The HashSet collapses identical member
            // strings into one entry.
            return new _InterfaceInfo()
            {
                FullName = typeFullName,
                AssemblyInfo = info,
                InterfaceRefNames = GetInterfacesOfType(typeDef, genericTypeParameters),
                BaseTypeRefNames = GetBaseTypesOfType(typeDef.BaseType, genericTypeParameters, out _, out _, out _),
                Members = new HashSet<string>(members)
            };
        }

        /// <summary>
        /// Chooses the record kind from the base type chain and fills in the member data that kind
        /// needs. Base type and interface names are then set the same way for all four kinds.
        /// </summary>
        private _TypeInfo ProcessClass(TypeDefinition typeDef, string typeFullName, _AssemblyInfo info)
        {
            // extract type name information for generic types
            ImmutableArray<string> genericTypeParameters = typeDef.GetGenericParameters().Select(h => _metaReader.GetString(_metaReader.GetGenericParameter(h).Name)).ToImmutableArray();

            // query base types with some special handling for special base types like System.ValueType and System.Enum
            var baseTypeRef = GetBaseTypesOfType(typeDef.BaseType, genericTypeParameters, out bool isEnum, out bool isDelegate, out bool isStruct);

            _TypeInfo typeInfo;
            if (isEnum)
            {
                // For an enum only the released values are recorded; the enum gets no member set.
                typeInfo = new _EnumInfo()
                {
                    FullName = typeFullName,
                    AssemblyInfo = info,
                    Values = ProcessEnumValues(typeDef)
                };
            }
            else if (isDelegate)
            {
                // A delegate is described only by its Invoke signature. Method is null if the type
                // has no public Invoke.
                typeInfo = new _DelegateInfo()
                {
                    FullName = typeFullName,
                    AssemblyInfo = info,
                    Method = ProcessDelegate(typeDef, genericTypeParameters)
                };
            }
            else if (isStruct)
            {
                // A struct's member set takes methods, fields and properties only; unlike classes
                // it includes no events or nested types.
                List<string> members = new();
                members.AddRange(ProcessMethodsAsMembers(typeDef, genericTypeParameters));
                members.AddRange(ProcessFieldsAsMembers(typeDef, genericTypeParameters));
                members.AddRange(ProcessPropertiesAsMembers(typeDef, genericTypeParameters));

                typeInfo = new _StructInfo()
                {
                    FullName = typeFullName,
                    AssemblyInfo = info,
                    Members = new HashSet<string>(members)
                };
            }
            else
            {
                // A class collects all five member kinds. Nested types enter only as "Outer+Inner"
                // names; their own records are built by the recursion in ProcessType.
                List<string> classMembers = new();
                classMembers.AddRange(ProcessMethodsAsMembers(typeDef, genericTypeParameters));
                classMembers.AddRange(ProcessPropertiesAsMembers(typeDef, genericTypeParameters));
                classMembers.AddRange(ProcessFieldsAsMembers(typeDef, genericTypeParameters));
                classMembers.AddRange(ProcessEventsAsMembers(typeDef, genericTypeParameters));
                classMembers.AddRange(ProcessNestedTypesAsMembers(typeDef, typeFullName));

                var classInfo = new _ClassInfo()
                {
                    FullName = typeFullName,
                    AssemblyInfo = info,
                    Members = new HashSet<string>(classMembers)
                };
                // A second attribute pass on the class itself fills TypeGuid and SystemInterface
                // on the new record. Release markers are not read here; ProcessType assigns
                // Released afterwards.
                _attributeAnalyzer.ProcessAttributes(
                    typeDef.GetCustomAttributes(),
                    (fullName, attrib) =>
                    {
                        switch (fullName)
                        {
                            case "PELTELOR.ElreVia.Core.Components.TypeGuidAttribute":
                                classInfo.TypeGuid = Guid.Parse(_attributeAnalyzer.GetFirstFixedValueAsString(attrib)!);
                                break;
                            case "PELTELOR.ElreVia.Core.Components.SystemInterfaceAttribute":
                                classInfo.SystemInterface = _attributeAnalyzer.GetFirstFixedValueAsString(attrib);
                                break;
                        }
                    });
                typeInfo = classInfo;
            }
            // Done after the branch so that every record kind receives the base chain and the
            // interface list the same way.
            typeInfo.BaseTypeRefNames = baseTypeRef;
            typeInfo.InterfaceRefNames = GetInterfacesOfType(typeDef, genericTypeParameters);

            return typeInfo;
        }

        /// <summary>
        /// Lazy sequence over the type's methods. No filter is applied besides access, so
        /// constructors and property and event accessors that are public appear here as well.
        /// </summary>
        private IEnumerable<string> ProcessMethodsAsMembers(TypeDefinition typeDef, ImmutableArray<string> genericTypeParameters)
        {
            foreach (MethodDefinitionHandle mh in typeDef.GetMethods())
            {
                MethodDefinition methDef = _metaReader.GetMethodDefinition(mh);
                // Public is 6 inside the three-bit member access field. Family (4) and Assembly
                // (3) fail the equality test because they lack at least one of the two Public
                // bits.
                if ((methDef.Attributes & MethodAttributes.Public) == MethodAttributes.Public)
                {
                    string member = ProcessMethodAsMember(methDef, genericTypeParameters);
                    yield return member;
                }
            }
        }

        /// <summary>
        /// Creates a information object representing a member entry in the member list of a type.
        /// </summary>
        /// <param name="methDef">Method to process</param>
        /// <param name="genericTypeParameters">Generic parameters of the declaring type</param>
        /// <returns></returns>
        private string ProcessMethodAsMember(MethodDefinition methDef, ImmutableArray<string> genericTypeParameters)
        {
            // extract type name information for generic methods
            ImmutableArray<string> genericMethodParameters = methDef.GetGenericParameters().Select(h => _metaReader.GetString(_metaReader.GetGenericParameter(h).Name)).ToImmutableArray();

            // Type parameters and method parameters are kept apart in the context, so the decoded
            // signature can refer to either the declaring type's or the method's own generic
            // parameters.
            DisassemblingGenericContext methodContext = new(genericTypeParameters, genericMethodParameters);
            MethodSignature<string> signature = methDef.DecodeSignature(_disassembler, methodContext);

            // add return type (not all right now...)
            string methName = _metaReader.GetString(methDef.Name);
            // Produces "ReturnType Name[T, U](P1, P2)", using the disassembler's names. Example: a
            // generic method M<T> taking one argument becomes "R M[T](P)", with R and P standing
            // for the decoded type texts.
            StringBuilder typeRefBuilder = new(signature.ReturnType + " " + methName);

            // Add generic information
            if (genericMethodParameters.Length > 0)
            {
                typeRefBuilder.Append($"[{string.Join(", ", genericMethodParameters)}]");
            }

            typeRefBuilder.Append($"({string.Join(", ", signature.ParameterTypes)})");
            // Further text from the method definition is appended to the same builder after the
            // type list, so it becomes part of the member string.
            NameHelper.DumpParameters(methDef, typeRefBuilder, _metaReader);
            return typeRefBuilder.ToString();
        }


        /// <summary>
        /// Lazy sequence of "Type name" strings for public fields. Example: a public field named
        /// Count of a decoded type X becomes "X Count".
        /// </summary>
        private IEnumerable<string> ProcessFieldsAsMembers(TypeDefinition typeDef, ImmutableArray<string> genericTypeParameters)
        {
            // process each field of the type definition
            foreach (FieldDefinitionHandle fh in typeDef.GetFields())
            {
                FieldDefinition fieldDef = _metaReader.GetFieldDefinition(fh);
                string fieldName = _metaReader.GetString(fieldDef.Name);
                if ((fieldDef.Attributes & FieldAttributes.Public) == FieldAttributes.Public)
                {
                    // Field signatures cannot refer to method generic parameters, so that list is
                    // left empty.
                    DisassemblingGenericContext context = new(genericTypeParameters, ImmutableArray<string>.Empty);
                    string memberSignature = fieldDef.DecodeSignature(_disassembler, context);
                    yield return memberSignature + " " + fieldName;
                }
            }
        }

        /// <summary>
        /// Each property is described through a single accessor. The getter is preferred and the
        /// setter is used only when there is no getter. Access is checked on that accessor, so a
        /// property with a non-public getter is dropped even if its setter is public.
        /// </summary>
        private IEnumerable<string> ProcessPropertiesAsMembers(TypeDefinition typeDef, ImmutableArray<string> genericTypeParameters)
        {
            foreach (PropertyDefinitionHandle ph in typeDef.GetProperties())
            {
                PropertyDefinition propDef = _metaReader.GetPropertyDefinition(ph);
                string propName = _metaReader.GetString(propDef.Name);
                var accs = propDef.GetAccessors();
                bool isGetter = false;
                // Nullable so that the "no accessor" case can skip the property before the handle
                // is used.
                MethodDefinitionHandle? handle = null;
                // using getter is the default
                if (!accs.Getter.IsNil)
                {
                    handle = accs.Getter;
                    isGetter = true;
                }
                else if (!accs.Setter.IsNil)
                {
                    handle = accs.Setter;
                }
                else
                {
                    // property without really having a accessor of both is possible but doesn't make any sense
                    continue;
                }
                // handle is non-null here because every branch above either assigned it or
                // continued the loop.
                MethodDefinition methDef = _metaReader.GetMethodDefinition(handle.Value);
                // relevant properties have a public accessor
                if ((methDef.Attributes & MethodAttributes.Public) != MethodAttributes.Public)
                    continue;

                // A null result is skipped rather than yielded.
                string? propSign = ProcessPropertyAsMember(methDef, genericTypeParameters, propName, isGetter);
                if (propSign != null)
                    yield return propSign;
            }
        }

        /// <summary>
        /// Properties consist out of one or two method definitions. One for the getter and one for the setter.
        /// As only one definition is given we need to know if it is the getter for generating the proper signature.
        /// </summary>
        /// <param name="meth">Accessor method of the property</param>
        /// <param name="propName"></param>
        /// <returns></returns>
        private string? ProcessPropertyAsMember(MethodDefinition meth, ImmutableArray<string> genericTypeParameters, string propName, bool isGetter)
        {
            // The generic names of the accessor method go into the context so its signature
            // decodes the same way ordinary methods do.
            ImmutableArray<string> genericMethodParameters = meth.GetGenericParameters().Select(h => _metaReader.GetString(_metaReader.GetGenericParameter(h).Name)).ToImmutableArray();

            DisassemblingGenericContext methodContext = new(genericTypeParameters, genericMethodParameters);
            MethodSignature<string> signature = meth.DecodeSignature(_disassembler, methodContext);


            // add return type (not all right now...)
            StringBuilder typeRefBuilder = new((isGetter ? signature.ReturnType : signature.ParameterTypes.First()) + " " + propName);

            // A setter-only property ends at "Type Name"; generic names, index parameters and the
            // text from DumpParameters are added only on the getter path.
            if (isGetter)
            {
                // Add generic information
                if (genericMethodParameters.Length > 0)
                {
                    typeRefBuilder.Append($"[{string.Join(", ", genericMethodParameters)}]");
                }

                // A getter with parameters is an indexer. Example: an indexer getter taking one
                // argument gives "R Item [P]", with a space before the bracket.
                if (signature.ParameterTypes.Any())
                    typeRefBuilder.Append($" [{string.Join(", ", signature.ParameterTypes)}]");

                NameHelper.DumpParameters(meth, typeRefBuilder, _metaReader);
            }

            return typeRefBuilder.ToString();
        }

        /// <summary>
        /// Lazy sequence of "Type name" strings for every event, with no access filter. The event's
        /// handler type is resolved through GetBaseTypesOfType.
        /// </summary>
        private IEnumerable<string> ProcessEventsAsMembers(TypeDefinition typeDef, ImmutableArray<string> genericTypeParameters)
        {
            foreach (EventDefinitionHandle eh in typeDef.GetEvents())
            {
                EventDefinition eventDef = _metaReader.GetEventDefinition(eh);
                string eventName = _metaReader.GetString(eventDef.Name);
                // The walk starts at the event type's own handle, so the first entry is that type
                // itself and not its base. FirstOrDefault yields null only if the list is empty.
                string? typeRef = GetBaseTypesOfType(eventDef.Type, genericTypeParameters, out _, out _, out _).FirstOrDefault();
                yield return NameHelper.ConvertTypeToOldStyle(typeRef) + " " + eventName;
            }
        }

        /// <summary>
        /// Yields the names of nested types in the "Outer+Inner" form used by CreateTypeInfo, so
        /// these member entries match the names of the nested records.
        /// </summary>
        private IEnumerable<string> ProcessNestedTypesAsMembers(TypeDefinition typeDef, string fullName)
        {
            foreach (TypeDefinitionHandle nh in typeDef.GetNestedTypes())
            {
                TypeDefinition nestedDef = _metaReader.GetTypeDefinition(nh);
                // The NestedPrivate value (3) contains the NestedPublic bit (2), so the second
                // test is what rules out private nested types.
                if (nestedDef.Attributes.HasFlag(TypeAttributes.NestedPublic) && !nestedDef.Attributes.HasFlag(TypeAttributes.NestedPrivate))
                {
                    string nestedName = fullName + "+" + _metaReader.GetString(nestedDef.Name);
                    yield return nestedName;
                }
            }
        }

        /// <summary>
        /// Maps member name to value text, but only for fields marked with
        /// ReleasedEnumMemberAttribute. Unmarked fields never enter the map, including the enum's
        /// underlying value field.
        /// </summary>
        private IDictionary<string, string> ProcessEnumValues(TypeDefinition typeDef)
        {
            Dictionary<string, string> ret = new();

            foreach (FieldDefinitionHandle fh in typeDef.GetFields())
            {
                FieldDefinition fieldDef = _metaReader.GetFieldDefinition(fh);
                string enumName = _metaReader.GetString(fieldDef.Name);
                bool isReleaseEnumValue = false;

                // The callback sets a local flag, so the attribute check has finished before the
                // field's constant is read.
                _attributeAnalyzer.ProcessAttributes(
                    fieldDef.GetCustomAttributes(),
                    (fullName, attrib) =>
                    {
                        switch (fullName)
                        {
                            case "PELTELOR.ElreVia.Core.Components.ReleasedEnumMemberAttribute":
                                isReleaseEnumValue = true;
                                break;
                        }
                    });

                if (isReleaseEnumValue)
                {
                    string? enumValue = null;
                    // Values are read from the field's default-value constant blob. The TypeCode
                    // says how many bytes to read and whether they are signed.
                    ConstantHandle constHandle = fieldDef.GetDefaultValue();
                    if (!constHandle.IsNil)
                    {
                        Constant constant = _metaReader.GetConstant(constHandle);
                        BlobReader bl = _metaReader.GetBlobReader(constant.Value);
                        // Example: a member declared as -1 in an int enum has TypeCode Int32, and
                        // ReadInt32 gives "-1". The same bits in a uint enum read through
                        // ReadUInt32 and give "4294967295".
                        switch (constant.TypeCode)
                        {
                            case ConstantTypeCode.Int32:
                                enumValue = bl.ReadInt32().ToString();
                                break;
                            case ConstantTypeCode.Int64:
                                enumValue = bl.ReadInt64().ToString();
                                break;
                            case ConstantTypeCode.Int16:
                                enumValue = bl.ReadInt16().ToString();
                                break;
                            case ConstantTypeCode.UInt32:
                                enumValue = bl.ReadUInt32().ToString();
                                break;
                            case ConstantTypeCode.UInt64:
                                enumValue = bl.ReadUInt64().ToString();
                                break;
                            case ConstantTypeCode.UInt16:
                                enumValue = bl.ReadUInt16().ToString();
                                break;
                            case ConstantTypeCode.SByte:
                                enumValue = bl.ReadSByte().ToString();
                                break;
                            case ConstantTypeCode.Byte:
                                enumValue = bl.ReadByte().ToString();
                                break;
                            default:
                                // Any other constant type (for example Char or Boolean) throws,
                                // which stops the processing of the whole enum.
                                throw new InvalidOperationException($"<Unhandled type code: {constant.TypeCode}>");
                        }
                    }
                    ret[enumName] = enumValue!;
                }
            }
            return ret;
        }


        /// <summary>
        /// Each base type is listed in both the bare and the assembly-qualified form, so a match
        /// succeeds for both name styles used by the base walk: bare names from type definitions
        /// and qualified names from type references.
        /// </summary>
        private static readonly HashSet<string> s_delegateTypes = new HashSet<string>()
            {
                "System.Delegate",
                "System.MulticastDelegate",
                "[.assembly mscorlib] System.Delegate",
                "[.assembly mscorlib] System.MulticastDelegate",
                "[.assembly System.Runtime] System.Delegate",
                "[.assembly System.Runtime] System.MulticastDelegate"
            };

        private static readonly HashSet<string> s_enumTypes = new HashSet<string>()
            {
                "System.Enum",
                "[.assembly mscorlib] System.Enum",
                "[.assembly System.Runtime] System.Enum",
            };
        private static readonly HashSet<string> s_structTypes = new HashSet<string>()
            {
                "System.ValueType",
                "[.assembly mscorlib] System.ValueType",
                "[.assembly System.Runtime] System.ValueType",
            };

        /// <summary>
        /// Processes delegate types. The signature of the public "Invoke" method is used as the signature of the delegate.
        /// </summary>
        /// <param name="typeDef"></param>
        /// <param name="genericTypeParameters"></param>
        /// <returns></returns>
        private string? ProcessDelegate(TypeDefinition typeDef, ImmutableArray<string> genericTypeParameters)
        {
            // we need only the "Invoke" method as the signature
            foreach (MethodDefinitionHandle mh in typeDef.GetMethods())
            {
                // Scans the methods in metadata order and returns at the first public method named
                // "Invoke"; null is returned if none is found.
                MethodDefinition methDef = _metaReader.GetMethodDefinition(mh);
                if ((methDef.Attributes & MethodAttributes.Public) == MethodAttributes.Public)
                {
                    string methName = _metaReader.GetString(methDef.Name);
                    if (methName == "Invoke")
                    {
                        return ProcessDelegateInvoke(genericTypeParameters, methDef, methName);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the Invoke string in the same "ReturnType Name[generics](params)" form as
        /// ProcessMethodAsMember, so delegate signatures and method members read alike.
        /// </summary>
        private string ProcessDelegateInvoke(ImmutableArray<string> genericTypeParameters, MethodDefinition methDef, string methName)
        {
            // extract type name information for generic methods
            ImmutableArray<string> genericMethodParameters = methDef.GetGenericParameters().Select(h => _metaReader.GetString(_metaReader.GetGenericParameter(h).Name)).ToImmutableArray();

            DisassemblingGenericContext methodContext = new(genericTypeParameters, genericMethodParameters);
            MethodSignature<string> signature = methDef.DecodeSignature(_disassembler, methodContext);

            StringBuilder typeRefBuilder = new(signature.ReturnType + " " + methName);

            // Add generic information
            if (genericMethodParameters.Length > 0)
            {
                typeRefBuilder.Append($"[{string.Join(", ", genericMethodParameters)}]");
            }

            typeRefBuilder.Append($"({string.Join(", ", signature.ParameterTypes)})");
            NameHelper.DumpParameters(methDef, typeRefBuilder, _metaReader);
            return typeRefBuilder.ToString();
        }

        /// <summary>
        /// Collects the base types of the given type. Base types defined in the same module are followed further.
        /// </summary>
        /// <remarks>
        /// An InvalidOperationException is thrown for unknown handle kinds.
        /// </remarks>
        /// <param name="handle"></param>
        /// <param name="genericTypeParameters"></param>
        /// <param name="isEnum"></param>
        /// <param name="isDelegate"></param>
        /// <param name="isStruct"></param>
        /// <returns></returns>
        private List<string> GetBaseTypesOfType(EntityHandle handle, ImmutableArray<string> genericTypeParameters, out bool isEnum, out bool isDelegate, out bool isStruct)
        {
            // whatever, just "not derived" ;)
            isEnum = false;
            isDelegate = false;
            isStruct = false;
            // The list is ordered from the given handle outward, and the flags reflect every name
            // visited. Example: class C : B : System.Object, with B in this module, gives B's full
            // name followed by the referenced Object name, and all three flags stay false.
            List<string> baseTypes = new();
            // The loop continues only through type definitions in this module; a reference or
            // specification ends the walk because its own base is not looked up further.
            while (!handle.IsNil)
            {
                switch (handle.Kind)
                {
                    case HandleKind.TypeReference:
                        HandleBaseTypeReference(handle, ref isEnum, ref isDelegate, ref isStruct, baseTypes);
                        return baseTypes;
                    case HandleKind.TypeDefinition:
                        // The loop moves on to the definition's own BaseType; System.Object and
                        // interfaces have a nil base, which ends the loop.
                        handle = HandleBaseTypeDefinition(handle, ref isEnum, ref isDelegate, ref isStruct, baseTypes).BaseType;
                        break;
                    case HandleKind.TypeSpecification:
                        // A specification (for example a generic instantiation) is only decoded to
                        // text; it never sets the enum, delegate or struct flags.
                        HandleBaseTypeSpecification(handle, genericTypeParameters, baseTypes);
                        return baseTypes;
                    default:
                        // Any handle kind other than the three above throws instead of returning a
                        // partial list.
                        throw new InvalidOperationException("Unhandled base type");
                }
            }
            return baseTypes;
        }

        /// <summary>
        /// Decodes with only the type's generic names in context, since a base type or event type
        /// cannot refer to method generic parameters.
        /// </summary>
        private void HandleBaseTypeSpecification(EntityHandle handle, ImmutableArray<string> genericTypeParameters, List<string> baseTypes)
        {
            TypeSpecification ts = _metaReader.GetTypeSpecification((TypeSpecificationHandle)handle);

            DisassemblingGenericContext typeContext = new(genericTypeParameters, ImmutableArray<string>.Empty);
            string typeRef = ts.DecodeSignature(_disassembler, typeContext);

            baseTypes.Add(typeRef);
        }

        /// <summary>
        /// Returns the resolved definition so that the caller can continue the walk from its
        /// BaseType without resolving it again.
        /// </summary>
        private TypeDefinition HandleBaseTypeDefinition(EntityHandle handle, ref bool isEnum, ref bool isDelegate, ref bool isStruct, List<string> baseTypes)
        {
            TypeDefinition td = _metaReader.GetTypeDefinition((TypeDefinitionHandle)handle);
            string baseFullName = _metaReader.GetFullName(td);
            if (!isEnum && s_enumTypes.Contains(baseFullName))
                isEnum = true;
            if (!isDelegate && s_delegateTypes.Contains(baseFullName))
                isDelegate = true;
            if (!isStruct && s_structTypes.Contains(baseFullName))
                isStruct = true;
            baseTypes.Add(baseFullName);
            return td;
        }

        /// <summary>
        /// Uses the qualified full-name form (second argument true), which is why the
        /// classification sets also contain the "[.assembly …]" entries.
        /// </summary>
        private void HandleBaseTypeReference(EntityHandle handle, ref bool isEnum, ref bool isDelegate, ref bool isStruct, List<string> baseTypes)
        {
            TypeReference tr = _metaReader.GetTypeReference((TypeReferenceHandle)handle);
            string baseFullName = _metaReader.GetFullName(tr, true);
            if (!isEnum && s_enumTypes.Contains(baseFullName))
                isEnum = true;
            if (!isDelegate && s_delegateTypes.Contains(baseFullName))
                isDelegate = true;
            if (!isStruct && s_structTypes.Contains(baseFullName))
                isStruct = true;
            baseTypes.Add(baseFullName);
        }

        /// <summary>
        /// Interfaces could be defined as generic type interfaces like ISomethingUseful&lt;Capture&gt; which requires special type handling.
        /// </summary>
        /// <param name="typeDef"></param>
        /// <param name="genericTypeParameters"></param>
        /// <returns></returns>
        private List<string> GetInterfacesOfType(TypeDefinition typeDef, ImmutableArray<string> genericTypeParameters)
        {
            // Each of the three handle kinds is turned into a name the way the base type walk does
            // it. Specifications are additionally passed through ConvertMemberToOldStyle. Handles
            // of any other kind add nothing.
            List<string> refList = new();
            foreach (InterfaceImplementationHandle ih in typeDef.GetInterfaceImplementations())
            {
                InterfaceImplementation intIm = _metaReader.GetInterfaceImplementation(ih);
                EntityHandle entity = intIm.Interface;
                switch (entity.Kind)
                {
                    case HandleKind.TypeReference:
                        TypeReference typReference = _metaReader.GetTypeReference((TypeReferenceHandle)entity);
                        string interfaceRef = _metaReader.GetFullName(typReference, true);
                        refList.Add(interfaceRef);
                        break;
                    case HandleKind.TypeDefinition:
                        TypeDefinition typDef = _metaReader.GetTypeDefinition((TypeDefinitionHandle)entity);
                        interfaceRef = _metaReader.GetFullName(typDef);
                        refList.Add(interfaceRef);
                        break;
                    // Generic interface instantiations such as ISomething<T> are encoded as
                    // specifications, so they need the generic context to print the type's
                    // parameter names.
                    case HandleKind.TypeSpecification:
                        TypeSpecification typSpec = _metaReader.GetTypeSpecification((TypeSpecificationHandle)entity);
                        DisassemblingGenericContext typeContext = new(genericTypeParameters, ImmutableArray<string>.Empty);
                        interfaceRef = typSpec.DecodeSignature(_disassembler, typeContext);
                        refList.Add(NameHelper.ConvertMemberToOldStyle(interfaceRef));
                        break;
                }
            }
            return refList;
        }
    }
}
