// Stand-in for the IDE host framework: the pre-compile of a project's POUs. Each object that hands over its
// declaration and implementation text gets a signature (POU kind, name, attributes, declared variables);
// identifiers the implementation uses but nobody declares are reported as C0046 in the "Precompile"
// message category (position: line index, offset: column).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PELTELOR.ElreVia.Core.Messages;

namespace PELTELOR.ElreVia.Core.LanguageModel
{
    /// <summary>An object whose language model is plain structured text.</summary>
    public interface ILanguageModelTextProvider
    {
        string DeclarationText { get; }
        string ImplementationText { get; }
    }

    public interface ISignature2 : ISignature
    {
        string[] Attributes { get; }
        string GetAttributeValue(string stAttribute);
        IMessage[] Messages { get; }
        /// <summary>The base type or POU named after EXTENDS; null without one.</summary>
        IExpression BaseExpression { get; }
    }

    public interface ISignature6 : ISignature2
    {
        int PrecompileParentId { get; }
        int PrecompileBaseSignatureId { get; }
        int[] PrecompileInterfaceSignatureIds { get; }
    }

    public interface IScope
    {
        int ProjectHandle { get; }
    }

    /// <summary>A scope of a compile context: its signatures by id (null for an unknown id).</summary>
    public interface IScope2 : IScope
    {
        ISignature this[int nSignatureId] { get; }
    }

    public static class CompileAttributes
    {
        public const string ATTRIBUTE_TRANSITION = "transition";
        public const string ATTRIBUTE_PROPERTY = "property";
        public const string ATTRIBUTE_QUALIFIED_ACCESS_ONLY = "qualified_only";
        public const string ATTRIBUTE_COMMENT = "comment";
        public const string ATTRIBUTE_DOCUCOMMENT = "docu";
        public const string ATTRIBUTE_HIDE = "hide";
        public const string ATTRIBUTE_POU_FLAG = "pou_flag";
    }

    public interface ILMPreCompileSet
    {
        ISignature[] AllSignatures { get; }
        ISignature GetSignature(Guid objectGuid);
        /// <summary>The POU's implementation text as compiled; null for an object without one.</summary>
        object GetCompiledPOU(Guid objectGuid);
    }

