// Stand-in for the IDE host framework: the language model services the plug-ins use — signatures and
// compiled types, the compiler version of the project, and a scanner/parser for structured text that
// splits statement lists and reads type names, with a pre-compile check that flags bare expressions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Messages;

namespace PELTELOR.ElreVia.Core.LanguageModel
{
    public enum Operator { Program, FunctionBlock, Function, Method, Property, Action, Transition, Interface, VarGlobalList,
        OP_PROGRAM = Program, OP_FB = FunctionBlock, OP_FUNCTION = Function, OP_METHOD = Method, OP_SFC_ACTION = Action, OP_VAR_GLOBAL_LIST = VarGlobalList }

    public interface ISignature
    {
        string Name { get; }
        /// <summary>The name as written in the declaration.</summary>
        string OrgName { get; }
        /// <summary>The object the signature was compiled from.</summary>
        Guid ObjectGuid { get; }
        /// <summary>The library the signature comes from; empty (or null) for the project's own POUs.</summary>
        string LibraryPath { get; }
        Operator POUType { get; }
        bool HasAttribute(string stAttribute);
        /// <summary>The declared variables.</summary>
        IVariable[] All { get; }
        bool GetFlag(SignatureFlag flag);
        /// <summary>The id of the signature in its compile context; BaseSignatureId is -1 without a base.</summary>
        int Id { get; }
        int BaseSignatureId { get; }
        int[] InterfaceIds { get; }
    }

    public enum TypeClass { Bool, Byte, Word, DWord, LWord, SInt, Int, DInt, LInt, USInt, UInt, UDInt, ULInt, Real, LReal, String, WString, Time, Date, DateAndTime, TimeOfDay, Pointer, Reference, Userdef, Array, Enum,
        POINTER = Pointer, USERDEF = Userdef, ARRAY = Array, ENUM = Enum }

    public interface ICompiledType : IType
    {
        ICompiledType BaseType { get; }
    }

    /// <summary>The build properties an object offers in its properties dialog.</summary>
    public interface ILanguageModelProviderBuildPropertiesControl
    {
        bool ShowPropertiesDialog { get; }
        bool ExcludeFromBuildEnabled { get; }
        bool ExternalEnabled { get; }
        bool EnableSystemCallEnabled { get; }
        bool LinkAlwaysEnabled { get; }
        bool CompilerDefinesEnabled { get; }
    }

    public interface ICompilerVersionManager6
    {
        /// <summary>The compiler version the project is built with.</summary>
        Version CompilerVersion { get; set; }
        bool CompilerVersionGreaterEq(int nMajor, int nMinor, int nBuild);
        bool CompilerVersionGreaterEq(int nMajor, int nMinor, int nBuild, int nRevision);
    }

    public interface ILanguageModelManager22
    {
        IScanner CreateScanner(string stText, bool bIncludeComments, bool bIncludeWhitespace, bool bIncludePragmas, bool bIgnoreErrors);
        IPreCompileContext GetPrecompileContext(Guid applicationGuid);
        ISignature6 GetSignatureForPrecompileID(int nPrecompileId);
        IPreCompileContext GetPrecompileContextOfSignature(ISignature signature);
    }

    public interface IScanner
    {
        string Text { get; }
    }

    public interface IStatement
    {
        string Text { get; }
        /// <summary>True when the statement is only an expression (no assignment, call or control statement).</summary>
        bool IsExpression { get; }
    }

    public interface ISequenceStatement
    {
        IStatement[] Statements { get; }
    }

    public interface IParser
    {
        ISequenceStatement ParseStatement();
        /// <summary>Reads the text as a type, e.g. "INT" or "REFERENCE TO MyStruct".</summary>
        ICompiledType ParseType();
        /// <summary>Reads the text as one operand; a literal gives an ILiteralExpression.</summary>
        IExpression ParseOperand();
    }

    public interface ILMCreatorService
    {
        IScanner CreateScanner(string stText, bool bIncludeComments, bool bIncludeWhitespace, bool bIncludePragmas, bool bIgnoreErrors);
        IParser CreateParser(IScanner scanner);
        IParser CreateParser(string stText);
    }

    public interface ILMPreCompileService
    {
        /// <summary>The signatures of the POUs in the project holding that application (or object); null when no open project holds it.</summary>
        ILMPreCompileSet GetPreCompileSet(Guid applicationGuid);
        ISignature2 GetSignatureForPrecompileID(int nPrecompileId);
        IEnumerable<ISignature2> GetAllInterfaces(ISignature2 signature);
        IEnumerable<ISignature2> GetAllMethods(ISignature2 signature);
        ISignature2 GetBaseSignature(ISignature2 signature);
        /// <summary>The signatures of the pre-compiled POUs of the primary project.</summary>
        ISignature2[] AllPrecompiledSignatures(bool bIncludeLibraries, bool bIncludeHidden);
    }

