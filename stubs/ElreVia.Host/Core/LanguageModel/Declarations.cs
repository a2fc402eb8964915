// Stand-in for the IDE host framework: global variable lists as the language model reads them. A plain
// reader of "VAR_GLOBAL ... END_VAR" text gives the list's signature: its attributes, its variables (name,
// address, type, initial value, comment, attributes, retain flag, source position) with the types' sizes,
// and checksums over the declarations; the pre-compile context of an application computes variable sizes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PELTELOR.ElreVia.Core.Messages;

namespace PELTELOR.ElreVia.Core.LanguageModel
{
    public enum VarFlag { Retain, Persistent, Constant }
    public enum SignatureFlag { StandardProbe, INTERFACE, LIBRARY_FUNCTION, FUNCTION_BLOCK, EXTENDS, COMPILER_INTERFACE, NOT_USED }

    public interface ISourcePosition { long Position { get; } short PositionOffset { get; } short Length { get; } }
    public interface IDataLocation { int Offset { get; } }

    public interface IType
    {
        TypeClass Class { get; }
        /// <summary>The size in bytes; 0 for a type this language model does not know.</summary>
        int Size(IScope scope);
    }

    public interface IArrayType : ICompiledType { string[] Dimensions { get; } IType Base { get; } }
    public interface IPointerType : ICompiledType { IType Base { get; } }
    public interface IUserdefType : ICompiledType { int SignatureId { get; } }
    public interface IEnumType2 : ICompiledType { int SignatureId { get; } }

    public interface IVariable
    {
        string Name { get; }
        string OrgName { get; }
        IType Type { get; }
        IType OriginalType { get; }
        ICompiledType CompiledType { get; }
        IExpression Initial { get; }
        IExpression Address { get; }
        string Comment { get; }
        string[] Attributes { get; }
        string GetAttributeValue(string stAttribute);
        bool HasAttribute(string stAttribute);
        bool GetFlag(VarFlag flag);
        ISourcePosition SourcePosition { get; }
        IDataLocation DataLocation { get; }
    }
    public interface IVariable2 : IVariable { void AddAttribute(string stAttribute, string stValue); }
    public interface IVariable3 : IVariable2 { }

    public interface ISignature4 : ISignature2 { uint Checksum { get; } uint ChecksumNoInit { get; } }

    public interface IScanner3 : IScanner { bool AllowMultipleUnderlines { get; set; } }
    public interface IParser3 : IParser { ISignature ParseGlobalVarlist(string stName); }

    public interface ICompileContext
    {
        ISignature GetSignature(Guid objectGuid);
        IScope CreateGlobalIScope();
        ISignature[] AllSignatures { get; }
        /// <summary>The scope seen from inside that signature (an IScope2).</summary>
        IScope CreateIScope(int nSignatureId);
    }
    public interface IPreCompileContext4 : IPreCompileContext { void CalculateVariableSizes(List<ISignature> signatures, List<IVariable> variables, ref List<int> sizes); }

    public class CompileEventArgs : EventArgs
    {
        public CompileEventArgs(Guid applicationGuid) { ApplicationGuid = applicationGuid; }
        public Guid ApplicationGuid { get; }
    }

    public class BeforeCompileEventArgs : CompileEventArgs
    {
        public BeforeCompileEventArgs(Guid applicationGuid) : base(applicationGuid) { }
        public List<IMessage> Messages { get; } = new List<IMessage>();
        public void AddMessage(IMessage message) => Messages.Add(message);
    }

    public interface ILanguageModelSnippetProvider { string GetDeclarationSnippet(); string GetImplementationSnippet(); }
    public interface IImplicitDeclarationSnippetProvider { string GetImplicitDeclarationSnippet(); }

    class SourcePosition : ISourcePosition
    {
        public SourcePosition(long nLine, int nColumn, int nLength) { Position = nLine; PositionOffset = (short)nColumn; Length = (short)nLength; }
        public long Position { get; }
        public short PositionOffset { get; }
        public short Length { get; }
        public override string ToString() => Position.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>An expression as its text; archived and duplicated as that text (e.g. a library parameter value in its manager).</summary>
    [Components.TypeGuid("{37D4AE56-1FC6-467B-A20A-F592DF824630}")]
    class Expression : Objects.GenericObject2, IExpression
    {
        [Objects.DefaultSerialization("Text")] [Objects.DefaultDuplication(Objects.DuplicationMethod.Copy)] string _stText;
        protected Expression() { }
        public Expression(string stText) { _stText = stText; }
        public override string ToString() => _stText;
    }

