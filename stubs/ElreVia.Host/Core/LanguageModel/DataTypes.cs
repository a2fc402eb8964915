// Stand-in for the IDE host framework: data types (DUTs) in the language model. A plain reader of
// "TYPE Name [EXTENDS Base] : ... END_TYPE" text gives the type's signature: the members of a STRUCT or UNION,
// the values of an enumeration or the declaration of an alias, with attributes, comments and the "//" lines
// above TYPE as the type's comment. Literal operands (e.g. library parameter values) are read as literals.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.Core.LanguageModel
{
    public interface ISignature3 : ISignature2 { string Comment { get; } }
    public enum DataTypeKind { Alias, Struct, Union, Enum }
    public interface IDataTypeSignature : ISignature3 { DataTypeKind Kind { get; } }
    public interface ILiteralExpression : IExpression { }
    public interface IParser4 : IParser3 { ISignature ParseDataType(); }

    /// <summary>The build settings of an object (its properties dialog).</summary>
    public interface IBuildProperty : IObjectProperty
    {
        bool ExcludeFromBuild { get; set; }
        bool External { get; set; }
        bool EnableSystemCall { get; set; }
        bool LinkAlways { get; set; }
        string CompilerDefines { get; set; }
    }

    [TypeGuid("{5DEA5E4B-7E9C-4A28-9C9D-7A4C4E0B31E5}")]
    public class BuildProperty : GenericObject2, IBuildProperty
    {
        [DefaultSerialization("ExcludeFromBuild")] [DefaultDuplication(DuplicationMethod.Copy)] bool _bExcludeFromBuild;
        [DefaultSerialization("External")] [DefaultDuplication(DuplicationMethod.Copy)] bool _bExternal;
        [DefaultSerialization("EnableSystemCall")] [DefaultDuplication(DuplicationMethod.Copy)] bool _bEnableSystemCall;
        [DefaultSerialization("LinkAlways")] [DefaultDuplication(DuplicationMethod.Copy)] bool _bLinkAlways;
        [DefaultSerialization("CompilerDefines")] [DefaultDuplication(DuplicationMethod.Copy)] string _stCompilerDefines = string.Empty;
        public bool ExcludeFromBuild { get => _bExcludeFromBuild; set => _bExcludeFromBuild = value; }
        public bool External { get => _bExternal; set => _bExternal = value; }
        public bool EnableSystemCall { get => _bEnableSystemCall; set => _bEnableSystemCall = value; }
        public bool LinkAlways { get => _bLinkAlways; set => _bLinkAlways = value; }
        public string CompilerDefines { get => _stCompilerDefines; set => _stCompilerDefines = value ?? string.Empty; }
    }

    [TypeGuid("{C7C38CD2-6BA1-4337-A63F-C45AB0177AD4}")]
    class LiteralExpression : Expression, ILiteralExpression
    {
        static readonly Regex s_literal = new Regex(@"^(TRUE|FALSE|[+-]?\d[\d_]*(\.[\d_]+)?([eE][+-]?\d+)?|(2|8|16)#[0-9A-Fa-f_]+|'[^']*'|""[^""]*""|\w+#[^\s]+)$", RegexOptions.IgnoreCase);
        LiteralExpression() { }
        LiteralExpression(string stText) : base(stText) { }
        /// <summary>A literal for literal text, otherwise a plain expression.</summary>
        internal static IExpression Operand(string stText) => s_literal.IsMatch(stText.Trim()) ? new LiteralExpression(stText.Trim()) : new Expression(stText.Trim());
    }

    class DataTypeSignature : DeclaredSignature, IDataTypeSignature
    {
        internal DataTypeSignature(string stName) : base(stName) { }
        public DataTypeKind Kind { get; internal set; }
        public string Comment { get; internal set; }
        public override bool GetFlag(SignatureFlag flag) => flag == SignatureFlag.EXTENDS && BaseExpression != null;
        public override string ToString() => OrgName;
    }

    partial class GlobalVarListParser : IParser4
    {
        static readonly Regex s_type = new Regex(@"^\s*TYPE\s+(\w+)\s*(?:EXTENDS\s+([\w.]+)\s*)?:(.*?)\bEND_TYPE\b", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Multiline);

        public IExpression ParseOperand() => LiteralExpression.Operand(Text);

        /// <summary>The data type the text declares; null when it holds no TYPE ... END_TYPE.</summary>
        public ISignature ParseDataType()
        {
            var t = s_type.Match(Text);
            if (!t.Success) return null;
            var sign = new DataTypeSignature(t.Groups[1].Value) { BaseExpression = t.Groups[2].Success ? new Expression(t.Groups[2].Value) : null };
            var stBefore = Text.Substring(0, t.Index).Replace("\r\n", "\n").Split('\n').Select(l => l.Trim());
            var comment = stBefore.Where(l => l.StartsWith("//")).Select(l => l.Substring(2).Trim()).ToList();
            sign.Comment = comment.Count > 0 ? string.Join(Environment.NewLine, comment) : null;
            foreach (var p in stBefore.Select(l => s_pragma.Match(l)).Where(p => p.Success)) sign.AddAttribute(p.Groups[1].Value, p.Groups[2].Success ? p.Groups[2].Value : string.Empty);
            var stBody = t.Groups[3].Value.Trim();
            var block = Regex.Match(stBody, @"^(STRUCT|UNION)\b(.*)\bEND_\1\b", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var e = Regex.Match(stBody, @"^\((.*)\)\s*(\w*)\s*(?::=\s*(\w+)\s*)?;?$", RegexOptions.Singleline);
            if (block.Success)
            {
                sign.Kind = block.Groups[1].Value.ToUpperInvariant() == "UNION" ? DataTypeKind.Union : DataTypeKind.Struct;
                var pending = new List<KeyValuePair<string, string>>();
                foreach (var stLine in block.Groups[2].Value.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()))
                {
                    var p = s_pragma.Match(stLine);
                    if (p.Success) { pending.Add(new KeyValuePair<string, string>(p.Groups[1].Value, p.Groups[2].Success ? p.Groups[2].Value : string.Empty)); continue; }
                    var m = s_var.Match(stLine);
                    if (!m.Success) continue;
                    var v = Variable(m.Groups[1].Value, m.Groups[3].Value, m.Groups[4].Success ? m.Groups[4].Value : null);
                    v.Address = m.Groups[2].Success ? new Expression(m.Groups[2].Value) : null;
                    v.Comment = m.Groups[5].Success ? m.Groups[5].Value.Trim() : m.Groups[6].Success ? m.Groups[6].Value.Trim() : null;
                    foreach (var a in pending) v.AddAttribute(a.Key, a.Value);
                    pending.Clear();
                    sign.Variables.Add(v);
                }
            }
            else if (e.Success)
            {
                sign.Kind = DataTypeKind.Enum;
                var stBase = e.Groups[2].Value.Length > 0 ? e.Groups[2].Value : "INT";
                foreach (var stValue in Regex.Replace(e.Groups[1].Value, @"\(\*.*?\*\)|//[^\n]*", string.Empty, RegexOptions.Singleline).Split(',').Select(s => s.Trim()).Where(s => s.Length > 0))
                {
                    var parts = stValue.Split(new[] { ":=" }, StringSplitOptions.None);
                    sign.Variables.Add(Variable(parts[0].Trim(), stBase, parts.Length > 1 ? parts[1] : null));
                }
            }
            else
            {
                sign.Kind = DataTypeKind.Alias;
                var a = Regex.Match(stBody, @"^(.+?)\s*(?::=\s*(.+?))?\s*;?$", RegexOptions.Singleline);
                sign.Variables.Add(Variable(sign.OrgName, a.Groups[1].Value, a.Groups[2].Success ? a.Groups[2].Value : null));
            }
            return sign;
        }

        static DeclaredVariable Variable(string stName, string stType, string stInitial) =>
            new DeclaredVariable(stName) { Type = new DeclaredType(stType), Initial = stInitial == null ? null : LiteralExpression.Operand(stInitial) };
    }
}
