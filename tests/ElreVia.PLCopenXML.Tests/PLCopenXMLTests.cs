using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.DUTObject;
using PELTELOR.ElreVia.LibManObject;
using PELTELOR.ElreVia.PLCopenXML;
using PELTELOR.ElreVia.VarDeclObject;
using Xunit;

public class PLCopenXMLTests
{
    // The host (and its engine) first, before any plug-in object is made.
    static PLCopenXMLTests() => _ = Host.OM;

    const string DECLARATION = "// A motor\r\n{attribute 'pack_mode' := '4'}\r\nTYPE ST_Motor EXTENDS ST_Base :\r\nSTRUCT\r\n\tnSpeed : INT := 5;\r\n\tbOn : BOOL; // running\r\nEND_STRUCT\r\nEND_TYPE\r\n";

    static void Run<T>(params object[] args) =>
        ComponentManager.Singleton.CreateInstance<ICommand>(TypeGuidAttribute.FromType(typeof(T)).Guid).ExecuteBatch(args.Select(a => a.ToString()).ToArray());

    static string Export(string stName, IObject obj)
    {
        // A project of the engine, so that the language model pre-compiles it.
        int h = SystemInstances.Engine.Projects.CreateProject(Path.Combine(Path.GetTempPath(), "plcopenxml-tests"), Guid.NewGuid() + ".project", new ProjectAttributes[0]).Handle;
        Host.OM.AddObject(h, Guid.Empty, Guid.NewGuid(), obj, stName);
        string stFile = Path.GetTempFileName();
        Run<ExportPLCopenXMLCommand>(stFile, h);
        return stFile;
    }

    static IMetaObject Import(string stFile)
    {
        int h = Host.NewProject();
        Run<ImportPLCopenXMLCommand>(stFile, h);
        return Host.OM.GetAllObjects(h).Select(g => Host.OM.GetObjectToRead(h, g)).Single();
    }

    static string ExportDataType()
    {
        var dut = new DUTObject();
        ((ITextVarDeclObject)dut.Interface).TextDocument = DECLARATION;
        return Export("ST_Motor", dut);
    }

    static string ImportedDeclaration(string stFile)
    {
        var mo = Import(stFile);
        Assert.Equal("ST_Motor", mo.Name);
        return ((ITextVarDeclObject)((IDUTObject)mo.Object).Interface).TextDocument;
    }

    [Fact]
    public void ExportedDataTypeImportsIntoANewProjectWithTheSameDeclaration()
    {
        Assert.Equal(DECLARATION, ImportedDeclaration(ExportDataType()));
    }

    [Fact]
    public void DataTypeWithoutPlainTextIsRebuiltFromTheStructuredXml()
    {
        string stFile = ExportDataType();
        File.WriteAllText(stFile, Regex.Replace(File.ReadAllText(stFile), @"<data name=""[^""]*/interfaceasplaintext"".*?</data>", "", RegexOptions.Singleline));
        string stDecl = ImportedDeclaration(stFile);
        foreach (var st in new[] { "// A motor", "{attribute 'pack_mode' := '4'}", "TYPE ST_Motor EXTENDS ST_Base :", "nSpeed : INT := 5;", "bOn : BOOL; (* running *)", "END_STRUCT" })
            Assert.Contains(st, stDecl);
    }

    [Fact]
    public void ExportedLibraryManagerImportsIntoANewProjectWithTheSameLibraries()
    {
        var libMan = new LibManObject();
        var placeholder = libMan.CreatePlaceholderLibManItem("Util", "Util, 1.0.0.0 (Acme)");
        placeholder.Namespace = "U";
        libMan.Add(placeholder);
        libMan.Add(libMan.CreateManagedLibManItem("Base, * (Acme)"));

        var imported = (ILibManObject11)Import(Export("Library Manager", libMan)).Object;
        var items = imported.GetAllLibraries(false);
        Assert.Equal(new[] { "Util", "Base, * (Acme)" }, items.Select(i => i.Name));
        Assert.Equal("U", items[0].Namespace);
        Assert.Equal("Util, 1.0.0.0 (Acme)", ((IPlaceholderLibManItem)items[0]).DefaultResolution);
    }

    [Fact]
    public void PouIsExportedWithItsTypeVariablesAndBody()
    {
        var doc = System.Xml.Linq.XDocument.Load(Export("FB_Pump", new PELTELOR.ElreVia.POUObject.POUObject("FUNCTION_BLOCK FB_Pump\r\nVAR\r\n\tnCount : INT;\r\nEND_VAR\r\n", "nCount := nCount + 1;")));
        var pou = doc.Descendants().Single(e => e.Name.LocalName == "pou");
        Assert.Equal("functionBlock", (string)pou.Attribute("pouType"));
        Assert.Equal("nCount", (string)pou.Descendants().Single(e => e.Name.LocalName == "variable").Attribute("name"));
        Assert.Equal("nCount := nCount + 1;", pou.Descendants().Single(e => e.Name.LocalName == "ST").Value);
    }
}