    public interface ILMPreCompileService3 : ILMPreCompileService
    {
        /// <summary>An error for each statement of the sequence that is only an expression.</summary>
        IEnumerable<IMessage> GetExprementMessages(ISequenceStatement statement);
    }

    public interface ILMServiceProvider
    {
        ILMCreatorService CreatorService { get; }
        ILMPreCompileService PreCompileService { get; }
    }

    [TypeGuid("{7E4D2C19-3A5B-4C6D-8E9F-0A1B2C3D4E57}")]
    [SystemInterface("PELTELOR.ElreVia.Core.LanguageModel.ICompilerVersionManager6")]
    class HostCompilerVersionManager : ICompilerVersionManager6
    {
        public Version CompilerVersion { get; set; } = new Version(3, 5, 19, 2);
        public bool CompilerVersionGreaterEq(int nMajor, int nMinor, int nBuild) => CompilerVersion >= new Version(nMajor, nMinor, nBuild);
        public bool CompilerVersionGreaterEq(int nMajor, int nMinor, int nBuild, int nRevision) => CompilerVersion >= new Version(nMajor, nMinor, nBuild, nRevision);
    }

    [TypeGuid("{1F5E3D2A-4B6C-4D7E-9F80-1A2B3C4D5E68}")]
    [SystemInterface("PELTELOR.ElreVia.Core.LanguageModel.ILMServiceProvider")]
    partial class HostLMServiceProvider : ILMServiceProvider, ILMCreatorService, ILMPreCompileService3
    {
        public ILMCreatorService CreatorService => this;
        public ILMPreCompileService PreCompileService => this;

        public IScanner CreateScanner(string stText, bool bIncludeComments, bool bIncludeWhitespace, bool bIncludePragmas, bool bIgnoreErrors) => new Scanner(stText ?? string.Empty);
        public IParser CreateParser(IScanner scanner) => new Parser(scanner.Text);
        public IParser CreateParser(string stText) => new Parser(stText ?? string.Empty);

        public IEnumerable<IMessage> GetExprementMessages(ISequenceStatement statement) =>
            statement.Statements.Where(s => s.IsExpression).Select(s => (IMessage)new ParseMessage($"'{s.Text}' is an expression, not a statement.", 0)).ToList();

        class Scanner : IScanner
        {
            public Scanner(string stText) { Text = stText; }
            public string Text { get; }
        }

        class Statement : IStatement
        {
            static readonly Regex s_statement = new Regex(@"^(IF|ELSIF|ELSE|CASE|FOR|WHILE|REPEAT|UNTIL|RETURN|EXIT|CONTINUE|JMP|END_\w+)\b|:=|REF=|=>|^\w+(\.\w+)*\s*\(.*\)$|^\w+\s*:$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            public Statement(string stText) { Text = stText; }
            public string Text { get; }
            public bool IsExpression => !s_statement.IsMatch(Text);
        }

        class Sequence : ISequenceStatement
        {
            public IStatement[] Statements { get; set; }
        }

        class CompiledType : ICompiledType
        {
            readonly string _stText;
            public CompiledType(string stText, TypeClass typeClass, ICompiledType baseType) { _stText = stText; Class = typeClass; BaseType = baseType; }
            public TypeClass Class { get; }
            public ICompiledType BaseType { get; }
            public int Size(IScope scope) => new DeclaredType(_stText).Size(scope);
            public override string ToString() => _stText;
        }

        class Parser : IParser
        {
            readonly string _stText;
            public Parser(string stText) { _stText = stText; }

            /// <summary>The statements separated by ';', without comments and pragmas.</summary>
            public ISequenceStatement ParseStatement()
            {
                var stCode = Regex.Replace(_stText, @"\(\*.*?\*\)|//[^\n]*|\{[^}]*\}", " ", RegexOptions.Singleline);
                return new Sequence { Statements = stCode.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).Select(s => (IStatement)new Statement(s)).ToArray() };
            }

            public ICompiledType ParseType() => Parse(_stText.Trim());
            public IExpression ParseOperand() => LiteralExpression.Operand(_stText);

            static ICompiledType Parse(string stType)
            {
                var m = Regex.Match(stType, @"^(REFERENCE|POINTER)\s+TO\s+(.+)$", RegexOptions.IgnoreCase);
                if (m.Success)
                    return new CompiledType(stType, m.Groups[1].Value.ToUpperInvariant() == "REFERENCE" ? TypeClass.Reference : TypeClass.Pointer, Parse(m.Groups[2].Value.Trim()));
                var stName = stType.ToUpperInvariant().Replace("_", "");
                var typeClass = Enum.GetValues(typeof(TypeClass)).Cast<TypeClass>().Where(c => c != TypeClass.Userdef && c.ToString().ToUpperInvariant() == stName).DefaultIfEmpty(TypeClass.Userdef).First();
                return new CompiledType(stType, typeClass, null);
            }
        }
    }
}
