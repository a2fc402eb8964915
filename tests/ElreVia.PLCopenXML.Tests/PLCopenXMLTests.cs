/*
 * Round-trips objects through PLCopen XML. Each test builds an engine project with data types, an
 * interface, a POU or a library manager, and runs the export command into a temp file. Some tests
 * then edit that file's text. The import command then reads it into a new object-manager project,
 * and the test checks what came back. Commands are created from their type GUIDs and run in batch
 * mode with string arguments, after the static constructor has started the shared host.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.DUTObject;
using PELTELOR.ElreVia.InterfaceObject;
using PELTELOR.ElreVia.LibManObject;
using PELTELOR.ElreVia.PLCopenXML;
using PELTELOR.ElreVia.VarDeclObject;
using Xunit;

public class PLCopenXMLTests
{
    // The host (and its engine) first, before any plug-in object is made.
    static PLCopenXMLTests() => _ = Host.OM;

    const string DECLARATION = "// A motor\r\n{attribute 'pack_mode' := '4'}\r\nTYPE ST_Motor EXTENDS ST_Base :\r\nSTRUCT\r\n\tnSpeed : INT := 5;\r\n\tbOn : BOOL; // running\r\nEND_STRUCT\r\nEND_TYPE\r\n";

    const string UNION = "TYPE U_Value :\r\nUNION\r\n\tnInt : INT;\r\n\trReal : REAL;\r\nEND_UNION\r\nEND_TYPE\r\n";

    /// <summary>
    /// Finds the command by the type GUID on T and passes every argument through ToString, so a
    /// project handle such as 3 becomes "3".
    /// </summary>
    static void Run<T>(params object[] args) =>
        ComponentManager.Singleton.CreateInstance<ICommand>(TypeGuidAttribute.FromType(typeof(T)).Guid).ExecuteBatch(args.Select(a => a.ToString()).ToArray());

    /// <summary>
    /// Returns the path of the written file; callers read or edit it and then hand it to Import.
    /// </summary>
    static string Export(params (string Name, IObject Object)[] objects)
    {
        // A project of the engine, so that the language model pre-compiles it.
        int h = SystemInstances.Engine.Projects.CreateProject(Path.Combine(Path.GetTempPath(), "plcopenxml-tests"), Guid.NewGuid() + ".project", new ProjectAttributes[0]).Handle;
        foreach (var o in objects)
            Host.OM.AddObject(h, Guid.Empty, Guid.NewGuid(), o.Object, o.Name);
        // GetTempFileName creates an empty file at a unique path, and the export command is given
        // that path.
        string stFile = Path.GetTempFileName();
        Run<ExportPLCopenXMLCommand>(stFile, h);
        return stFile;
    }

    /// <summary>
    /// Imports into a fresh project and returns every object of it, opened for reading.
    /// </summary>
    static IMetaObject[] Import(string stFile)
    {
        int h = Host.NewProject();
        Run<ImportPLCopenXMLCommand>(stFile, h);
        return Host.OM.GetAllObjects(h).Select(g => Host.OM.GetObjectToRead(h, g)).ToArray();
    }

    /// <summary>
    /// The first embedded object must be a textual declaration object, or the cast throws. The same
    /// instance is returned so the call fits inline in Export's argument list.
    /// </summary>
    static T WithDeclaration<T>(T obj, string stDeclaration) where T : IObject
    {
        ((ITextVarDeclObject)obj.EmbeddedObjects[0]).TextDocument = stDeclaration;
        return obj;
    }

    /// <summary>
    /// Holds a placeholder library in namespace U that defaults to a versioned library, and a
    /// managed library with a wildcard version. It also sets Util's parameter nSize to the operand
    /// parsed from "42".
    /// </summary>
    static LibManObject LibMan()
    {
        var libMan = new LibManObject();
        var placeholder = libMan.CreatePlaceholderLibManItem("Util", "Util, 1.0.0.0 (Acme)");
        placeholder.Namespace = "U";
        libMan.Add(placeholder);
        libMan.Add(libMan.CreateManagedLibManItem("Base, * (Acme)"));
        libMan.GetParameterValues("Util")["nSize"] = ((ILMServiceProvider)SystemInstances.Get(typeof(ILMServiceProvider).FullName)).CreatorService.CreateParser("42").ParseOperand();
        return libMan;
    }

    /// <summary>
    /// Reads nSize back as text; a faithful round trip gives "42".
    /// </summary>
    static string Parameter(IMetaObject libMan) => ((ILibManObject11)libMan.Object).GetParameterValues("Util")["nSize"].ToString();

    static string Declaration(IMetaObject mo) => ((ITextVarDeclObject)((IDUTObject)mo.Object).Interface).TextDocument;

    [Fact]
    public void ExportedProjectImportsIntoANewProjectWithTheSameObjects()
    {
        string stFile = Export(("ST_Motor", WithDeclaration(new DUTObject(), DECLARATION)), ("U_Value", WithDeclaration(new DUTObject(), UNION)),
            ("I_Motor", WithDeclaration(new InterfaceObject(), "{attribute 'qualified_only'}\r\nINTERFACE I_Motor EXTENDS I_Base\r\n")),
            ("FB_Pump", new PELTELOR.ElreVia.POUObject.POUObject("FUNCTION_BLOCK FB_Pump\r\nVAR\r\n\tnCount : INT;\r\nEND_VAR\r\n", "nCount := nCount + 1;")), ("Library Manager", LibMan()));

        // The interface and the POU are exported only (the file imports data types, unions and libraries).
        var doc = System.Xml.Linq.XDocument.Load(stFile);
        var pou = doc.Descendants().Single(e => e.Name.LocalName == "pou");
        Assert.Equal("functionBlock", (string)pou.Attribute("pouType"));
        Assert.Equal("nCount", (string)pou.Descendants().Single(e => e.Name.LocalName == "variable").Attribute("name"));
        Assert.Equal("nCount := nCount + 1;", pou.Descendants().Single(e => e.Name.LocalName == "ST").Value);
        var itf = doc.Descendants().Single(e => e.Name.LocalName == "Interface");
        Assert.Equal("I_Motor", (string)itf.Attribute("name"));
        Assert.Equal("I_Base", itf.Descendants().Single(e => e.Name.LocalName == "Extends").Value);
        Assert.Equal("qualified_only", (string)itf.Descendants().Single(e => e.Name.LocalName == "Attribute").Attribute("Name"));

        var imported = Import(stFile).ToDictionary(mo => mo.Name);
        // Names are sorted before comparing, so the check does not depend on the order of import.
        Assert.Equal(new[] { "Library Manager", "ST_Motor", "U_Value" }, imported.Keys.OrderBy(k => k));
        Assert.Equal(DECLARATION, Declaration(imported["ST_Motor"]));
        Assert.Equal(UNION, Declaration(imported["U_Value"]));
        var items = ((ILibManObject11)imported["Library Manager"].Object).GetAllLibraries(false);
        // Library order is kept: the placeholder under its short name first, then the managed item
        // under its full name.
        Assert.Equal(new[] { "Util", "Base, * (Acme)" }, items.Select(i => i.Name));
        Assert.Equal("U", items[0].Namespace);
        Assert.Equal("Util, 1.0.0.0 (Acme)", ((IPlaceholderLibManItem)items[0]).DefaultResolution);
        Assert.Equal("42", Parameter(imported["Library Manager"]));
    }

    [Fact]
    public void LibraryParametersGivenOnlyWithTheirLibraryAreImported()
    {
        string stFile = Export(("Library Manager", LibMan()));
        // Removes every LibraryParameters block, non-greedily and across lines, so the parameter
        // survives only where it is written with its library; the import must still yield 42.
        File.WriteAllText(stFile, Regex.Replace(File.ReadAllText(stFile), @"<LibraryParameters>.*?</LibraryParameters>", "", RegexOptions.Singleline));
        Assert.Equal("42", Parameter(Import(stFile).Single()));
    }

    [Fact]
    public void DataTypeWithoutPlainTextIsRebuiltFromTheStructuredXml()
    {
        string stFile = Export(("ST_Motor", WithDeclaration(new DUTObject(), DECLARATION)));
        // Deletes the data entry whose name ends in /interfaceasplaintext, so the import has only
        // the structured type description to rebuild the declaration from.
        File.WriteAllText(stFile, Regex.Replace(File.ReadAllText(stFile), @"<data name=""[^""]*/interfaceasplaintext"".*?</data>", "", RegexOptions.Singleline));
        string stDecl = Declaration(Import(stFile).Single());
        // The rebuilt text is not compared whole: the line comment on bOn comes back as a block
        // comment, so only fragments are checked.
        foreach (var st in new[] { "// A motor", "{attribute 'pack_mode' := '4'}", "TYPE ST_Motor EXTENDS ST_Base :", "nSpeed : INT := 5;", "bOn : BOOL; (* running *)", "END_STRUCT" })
            Assert.Contains(st, stDecl);
    }
}