    partial class HostLMServiceProvider
    {
        static readonly Dictionary<int, Signature> s_byId = new Dictionary<int, Signature>();
        static int s_nLastId;
        static readonly Regex s_comments = new Regex(@"\(\*.*?\*\)|//[^\n]*|'[^']*'", RegexOptions.Singleline);
        static readonly Regex s_header = new Regex(@"^\s*(PROGRAM|FUNCTION_BLOCK|FUNCTION|METHOD|PROPERTY|ACTION|TRANSITION|INTERFACE)\b(\s+(PUBLIC|PRIVATE|PROTECTED|INTERNAL|ABSTRACT|FINAL))*\s+(\w+)(\s+EXTENDS\s+(\w+))?(\s+IMPLEMENTS\s+(\w+(\s*,\s*\w+)*))?(\s*:\s*(\w+))?", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        static readonly HashSet<string> s_keywords = new HashSet<string>(("IF THEN ELSE ELSIF END_IF CASE OF END_CASE FOR TO BY DO END_FOR WHILE END_WHILE REPEAT UNTIL END_REPEAT " +
            "RETURN EXIT CONTINUE JMP AND AND_THEN OR OR_ELSE XOR NOT MOD TRUE FALSE THIS SUPER REF ADR SIZEOF").Split(' ')
            .Concat(Enum.GetNames(typeof(TypeClass))), StringComparer.OrdinalIgnoreCase);

        static readonly IMessageCategory s_precompileCategory = new Category();

        public ILMPreCompileSet GetPreCompileSet(Guid applicationGuid)
        {
            var om = SystemInstances.ObjectManager;
            var project = SystemInstances.Engine?.Projects.Projects.FirstOrDefault(p => om.ExistsObject(p.Handle, applicationGuid));
            return project == null ? null : new PreCompileSet(project.Handle);
        }

        public ISignature2 GetSignatureForPrecompileID(int nPrecompileId) { lock (s_byId) return s_byId.TryGetValue(nPrecompileId, out var s) ? s : null; }

        public IEnumerable<ISignature2> GetAllInterfaces(ISignature2 signature) => Enumerable.Empty<ISignature2>();

        public IEnumerable<ISignature2> GetAllMethods(ISignature2 signature) => (signature as Signature)?.Methods ?? Enumerable.Empty<ISignature2>();

        public ISignature2 GetBaseSignature(ISignature2 signature) => (signature as Signature)?.Base;

        class Category : IMessageCategory { public string Text => "Precompile"; }

        class Signature : ISignature6
        {
            public string Name => OrgName;
            public string OrgName { get; set; }
            public Guid ObjectGuid { get; set; }
            public string LibraryPath => string.Empty;
            public Operator POUType { get; set; }
            public int ProjectHandle { get; set; }
            public int PrecompileId { get; set; }
            public int PrecompileParentId { get; set; }
            public string BaseName { get; set; }
            public string[] InterfaceNames { get; set; } = new string[0];
            public int[] InterfaceIds { get; set; } = new int[0];
            public int Id => PrecompileId;
            public int BaseSignatureId => Base?.PrecompileId ?? -1;
            public int PrecompileBaseSignatureId => BaseSignatureId;
            public int[] PrecompileInterfaceSignatureIds => InterfaceIds;
            public bool Library { get; set; }
            /// <summary>The declared type text of each variable (and of a function's result).</summary>
            public Dictionary<string, string> Types { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            internal Func<string, int> SignatureIdOf { get; set; }
            public HashSet<string> Attributes { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> Variables { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public string Implementation { get; set; }
            public List<ISignature2> Methods { get; } = new List<ISignature2>();
            public Signature Base { get; set; }
            public bool HasAttribute(string stAttribute) => Attributes.Contains(stAttribute);
            public IVariable[] All => Variables.Where(Types.ContainsKey).Select(v => (IVariable)new DeclaredVariable(v) { Type = new DeclaredType(Types[v], SignatureIdOf) }).ToArray();
            string[] ISignature2.Attributes => Attributes.ToArray();
            public string GetAttributeValue(string stAttribute) => Attributes.Contains(stAttribute) ? string.Empty : null;
            public IMessage[] Messages => new IMessage[0];
            public IExpression BaseExpression => BaseName == null ? null : new Expression(BaseName);
            public bool GetFlag(SignatureFlag flag) =>
                flag == SignatureFlag.INTERFACE ? POUType == Operator.Interface : flag == SignatureFlag.FUNCTION_BLOCK ? POUType == Operator.FunctionBlock
                : flag == SignatureFlag.EXTENDS ? BaseName != null : flag == SignatureFlag.LIBRARY_FUNCTION && Library && (POUType == Operator.Function || POUType == Operator.Method);
            public override string ToString() => OrgName;
        }

        class PreCompileMessage : IMessage4
        {
            public string Text { get; set; }
            public Severity Severity => Severity.Error;
            public int ProjectHandle { get; set; }
            public Guid ObjectGuid { get; set; }
            public long Position { get; set; }
            public string Prefix => "C";
            public int? Number => 46;
            public int PositionOffset { get; set; }
        }

        class PreCompileSet : ILMPreCompileSet
        {
            readonly Dictionary<Guid, Signature> _signatures = new Dictionary<Guid, Signature>();

            internal PreCompileSet(int nProjectHandle)
            {
                var om = SystemInstances.ObjectManager;
                // A new pre-compile of the project replaces the signatures of the last one.
                lock (s_byId)
                    foreach (var old in s_byId.Values.Where(s => s.ProjectHandle == nProjectHandle).ToList()) s_byId.Remove(old.PrecompileId);
                foreach (var guid in om.GetAllObjects(nProjectHandle))
                {
                    if (!(om.GetObjectToRead(nProjectHandle, guid).Object is ILanguageModelTextProvider provider)) continue;
                    var stub = om.GetMetaObjectStub(nProjectHandle, guid);
                    var stDecl = s_comments.Replace(provider.DeclarationText ?? string.Empty, " ");
                    var header = s_header.Match(stDecl);
                    var sign = new Signature
                    {
                        ProjectHandle = nProjectHandle,
                        ObjectGuid = guid,
                        OrgName = header.Success ? header.Groups[4].Value : stub.Name,
                        POUType = header.Success ? (Operator)Enum.Parse(typeof(Operator), header.Groups[1].Value.Replace("_", ""), true) : Operator.Action,
                        BaseName = header.Groups[6].Success ? header.Groups[6].Value : null,
                        InterfaceNames = header.Groups[8].Success ? header.Groups[8].Value.Split(',').Select(n => n.Trim()).ToArray() : new string[0],
                        Library = SystemInstances.Engine?.Projects.GetProjectByHandle(nProjectHandle)?.Library ?? false,
                        Implementation = provider.ImplementationText ?? string.Empty,
                    };
                    foreach (Match m in Regex.Matches(provider.DeclarationText ?? string.Empty, @"\{attribute\s+'([^']+)'", RegexOptions.IgnoreCase)) sign.Attributes.Add(m.Groups[1].Value);
                    if (sign.POUType == Operator.Property) sign.Attributes.Add(CompileAttributes.ATTRIBUTE_PROPERTY);
                    if (sign.POUType == Operator.Transition) sign.Attributes.Add(CompileAttributes.ATTRIBUTE_TRANSITION);
                    foreach (Match block in Regex.Matches(stDecl, @"\bVAR\w*\b(.*?)\bEND_VAR\b", RegexOptions.Singleline | RegexOptions.IgnoreCase))
                        foreach (Match v in Regex.Matches(block.Groups[1].Value, @"([\w\s,]+?)\s*(AT\s+%\S+\s*)?:(?!=)"))
                            foreach (var stVar in v.Groups[1].Value.Split(',')) sign.Variables.Add(stVar.Trim());
                    foreach (Match block in Regex.Matches(stDecl, @"\bVAR\w*\b(.*?)\bEND_VAR\b", RegexOptions.Singleline | RegexOptions.IgnoreCase))
                        foreach (Match v in Regex.Matches(block.Groups[1].Value, @"([\w\s,]+?)\s*(?:AT\s+%\S+\s*)?:(?!=)\s*([^;]+?)\s*(?::=[^;]*)?;"))
                            foreach (var stVar in v.Groups[1].Value.Split(',')) sign.Types[stVar.Trim()] = v.Groups[2].Value;
                    if (header.Groups[11].Success) sign.Types[sign.OrgName] = header.Groups[11].Value;
                    if (sign.POUType == Operator.FunctionBlock || sign.POUType == Operator.Function || sign.POUType == Operator.Method) sign.Variables.Add(sign.OrgName);
                    lock (s_byId) { sign.PrecompileId = ++s_nLastId; s_byId[sign.PrecompileId] = sign; }
                    _signatures[guid] = sign;
                }
                foreach (var sign in _signatures.Values)
                {
                    var parentGuid = om.GetMetaObjectStub(nProjectHandle, sign.ObjectGuid).ParentObjectGuid;
                    if (_signatures.TryGetValue(parentGuid, out var parent))
                    {
                        sign.PrecompileParentId = parent.PrecompileId;
                        if (sign.POUType == Operator.Method) parent.Methods.Add(sign);
                    }
                    sign.Base = _signatures.Values.FirstOrDefault(s => sign.BaseName != null && string.Equals(s.OrgName, sign.BaseName, StringComparison.OrdinalIgnoreCase));
                    sign.InterfaceIds = sign.InterfaceNames.Select(IdOf).Where(n => n >= 0).ToArray();
                    sign.SignatureIdOf = IdOf;
                }
                ReportUndeclaredIdentifiers(nProjectHandle);
            }

            public ISignature[] AllSignatures => _signatures.Values.ToArray<ISignature>();
            int IdOf(string stName) => _signatures.Values.Where(s => string.Equals(s.OrgName, stName, StringComparison.OrdinalIgnoreCase)).Select(s => s.PrecompileId).DefaultIfEmpty(-1).First();
            public ISignature GetSignature(Guid objectGuid) => _signatures.TryGetValue(objectGuid, out var s) ? s : null;
            public object GetCompiledPOU(Guid objectGuid) => _signatures.TryGetValue(objectGuid, out var s) ? s.Implementation : null;

            /// <summary>Known in a POU: its own variables, those of the POUs it is nested in and their bases, and every POU name.</summary>
            IEnumerable<string> Known(Signature sign)
            {
                for (var s = sign; s != null; s = _signatures.Values.FirstOrDefault(p => p.PrecompileId == s.PrecompileParentId))
                    for (var b = s; b != null; b = b.Base)
                        foreach (var v in b.Variables) yield return v;
                foreach (var s in _signatures.Values) yield return s.OrgName;
            }

            void ReportUndeclaredIdentifiers(int nProjectHandle)
            {
                var storage = SystemInstances.MessageStorage as IMessageStorage3;
                storage?.ClearMessages(s_precompileCategory);
                foreach (var sign in _signatures.Values)
                {
                    var known = new HashSet<string>(Known(sign), StringComparer.OrdinalIgnoreCase);
                    var lines = sign.Implementation.Replace("\r\n", "\n").Split('\n');
                    bool bInComment = false;
                    for (int nLine = 0; nLine < lines.Length; nLine++)
                    {
                        // Named call parameters ("(IN := x") are skipped. Comments are blanked in place so that the columns stay as written.
                        var stLine = new System.Text.StringBuilder(lines[nLine]);
                        for (int i = 0; i < stLine.Length; i++)
                        {
                            if (!bInComment && i + 1 < stLine.Length && stLine[i] == '(' && stLine[i + 1] == '*') bInComment = true;
                            else if (!bInComment && i + 1 < stLine.Length && stLine[i] == '/' && stLine[i + 1] == '/') { for (; i < stLine.Length; i++) stLine[i] = ' '; break; }
                            if (bInComment && i > 0 && stLine[i - 1] == '*' && stLine[i] == ')') { bInComment = false; stLine[i] = ' '; continue; }
                            if (bInComment) stLine[i] = ' ';
                        }
                        var stCode = Regex.Replace(stLine.ToString(), "'[^']*'", m => new string(' ', m.Length));
                        foreach (Match m in Regex.Matches(stCode, @"(?<![\w.#%])[A-Za-z_]\w*(?![\w#])(?!\s*\()(?!(?<=[(,]\s*\w+)\s*(:=|=>))"))
                        {
                            if (s_keywords.Contains(m.Value) || known.Contains(m.Value)) continue;
                            storage?.AddMessage(s_precompileCategory, new PreCompileMessage
                            {
                                Text = $"Identifier '{m.Value}' not defined",
                                ProjectHandle = nProjectHandle,
                                ObjectGuid = sign.ObjectGuid,
                                Position = nLine,
                                PositionOffset = m.Index,
                            });
                        }
                    }
                }
            }
        }
    }
}
