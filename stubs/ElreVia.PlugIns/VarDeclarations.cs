// Stand-in for the IDE's declaration plug-in (VarDeclObject): a variable declaration as the declaration
// editor takes it, written into the declaration text as a line of its VAR section.
using System;
using System.Text.RegularExpressions;

namespace PELTELOR.ElreVia.VarDeclObject
{
    [Flags]
    public enum VarDeclarationFlags { None = 0, Constant = 1, Retain = 2, Persistent = 4 }

    public enum VarDeclarationScope { Local, Input, Output, InOut, Global, Temp, Static, Instance }

    public enum VarDeclarationScope2 { Local, Input, Output, InOut, Global, Temp, Static, Instance }

    public interface IVarDeclaration4
    {
        string Comment { get; }
        string Address { get; }
        VarDeclarationFlags Flags { get; }
        string Name { get; }
        string InitValue { get; }
        VarDeclarationScope Scope { get; }
        string Type { get; }
        VarDeclarationScope2 Scope2 { get; }
        bool Implicit { get; }
        bool InstancePath { get; }
        string[] Pragmas { get; }
    }

    public static class VarDeclarationText
    {
        static readonly string[] s_keywords = { "VAR", "VAR_INPUT", "VAR_OUTPUT", "VAR_IN_OUT", "VAR_GLOBAL", "VAR_TEMP", "VAR_STAT", "VAR_INST" };

        /// <summary>"name [AT address] : type [:= init];" with its pragmas before and its comment after, added to the section of the scope and flags.</summary>
        public static string Add(string stText, IVarDeclaration4 decl)
        {
            var stSection = s_keywords[(int)decl.Scope2] + ((decl.Flags & VarDeclarationFlags.Constant) != 0 ? " CONSTANT" : "")
                + ((decl.Flags & VarDeclarationFlags.Retain) != 0 ? " RETAIN" : "") + ((decl.Flags & VarDeclarationFlags.Persistent) != 0 ? " PERSISTENT" : "");
            var stLine = string.Concat(Array.ConvertAll(decl.Pragmas ?? new string[0], p => "\t" + p + "\r\n"))
                + "\t" + decl.Name + (string.IsNullOrEmpty(decl.Address) ? "" : " AT " + decl.Address) + " : " + decl.Type
                + (string.IsNullOrEmpty(decl.InitValue) ? "" : " := " + decl.InitValue) + ";" + (string.IsNullOrEmpty(decl.Comment) ? "" : " // " + decl.Comment) + "\r\n";
            var section = new Regex(@"^[ \t]*" + stSection.Replace(" ", @"[ \t]+") + @"[ \t]*\r?\n(.*?)^([ \t]*END_VAR)", RegexOptions.Multiline | RegexOptions.Singleline).Match(stText ?? "");
            if (section.Success)
                return stText.Insert(section.Groups[2].Index, stLine);
            var stEnd = (stText ?? "").Length == 0 || stText.EndsWith("\n") ? "" : "\r\n";
            return stText + stEnd + stSection + "\r\n" + stLine + "END_VAR\r\n";
        }
    }
}

namespace PELTELOR.ElreVia.LanguageModelUtilities.LanguageModelTreeUtilities
{
    /// <summary>An extra FB_Init parameter given with a function block type.</summary>
    public interface IAdditionalFBInitParameter
    {
        string Name { get; }
        string Initial { get; }
    }
}