    class DeclaredType : IArrayType, IPointerType, IUserdefType, IEnumType2
    {
        static readonly Dictionary<string, int> s_sizes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "BOOL", 1 }, { "BYTE", 1 }, { "SINT", 1 }, { "USINT", 1 }, { "WORD", 2 }, { "INT", 2 }, { "UINT", 2 }, { "DWORD", 4 }, { "DINT", 4 }, { "UDINT", 4 },
            { "REAL", 4 }, { "TIME", 4 }, { "DATE", 4 }, { "DT", 4 }, { "DATE_AND_TIME", 4 }, { "TOD", 4 }, { "TIME_OF_DAY", 4 }, { "LWORD", 8 }, { "LINT", 8 }, { "ULINT", 8 }, { "LREAL", 8 },
        };
        readonly string _stText;
        readonly Func<string, int> _signatureIdOf;

        /// <summary>signatureIdOf gives the id of the signature that declares a user type (-1 if none).</summary>
        internal DeclaredType(string stText, Func<string, int> signatureIdOf = null)
        {
            _signatureIdOf = signatureIdOf;
            _stText = Regex.Replace(stText.Trim(), @"\s+", " ");
            var p = Regex.Match(_stText, @"^(POINTER|REFERENCE)\s+TO\s+(.+)$", RegexOptions.IgnoreCase);
            if (p.Success) Base = new DeclaredType(p.Groups[2].Value, signatureIdOf);
            var m = Regex.Match(_stText, @"^ARRAY\s*\[(.*?)\]\s*OF\s+(.+)$", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                Class = TypeClass.Array;
                Dimensions = m.Groups[1].Value.Split(',').Select(d => d.Trim()).ToArray();
                Base = new DeclaredType(m.Groups[2].Value, signatureIdOf);
                return;
            }
            var stName = Regex.Replace(_stText, @"\(.*$|\[.*$", "").Trim().ToUpperInvariant();
            Class = stName.StartsWith("POINTER") ? TypeClass.Pointer : stName.StartsWith("REFERENCE") ? TypeClass.Reference
                : Enum.GetValues(typeof(TypeClass)).Cast<TypeClass>().Where(c => c != TypeClass.Array && c != TypeClass.Userdef && c.ToString().ToUpperInvariant() == stName.Replace("_", "")).DefaultIfEmpty(TypeClass.Userdef).First();
        }

        public TypeClass Class { get; }
        public string[] Dimensions { get; }
        public IType Base { get; }
        public ICompiledType BaseType => Base as ICompiledType;
        public int SignatureId => _signatureIdOf?.Invoke(_stText) ?? -1;

        public int Size(IScope scope)
        {
            if (Class == TypeClass.Array)
            {
                long nCount = 1;
                foreach (var d in Dimensions)
                {
                    var bounds = d.Split(new[] { ".." }, StringSplitOptions.None);
                    if (bounds.Length != 2 || !int.TryParse(bounds[0], out var nLow) || !int.TryParse(bounds[1], out var nHigh)) return 0;
                    nCount *= nHigh - nLow + 1;
                }
                return (int)(nCount * Base.Size(scope));
            }
            if (Class == TypeClass.Pointer || Class == TypeClass.Reference) return IntPtr.Size;
            if (Class == TypeClass.String || Class == TypeClass.WString)
            {
                var m = Regex.Match(_stText, @"[\(\[]\s*(\d+)\s*[\)\]]");
                int nChars = (m.Success ? int.Parse(m.Groups[1].Value) : 80) + 1;
                return Class == TypeClass.WString ? 2 * nChars : nChars;
            }
            return s_sizes.TryGetValue(Regex.Replace(_stText, @"\s", ""), out var n) ? n : 0;
        }

