// Stand-in for the IDE host framework: the language model manager's scanner (the tokens of a declaration:
// POU keywords as operators, identifiers and the rest; comments, pragmas and strings skipped) and its
// pre-compile scopes over the primary project's pre-compiled signatures.
using System;
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.Core.LanguageModel
{
    public enum TokenType { EOF, Operator, Identifier, Other }

    public interface IToken
    {
        TokenType Type { get; }
    }

    public class Token : IToken
    {
        public TokenType Type { get; internal set; } = TokenType.Other;
        internal int Offset { get; set; }
        internal int End { get; set; }
        internal string Text { get; set; } = string.Empty;
    }

    public interface IPrecompileScope
    {
        ISignature FindSignatureGlobal(string stName);
    }

    public static class ScannerExtensions
    {
        static readonly Dictionary<string, Operator> s_operators = new Dictionary<string, Operator>(StringComparer.OrdinalIgnoreCase)
        {
            { "PROGRAM", Operator.Program }, { "FUNCTION_BLOCK", Operator.FunctionBlock }, { "FUNCTION", Operator.Function }, { "METHOD", Operator.Method },
            { "PROPERTY", Operator.Property }, { "ACTION", Operator.Action }, { "TRANSITION", Operator.Transition }, { "INTERFACE", Operator.Interface },
        };

        /// <summary>Reads the token after the given one (the first one for a fresh token) into token.</summary>
        public static TokenType GetNext(this IScanner scanner, ref IToken token)
        {
            var t = token as Token ?? new Token();
            token = t;
            string st = scanner.Text ?? string.Empty;
            int i = t.End;
            while (i < st.Length)
            {
                if (char.IsWhiteSpace(st[i])) i++;
                else if (string.CompareOrdinal(st, i, "(*", 0, 2) == 0) i = Skip(st, i + 2, "*)");
                else if (string.CompareOrdinal(st, i, "//", 0, 2) == 0) i = Skip(st, i + 2, "\n");
                else if (st[i] == '{') i = Skip(st, i + 1, "}");
                else break;
            }
            int nStart = i;
            if (i >= st.Length) t.Type = TokenType.EOF;
            else if (char.IsLetter(st[i]) || st[i] == '_')
            {
                while (i < st.Length && (char.IsLetterOrDigit(st[i]) || st[i] == '_')) i++;
                t.Type = s_operators.ContainsKey(st.Substring(nStart, i - nStart)) ? TokenType.Operator : TokenType.Identifier;
            }
            else if (st[i] == '\'' || st[i] == '"') { i = Skip(st, i + 1, st[i].ToString()); t.Type = TokenType.Other; }
            else { i++; t.Type = TokenType.Other; }
            t.Offset = nStart;
            t.End = i;
            t.Text = st.Substring(nStart, i - nStart);
            return t.Type;
        }

        static int Skip(string st, int i, string stEnd)
        {
            int n = st.IndexOf(stEnd, i, StringComparison.Ordinal);
            return n < 0 ? st.Length : n + stEnd.Length;
        }

        public static Operator GetOperator(this IScanner scanner, IToken token)
        {
            if (token is Token t && t.Type == TokenType.Operator && s_operators.TryGetValue(t.Text, out var op))
                return op;
            throw new ArgumentException("The token is no operator.", nameof(token));
        }
    }

    public static class PreCompileContextExtensions
    {
        static ISignature2[] Signatures => ((ILMServiceProvider)SystemInstances.Get(typeof(ILMServiceProvider).FullName)).PreCompileService.AllPrecompiledSignatures(false, false);

        public static IPrecompileScope CreatePrecompileScope(this IPreCompileContext context, Guid objectGuid) => new PrecompileScope();

        /// <summary>The methods, properties, actions and transitions below the POU.</summary>
        public static ISignature[] GetSubSignatures(this IPreCompileContext context, Guid objectGuid)
        {
            var all = Signatures;
            var parent = all.OfType<ISignature6>().FirstOrDefault(s => s.ObjectGuid == objectGuid);
            return parent == null ? new ISignature[0] : all.OfType<ISignature6>().Where(s => s.PrecompileParentId == parent.Id && s != parent).ToArray<ISignature>();
        }

        class PrecompileScope : IPrecompileScope
        {
            public ISignature FindSignatureGlobal(string stName) => Signatures.FirstOrDefault(s => string.Equals(s.Name, stName, StringComparison.OrdinalIgnoreCase));
        }
    }

    [TypeGuid("{4C2B8E61-7D3A-4F95-A1E8-6B0C9D2F3E47}")]
    [SystemInterface("PELTELOR.ElreVia.Core.LanguageModel.ILanguageModelManager22")]
    class HostLanguageModelManager22 : ILanguageModelManager22
    {
        static ILMServiceProvider LM => (ILMServiceProvider)SystemInstances.Get(typeof(ILMServiceProvider).FullName);

        public IScanner CreateScanner(string stText, bool bIncludeComments, bool bIncludeWhitespace, bool bIncludePragmas, bool bIgnoreErrors) =>
            LM.CreatorService.CreateScanner(stText, bIncludeComments, bIncludeWhitespace, bIncludePragmas, bIgnoreErrors);

        public IPreCompileContext GetPrecompileContext(Guid applicationGuid) => new PreCompileContext();

        public ISignature6 GetSignatureForPrecompileID(int nPrecompileId) => LM.PreCompileService.GetSignatureForPrecompileID(nPrecompileId) as ISignature6;

        public IPreCompileContext GetPrecompileContextOfSignature(ISignature signature) => new PreCompileContext();
    }
}
