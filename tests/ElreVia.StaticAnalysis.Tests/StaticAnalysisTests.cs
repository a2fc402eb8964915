/*
 * Tests that create projects in fresh temp directories through one lazily built component manager,
 * add POUs through the object manager, and then drive two engine services: a command that exports
 * POU metrics as CSV, and a smart-tag provider for undeclared identifiers. NewProject forces the
 * component manager into existence before touching SystemInstances, so each test starts with the
 * system instances created. All tests share those static instances, and the assembly attribute
 * runs them one at a time.
 */
using System;
using System.IO;
using System.Linq;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.IECTextEditor;
using PELTELOR.ElreVia.POUObject;
using PELTELOR.ElreVia.TextDocument;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StaticAnalysisTests
{
    /// <summary>
    /// Lazy makes the plug-in cache, the profile and the system instances set up once per test run,
    /// by whichever test needs them first.
    /// </summary>
    static readonly Lazy<ComponentManager> s_cm = new Lazy<ComponentManager>(() =>
    {
        var cm = new ComponentManager5();
        cm.InitializePlugInCache(AppDomain.CurrentDomain.BaseDirectory, null, out _);
        cm.ActiveProfileName = "StaticAnalysisTests";
        cm.CreateSystemInstances(null);
        return cm;
    });

    static IObjectManager OM => SystemInstances.ObjectManager;

    /// <summary>
    /// A primary project is created with the Primary attribute; the CSV test depends on that, while
    /// the smart-tag test uses a non-primary one.
    /// </summary>
    static int NewProject(bool bPrimary)
    {
        _ = s_cm.Value;
        var dir = Path.Combine(Path.GetTempPath(), "sa-tests", Guid.NewGuid().ToString());
        return SystemInstances.Engine.Projects.CreateProject(dir, "P.project", bPrimary ? new[] { ProjectAttributes.Primary } : new ProjectAttributes[0]).Handle;
    }

    static Guid AddPou(int h, Guid parent, string stName, string stDecl, string stImpl) =>
        OM.AddObject(h, parent, Guid.NewGuid(), new POUObject(stDecl, stImpl), stName);

    static string Decl(int h, Guid pou) => ((POUObject)OM.GetObjectToRead(h, pou).Object).DeclarationText;

    [Fact]
    public void MetricsOfThePrimaryProjectsPousAreExportedAsCsv()
    {
        int h = NewProject(true);
        AddPou(h, Guid.Empty, "PLC_PRG", "PROGRAM PLC_PRG\r\nVAR\r\n\ta, b : INT; // counters\r\n\tfb : FB;\r\nEND_VAR\r\n",
            "IF a > 10 THEN\r\n\ta := 0;\r\nELSIF a < 0 THEN\r\n\ta := 1;\r\nEND_IF\r\nFOR b := 1 TO 3 DO\r\n\ta := a + b;\r\nEND_FOR\r\nfb();");
        AddPou(h, Guid.Empty, "FB", "FUNCTION_BLOCK FB\r\nVAR_INPUT\r\n\tx : BOOL;\r\nEND_VAR\r\n", "(* nothing *)");
        var csv = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
        // an earlier, longer export is replaced whole
        File.WriteAllText(csv, new string('x', 1000));

        // The batch argument is the target file path; the expected rows list FB before PLC_PRG,
        // under a quoted, semicolon-separated header.
        var command = SystemInstances.Engine.CommandManager.GetCommand(new Guid("{9A1C3E5B-7D9F-4B1D-A3C5-E7F9B1D3F5A8}"));
        Assert.True(command.Enabled);
        command.ExecuteBatch(new[] { csv });

        Assert.Equal(new[]
        {
            "\"POU\";\"Number of statements\";\"Percentage of comments\";\"Cyclomatic complexity (McCabe)\";\"Number of variables\"",
            "\"FB\";0;20.31;1;1",
            "\"PLC_PRG\";6;6.74;4;3",
        }, File.ReadAllLines(csv));
    }

    class Context : ISmartTagContext
    {
        public Context(int h, Guid pou, string stText, int nCaret)
        {
            ProjectHandle = h; ObjectGuid = pou; TextDocument = new PlainTextDocument(stText);
            // With no newline before the caret, LastIndexOf gives -1, so LineStart becomes 0.
            LineStart = stText.LastIndexOf('\n', nCaret - 1) + 1;
            int nEnd = stText.IndexOf('\r', nCaret);
            // Example for "count" in "a := 1;\r\ncount := 2.5;": caret 10, LineStart 9, no later
            // '\r', so Line is "count := 2.5;".
            Line = stText.Substring(LineStart, (nEnd < 0 ? stText.Length : nEnd) - LineStart);
            CaretPosition = SelectionStart = SelectionEnd = nCaret;
        }
        public int ProjectHandle { get; }
        public Guid ObjectGuid { get; }
        public ITextDocument TextDocument { get; }
        public string Line { get; }
        public int LineStart { get; }
        public int CaretPosition { get; }
        public int SelectionStart { get; }
        public int SelectionEnd { get; }
    }

    static ISmartTag[] Tags(int h, Guid pou, string stImpl, string stWord)
    {
        var provider = s_cm.Value.CreateInstance<ISmartTagsProvider>(new Guid("{F05E594C-121E-47EF-B770-E30C0D6F8A5E}"));
        // The caret goes one past the word's start so it sits inside the identifier.
        return provider.GetSmartTags(new Context(h, pou, stImpl, stImpl.IndexOf(stWord) + 1), new NamedNavigableControl { Text = stImpl });
    }

    [Fact]
    public void UndeclaredIdentifierOffersSmartTagsThatDeclareLocallyOrInTheInstance()
    {
        int h = NewProject(false);
        const string stImpl = "a := 1;\r\ncount := 2.5;", stActionImpl = "IF a > 0 THEN\r\n\tdone := TRUE;\r\nEND_IF";
        var p = AddPou(h, Guid.Empty, "P", "PROGRAM P\r\nVAR\r\n\ta : INT;\r\nEND_VAR\r\n", stImpl);
        var action = AddPou(h, p, "Act", "", stActionImpl);

        // a is declared in P, so its line offers no tags.
        Assert.Empty(Tags(h, p, stImpl, "a :="));
        var tags = Tags(h, p, stImpl, "count");
        Assert.Equal(new[] { "Auto Declare...", "Declare In Call Environment", "Declare In Object" }, tags.Select(t => t.Text.Replace("&", "")));
        // Declaring in the call environment appends count : REAL to P's own VAR block, after a.
        tags[1].ExecuteAction();
        Assert.Equal("PROGRAM P\r\nVAR\r\n\ta : INT;\r\n\tcount : REAL;\r\nEND_VAR\r\n", Decl(h, p));
        // Once count is declared, the same position offers no tags.
        Assert.Empty(Tags(h, p, stImpl, "count"));

        tags = Tags(h, action, stActionImpl, "done");
        Assert.Equal(new[] { "Auto Declare...", "Declare In Parent Action/Transition", "Declare In Parent Object" }, tags.Select(t => t.Text.Replace("&", "")));
        // For an action, the parent-object tag writes done : BOOL into P, and the action's
        // declaration stays empty.
        tags[2].ExecuteAction();
        Assert.Equal("PROGRAM P\r\nVAR\r\n\ta : INT;\r\n\tcount : REAL;\r\n\tdone : BOOL;\r\nEND_VAR\r\n", Decl(h, p));
        Assert.Equal("", Decl(h, action));
    }
}
