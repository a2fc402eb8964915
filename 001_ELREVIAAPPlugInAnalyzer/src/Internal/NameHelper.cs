using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ELREVIA.APPlugInAnalyzer.Internal
{
    /// <summary>
    /// Assistance class to deal with the oddities of string representing names
    /// and builds the string representation of AssemblyLocationInfo.TargetMember
    /// </summary>
    internal static class NameHelper
    {
        /// <summary>
        /// The regular expression to extract the assembly follow above the type
        /// </summary>
        private static readonly Regex s_assemblyRegex = new Regex(@"\[(\.module|\.assembly) ?[^\]]+\]", RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Greedy match from the first '[' to the last ']', so one replacement removes every
        /// bracketed generic argument list at once.
        /// </summary>
        private static readonly Regex s_genericTypeRegex = new Regex(@"\[.*\]", RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Gets a assembly full name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="version">The version.</param>
        /// <param name="culture">The culture.</param>
        /// <param name="token">The token.</param>
        /// <returns></returns>
        public static string GetAssemblyFullName(string name, Version version, string culture, string token)
        {
            return $"{name}, Version={version}, Culture={culture}, PublicKeyToken={token}";
        }

        /// <summary>
        /// Converts the type to old style.
        /// </summary>
        /// <param name="fullName">The full name.</param>
        /// <returns></returns>
        /// <exception cref="System.InvalidOperationException">No end bracket (']') for assembly or module found.</exception>
        public static string ConvertTypeToOldStyle(string fullName)
        {
            // A scoped name from GetFullName starts with '['; everything up to the first ']' is
            // the scope prefix, so "[.assembly A] Ns.T" becomes "Ns.T".
            if (fullName?.StartsWith("[") == true)
            {
                var endBracketPos = fullName.IndexOf(']');
                // A '[' with no ']' anywhere is treated as malformed and throws, rather than
                // returning the input.
                if (endBracketPos > 0)
                {
                    return fullName.Substring(endBracketPos + 1).TrimStart();
                }
                throw new InvalidOperationException("No end bracket for assembly or module found.");
            }
            return fullName;
        }

        /// <summary>
        /// Converts the member to old style.
        /// </summary>
        /// <param name="member">The member.</param>
        /// <returns></returns>
        public static string ConvertMemberToOldStyle(string member)
        {
            if (member == null)
            {
                return null;
            }
            // Strips every "[.module X]" or "[.assembly X]" prefix inside a member signature, then
            // spells by-ref markers as " ByRef", so "Foo(Int32&)" becomes "Foo(Int32 ByRef)".
            member = s_assemblyRegex.Replace(member, "");
            member = member.Replace("&", " ByRef");
            return member;
        }

        /// <summary>
        /// Determines whether the specified string is a type reference.
        /// </summary>
        /// <param name="typeRefName">The name of the target.</param>
        /// <returns>
        ///   <c>true</c> if the specified name is reference; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsTypeReference(string typeRefName)
        {
            // Throws on null, unlike the conversion methods, which pass null through.
            return typeRefName.StartsWith("[");
        }

        /// <summary>
        /// Gets the type name without generic arguments.
        /// </summary>
        /// <param name="typeFullName">The complete type name.</param>
        /// <returns></returns>
        public static string RemoveGenericArguments(string typeFullName)
        {
            // Names without a backtick are returned untouched, so non-generic names that contain
            // brackets keep them.
            if (string.IsNullOrEmpty(typeFullName) || !typeFullName.Contains('`'))
            {
                return typeFullName;
            }

            return s_genericTypeRegex.Replace(typeFullName, "");
        }

        #region old code to get classic member strings

        /// <summary>
        /// Gets the classic member string.
        /// </summary>
        /// <param name="member">The method.</param>
        /// <returns></returns>
        public static string GetClassicMemberString(MemberInfo member)
        {
            ParameterInfo[] parameters;
            switch (member)
            {
                case ConstructorInfo ctor:
                    parameters = ctor.GetParameters();
                    break;
                case MethodInfo meth:
                    parameters = meth.GetParameters();
                    break;
                case PropertyInfo prop:
                    parameters = prop.GetIndexParameters();
                    break;
                default:
                    // Fields, events and other members have no parameter list, so only
                    // member.ToString() is written.
                    parameters = null;
                    break;
            }

            // Parameters are appended after the member's own ToString text, each as ", name" with
            // optional markers.
            var result = new StringBuilder(member.ToString());
            DumpParameters(parameters, result);

            return result.ToString();
        }

        /// <summary>
        /// Dumps the parameters.
        /// </summary>
        /// <param name="parameterInfos">The parameter infos.</param>
        /// <param name="sb">The sb.</param>
        public static void DumpParameters(IEnumerable<ParameterInfo> parameterInfos, StringBuilder sb)
        {
            DumpParameters(parameterInfos, sb,
                p => p.Name,
                p => p.GetCustomAttributes(typeof(OptionalAttribute), false)?.Any() == true,
                p =>
                {
                    var attrs = p.GetCustomAttributes(typeof(DefaultParameterValueAttribute), false);
                    // A default of null gives
                    // hasDefault true with a null text, which prints as an empty value.
                    var defval = attrs?.OfType<DefaultParameterValueAttribute>().FirstOrDefault();
                    return (defval != null, defval?.Value?.ToString());
                }
            );
        }

        /// <summary>
        /// Dumps the parameters.
        /// </summary>
        /// <param name="methDef">The meth def.</param>
        /// <param name="sb">The sb.</param>
        /// <param name="metaReader">The meta reader.</param>
        /// <exception cref="System.InvalidOperationException">Unhandled type code: {param.TypeCode}</exception>
        public static void DumpParameters(MethodDefinition methDef, StringBuilder sb, MetadataReader metaReader)
        {
            DumpParameters(
                methDef.GetParameters().Select(p => metaReader.GetParameter(p)),
                sb,
                p => metaReader.GetString(p.Name),
                p => p.Attributes.HasFlag(ParameterAttributes.Optional),
                p => (p.Attributes.HasFlag(ParameterAttributes.HasDefault), GetDefaultValue(p, metaReader))
            );
        }

        /// <summary>
        /// Dumps the parameters.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <param name="sb">The sb.</param>
        /// <param name="getParameterNameFunc">The get parameter name function.</param>
        /// <param name="isOptionalFunc">The is optional function.</param>
        /// <param name="hasDefaultFunc">The has default function.</param>
        private static void DumpParameters<TParameter>(
                IEnumerable<TParameter> parameters,
                StringBuilder sb,
                Func<TParameter, string> getParameterNameFunc,
                Func<TParameter, bool> isOptionalFunc,
                Func<TParameter, (bool isDefaultValue, string defaultValue)> hasDefaultFunc)
        {
            // A null parameter list writes nothing; an empty one likewise adds no text.
            if (parameters is null)
            {
                return;
            }
            foreach (var param in parameters)
            {
                var paramName = getParameterNameFunc(param);
                sb.Append($", {paramName}");
                if (isOptionalFunc(param))
                {
                    sb.Append($" [Optional]");
                }
                var (hasDefault, defValue) = hasDefaultFunc(param);
                if (hasDefault)
                {
                    sb.Append($" [DefaultParameterValue={defValue}]");
                }
            }
        }

        /// <summary>
        /// Gets the default value.
        /// </summary>
        /// <param name="param">The param.</param>
        /// <param name="metaReader">The meta reader.</param>
        /// <returns></returns>
        private static string GetDefaultValue(Parameter param, MetadataReader metaReader)
        {
            var defaulValueHandle = param.GetDefaultValue();
            // A nil handle means no Constant row, so null is returned even when the HasDefault
            // flag is set.
            if (!defaulValueHandle.IsNil)
            {
                var defVal = metaReader.GetConstant(defaulValueHandle);
                var blobReader = metaReader.GetBlobReader(defVal.Value);

                switch (defVal.TypeCode)
                {
                    case ConstantTypeCode.Int32:
                        return blobReader.ReadInt32().ToString();
                    case ConstantTypeCode.Int64:
                        return blobReader.ReadInt64().ToString();
                    case ConstantTypeCode.Int16:
                        return blobReader.ReadInt16().ToString();
                    case ConstantTypeCode.UInt32:
                        return blobReader.ReadUInt32().ToString();
                    case ConstantTypeCode.UInt64:
                        return blobReader.ReadUInt64().ToString();
                    case ConstantTypeCode.UInt16:
                        return blobReader.ReadUInt16().ToString();
                    case ConstantTypeCode.SByte:
                        return blobReader.ReadSByte().ToString();
                    case ConstantTypeCode.Byte:
                        return blobReader.ReadByte().ToString();
                    case ConstantTypeCode.Boolean:
                        return blobReader.ReadBoolean().ToString();
                    case ConstantTypeCode.Single:
                        return blobReader.ReadSingle().ToString();
                    // The literal "null" is written for a null reference default.
                    case ConstantTypeCode.NullReference:
                        return "null";
                    case ConstantTypeCode.String:
                        // ReadConstant is used for strings because the blob length is the string
                        // length; a zero-length blob yields an empty string.
                        return blobReader.ReadConstant(defVal.TypeCode).ToString();
                    case ConstantTypeCode.Double:
                        // Floating-point and numeric values use the current culture's ToString
                        // formatting.
                        return blobReader.ReadDouble().ToString();
                    case ConstantTypeCode.Char:
                        return blobReader.ReadChar().ToString();
                    default:
                        throw new InvalidOperationException($"<Unhandled type code: {defVal.TypeCode}>");
                }
            }

            return null;
        }

        public static string GetAssemblyFrom(string fullName)
        {
            if (fullName?.StartsWith("[") == true)
            {
                var endBracketPos = fullName.IndexOf(']');
                if (endBracketPos > 0)
                {
                    // Offset 11 is the length of "[.assembly ", so "[.assembly mscorlib] X" gives
                    // "mscorlib"; a ".module" prefix would be sliced at the same offset.
                    return fullName.Substring(11, endBracketPos - 11); // [.assembly mscorlib] only
                }
                throw new InvalidOperationException("No end bracket for assembly or module found.");
            }
            // Unscoped or null names give an empty string, not null.
            return string.Empty;
        }

        #endregion
    }
}
