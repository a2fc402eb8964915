// Stand-in for the IDE's language model utilities plug-in (not in this repository): the exporter that writes a
// library's signatures as runtime-system files, "<name>Itf.m4" (structs and API entries for M4) and "<name>.c"
// (an implementation skeleton), into the project directory.
using System;
using System.IO;
using System.Linq;
using System.Text;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Messages;

namespace PELTELOR.ElreVia.LanguageModelUtilities
{
    public static class RTSExportAttributes
    {
        public const string ATTRIBUTE_M4EXPORT = "m4export";
        public const string ATTRIBUTE_M4EXPORT_HIDE = "m4export_hide";
    }

    public interface IRTSComponentExporter3
    {
        string ProjectDirectory { get; set; }
        string ProjectName { get; set; }
        string Namespace { get; set; }
        string Placeholder { get; set; }
        bool GenerateM4 { get; set; }
        bool GenerateC { get; set; }
        bool UseCAAGuidelines { get; set; }
        uint LibVersion { get; set; }
        IMessageCategory MessageCategory { get; set; }
        /// <summary>Writes the files for the signatures, in the given order.</summary>
        void Run(ICompileContext compileContext, ISignature[] signatures);
    }

    public interface IRTSComponentExporter4 : IRTSComponentExporter3
    {
        bool UseOriginalTypeNames { get; set; }
    }

    [TypeGuid("{4A6C8E02-1B3D-4F57-9A1C-3E5F7B9D1F24}")]
    class RTSComponentExporter : IRTSComponentExporter4
    {
        public string ProjectDirectory { get; set; }
        public string ProjectName { get; set; }
        public string Namespace { get; set; }
        public string Placeholder { get; set; }
        public bool GenerateM4 { get; set; }
        public bool GenerateC { get; set; }
        public bool UseCAAGuidelines { get; set; }
        public uint LibVersion { get; set; }
        public IMessageCategory MessageCategory { get; set; }
        public bool UseOriginalTypeNames { get; set; }

        string CName(string stName) => (UseCAAGuidelines && !string.IsNullOrEmpty(Namespace) ? Namespace + "_" : "") + (UseOriginalTypeNames ? stName : stName.ToLowerInvariant());

        string CType(ICompiledType type, IScope2 scope)
        {
            if (type is IPointerType p && type.Class == TypeClass.Pointer) return CType(p.Base as ICompiledType, scope) + " *";
            if (type is IArrayType a && type.Class == TypeClass.Array) return CType(a.Base as ICompiledType, scope);
            if (type is IUserdefType u && type.Class == TypeClass.Userdef) return scope?[u.SignatureId] is ISignature s ? CName(s.OrgName) + "_struct" : "RTS_IEC_BYTE";
            return "RTS_IEC_" + type.Class.ToString().ToUpperInvariant();
        }

        public void Run(ICompileContext compileContext, ISignature[] signatures)
        {
            string stVersion = string.Format("0x{0:X8}", LibVersion);
            var m4 = new StringBuilder($"/* {ProjectName}Itf.m4: runtime-system interface of library {ProjectName} (placeholder {Placeholder}). */\n\nSET_COMPONENT_NAME(`{ProjectName}')\n");
            var c = new StringBuilder($"/* {ProjectName}.c: implementation of the external library {ProjectName}. */\n\n#include \"CmpStd.h\"\n#include \"{ProjectName}Dep.h\"\n");
            foreach (var sign in signatures)
            {
                var scope = compileContext.CreateIScope(sign.Id) as IScope2;
                string stName = CName(sign.OrgName);
                m4.Append($"\n/* {sign.OrgName} */\ntypedef struct tag{stName}_struct\n{{\n");
                foreach (var v in sign.All)
                {
                    var a = v.CompiledType as IArrayType;
                    string stDims = a != null && v.CompiledType.Class == TypeClass.Array ? string.Concat(a.Dimensions.Select(d => "[" + d + "]")) : "";
                    m4.Append($"\t{CType(v.CompiledType, scope)} {v.OrgName}{stDims};\n");
                }
                m4.Append($"}} {stName}_struct;\n");
                if (sign.POUType == Operator.Function || sign.POUType == Operator.Method || sign.POUType == Operator.FunctionBlock || sign.POUType == Operator.Program)
                {
                    m4.Append($"DEF_API(`void',`CDECL',`{stName}',`({stName}_struct *p)',1,0,{stVersion})\n");
                    c.Append($"\nvoid CDECL CDECL_EXT {stName}({stName}_struct *p)\n{{\n}}\n");
                }
            }
            if (GenerateM4) Write(ProjectName + "Itf.m4", m4);
            if (GenerateC) Write(ProjectName + ".c", c);
        }

        void Write(string stFileName, StringBuilder content)
        {
            string stPath = Path.Combine(ProjectDirectory, stFileName);
            File.WriteAllText(stPath, content.ToString());
            if (MessageCategory != null)
                SystemInstances.MessageStorage?.AddMessage(MessageCategory, new FileMessage(stPath));
        }

        class FileMessage : IMessage
        {
            public FileMessage(string stPath) { Text = "Generated " + stPath; }
            public string Text { get; }
            public Severity Severity => Severity.Information;
            public int ProjectHandle => -1;
            public Guid ObjectGuid => Guid.Empty;
            public long Position => 0;
        }
    }
}