        public override string ToString() => _stText;
    }

    /// <summary>A variable known only by name (the pre-compile of POUs keeps names only).</summary>
    class DeclaredVariable : IVariable3
    {
        readonly List<KeyValuePair<string, string>> _attributes = new List<KeyValuePair<string, string>>();
        internal DeclaredVariable(string stName) { OrgName = stName; }
        public string Name => OrgName.ToUpperInvariant();
        public string OrgName { get; internal set; }
        public IType Type { get; internal set; }
        public IType OriginalType => Type;
        public ICompiledType CompiledType => Type as ICompiledType;
        public IExpression Initial { get; internal set; }
        public IExpression Address { get; internal set; }
        public string Comment { get; internal set; }
        internal bool Retain { get; set; }
        internal bool Constant { get; set; }
        public string[] Attributes => _attributes.Select(a => a.Key).ToArray();
        public string GetAttributeValue(string stAttribute) => _attributes.Where(a => string.Equals(a.Key, stAttribute, StringComparison.OrdinalIgnoreCase)).Select(a => a.Value).FirstOrDefault();
        public bool HasAttribute(string stAttribute) => _attributes.Any(a => string.Equals(a.Key, stAttribute, StringComparison.OrdinalIgnoreCase));
        public void AddAttribute(string stAttribute, string stValue) => _attributes.Add(new KeyValuePair<string, string>(stAttribute, stValue ?? string.Empty));
        public bool GetFlag(VarFlag flag) => flag == VarFlag.Retain ? Retain : flag == VarFlag.Persistent ? Retain : Constant;
        public ISourcePosition SourcePosition { get; internal set; }
        public IDataLocation DataLocation => null;
    }

    /// <summary>A signature read from declaration text (a global variable list or a data type): its name, variables and attributes.</summary>
    abstract class DeclaredSignature : ISignature2
    {
        readonly List<KeyValuePair<string, string>> _attributes = new List<KeyValuePair<string, string>>();
        internal readonly List<DeclaredVariable> Variables = new List<DeclaredVariable>();
        internal readonly List<IMessage> MessageList = new List<IMessage>();
        protected DeclaredSignature(string stName) { OrgName = stName; }
        public string Name => OrgName;
        public string OrgName { get; }
        public Guid ObjectGuid => Guid.Empty;
        public string LibraryPath => null;
        public Operator POUType => Operator.Program;
        public IVariable[] All => Variables.ToArray<IVariable>();
        public int Id => -1;
        public int BaseSignatureId => -1;
        public int[] InterfaceIds => new int[0];
        public string[] Attributes => _attributes.Select(a => a.Key).ToArray();
        internal void AddAttribute(string stName, string stValue) => _attributes.Add(new KeyValuePair<string, string>(stName, stValue));
        public bool HasAttribute(string stAttribute) => _attributes.Any(a => string.Equals(a.Key, stAttribute, StringComparison.OrdinalIgnoreCase));
        public string GetAttributeValue(string stAttribute) => _attributes.Where(a => string.Equals(a.Key, stAttribute, StringComparison.OrdinalIgnoreCase)).Select(a => a.Value).FirstOrDefault();
        public IMessage[] Messages => MessageList.ToArray();
        public IExpression BaseExpression { get; internal set; }
        public virtual bool GetFlag(SignatureFlag flag) => false;
    }

    /// <summary>The signature of one global variable list as read from its declaration text.</summary>
    class GlobalVarListSignature : DeclaredSignature, ISignature4
    {
        internal GlobalVarListSignature(string stName) : base(stName) { }
        public uint Checksum => Crc32(string.Join(";", Variables.Select(v => $"{v.Name}:{v.Type}:{v.Initial}")));
        public uint ChecksumNoInit => Crc32(string.Join(";", Variables.Select(v => $"{v.Name}:{v.Type}")));

        internal static uint Crc32(string stText)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in Encoding.UTF8.GetBytes(stText.ToUpperInvariant()))
            {
                crc ^= b;
                for (int i = 0; i < 8; i++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
            }
            return ~crc;
        }
    }

    /// <summary>Reads global variable lists; other statements are read by the host's plain parser.</summary>
    partial class GlobalVarListParser : IParser3, IScanner3
    {
        static readonly Regex s_pragma = new Regex(@"^\{attribute\s+'([^']*)'(?:\s*:=\s*'([^']*)')?\s*\}$", RegexOptions.IgnoreCase);
        static readonly Regex s_var = new Regex(@"^(\w+)\s*(?:AT\s+(%\S+)\s*)?:\s*(.+?)\s*(?::=\s*(.+?))?\s*;\s*(?://(.*)|\(\*(.*)\*\))?\s*$", RegexOptions.IgnoreCase);
        readonly ILMCreatorService _creator;

        internal GlobalVarListParser(string stText, ILMCreatorService creator) { Text = stText ?? string.Empty; _creator = creator; }
        public string Text { get; }
        public bool AllowMultipleUnderlines { get; set; }
        public ISequenceStatement ParseStatement() => _creator.CreateParser(Text).ParseStatement();
        public ICompiledType ParseType() => _creator.CreateParser(Text).ParseType();

        public ISignature ParseGlobalVarlist(string stName)
        {
            var sign = new GlobalVarListSignature(stName);
            var pending = new List<KeyValuePair<string, string>>();
            bool bInList = false, bRetain = false, bConstant = false;
            var lines = Text.Replace("\r\n", "\n").Split('\n');
            for (int nLine = 0; nLine < lines.Length; nLine++)
            {
                // Pragmas other than attributes in front of a declaration ({messageguid ...}, {p 3}, {allowpaths}, ...) are skipped.
                var stLine = Regex.Replace(lines[nLine].Trim(), @"^(\{(?!attribute\b)[^}]*\}\s*)+", "");
                if (stLine.Length == 0 || stLine.StartsWith("//") || (stLine.StartsWith("(*") && stLine.EndsWith("*)"))) continue;
                var p = s_pragma.Match(stLine);
                if (p.Success) { pending.Add(new KeyValuePair<string, string>(p.Groups[1].Value, p.Groups[2].Success ? p.Groups[2].Value : string.Empty)); continue; }
                if (stLine.StartsWith("{")) continue;
                if (Regex.IsMatch(stLine, @"^VAR_GLOBAL\b", RegexOptions.IgnoreCase))
                {
                    bInList = true;
                    bRetain = Regex.IsMatch(stLine, @"\b(RETAIN|PERSISTENT)\b", RegexOptions.IgnoreCase);
                    bConstant = Regex.IsMatch(stLine, @"\bCONSTANT\b", RegexOptions.IgnoreCase);
                    foreach (var a in pending) sign.AddAttribute(a.Key, a.Value);
                    pending.Clear();
                    continue;
                }
                if (Regex.IsMatch(stLine, @"^END_VAR\b", RegexOptions.IgnoreCase)) { bInList = false; continue; }
                var m = s_var.Match(stLine);
                if (!bInList || !m.Success)
                {
                    sign.MessageList.Add(new ParseMessage($"Unexpected text '{stLine}'", nLine));
                    continue;
                }
                var v = new DeclaredVariable(m.Groups[1].Value)
                {
                    Address = m.Groups[2].Success ? new Expression(m.Groups[2].Value) : null,
                    Type = new DeclaredType(m.Groups[3].Value),
                    Initial = m.Groups[4].Success ? new Expression(m.Groups[4].Value) : null,
                    Comment = m.Groups[5].Success ? m.Groups[5].Value.Trim() : m.Groups[6].Success ? m.Groups[6].Value.Trim() : null,
                    Retain = bRetain,
                    Constant = bConstant,
                    SourcePosition = new SourcePosition(nLine, lines[nLine].IndexOf(m.Groups[1].Value, StringComparison.Ordinal), stLine.Length),
                };
                foreach (var a in pending) v.AddAttribute(a.Key, a.Value);
                pending.Clear();
                sign.Variables.Add(v);
            }
            return sign;
        }
    }

    /// <summary>An error found while reading declaration or statement text, at that line (or position).</summary>
    class ParseMessage : IMessage
    {
        public ParseMessage(string stText, long nLine) { Text = stText; Position = nLine; }
        public string Text { get; }
        public Severity Severity => Severity.Error;
        public int ProjectHandle => -1;
        public Guid ObjectGuid => Guid.Empty;
        public long Position { get; }
    }

    /// <summary>The pre-compile context of an application: sizes of the variables as their types give them.</summary>
    class PreCompileContext : IPreCompileContext4, ICompileContext, IScope2
    {
        ISignature[] _signatures;
        /// <summary>The pre-compiled signatures of the primary project's POUs, taken once per context so that their ids stay valid.</summary>
        public ISignature[] AllSignatures => _signatures ?? (_signatures = ((ILMServiceProvider)SystemInstances.Get(typeof(ILMServiceProvider).FullName)).PreCompileService.AllPrecompiledSignatures(false, false));
        public IScope CreateIScope(int nSignatureId) => this;
        public ISignature this[int nSignatureId] => AllSignatures.FirstOrDefault(s => s.Id == nSignatureId);
        public int ProjectHandle => SystemInstances.Engine?.Projects.PrimaryProject?.Handle ?? -1;
        public string LibraryPath => null;
        public void CalculateVariableSizes(List<ISignature> signatures, List<IVariable> variables, ref List<int> sizes) =>
            sizes = variables.Select(v => v.CompiledType?.Size(null) ?? 0).ToList();
        public ISignature GetSignature(Guid objectGuid) => null;
        public IScope CreateGlobalIScope() => null;
    }
}
