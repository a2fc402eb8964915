using System;
using System.Collections.Generic;
using System.IO;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.POUObject;
using PELTELOR.ElreVia.ProjectInfoObject;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the host in the test process with the plug-ins beside the tests and runs "project generateextlibm4"
// as the host runs a command's batch form, on a library project that is the primary project.
public class BuildCommandsTests
{
    /// <summary>
    /// Collects the text of errors and warnings, ignores information, and answers every prompt with
    /// its default so a batch run never waits for input.
    /// </summary>
    class Errors : List<string>, IMessageServiceWithKeys
    {
        public void Error(string stMessage, string stKey, params object[] args) => Add(stMessage);
        public void Warning(string stMessage, string stKey, params object[] args) => Add(stMessage);
        public void Information(string stMessage, string stKey, params object[] args) { }
        public PromptResult Prompt(string stMessage, PromptChoice choice, PromptResult defaultResult, string stKey, params object[] args) => defaultResult;
    }

    static readonly Errors s_errors = new Errors();
    /// <summary>
    /// A unique folder per run holds the project and every output folder.
    /// </summary>
    static readonly string s_stDir = Path.Combine(Path.GetTempPath(), "buildcommands-tests", Guid.NewGuid().ToString());

    /// <summary>
    /// Built on first use; the message service is set before the project is created, so messages
    /// from creating it are caught too.
    /// </summary>
    static readonly Lazy<IStandardCommand> s_command = new Lazy<IStandardCommand>(() =>
    {
        var cm = new ComponentManager5();
        cm.InitializePlugInCache(AppDomain.CurrentDomain.BaseDirectory, null, out _);
        cm.ActiveProfileName = "BuildCommandsTests";
        cm.CreateSystemInstances(null);
        ((IEngine2)SystemInstances.Engine).SetMessageService(s_errors);
        var om = SystemInstances.ObjectManager;
        // Primary is what lets a later test reach this project through
        // Engine.Projects.PrimaryProject.
        int h = SystemInstances.Engine.Projects.CreateProject(s_stDir, "ExtLib.library", new[] { ProjectAttributes.Primary }).Handle;
        var info = new ProjectInfoObject();
        info.PutValue("Title", "ExtLib");
        info.PutValue("Version", new Version(1, 2, 3, 4));
        om.AddObject(h, Guid.Empty, Guid.NewGuid(), info, "Project Information");
        // Counter is added before Base and Timer, so the dependency order checked later cannot
        // come from the order of adding.
        om.AddObject(h, Guid.Empty, Guid.NewGuid(), new POUObject("FUNCTION_BLOCK Counter EXTENDS Base\nVAR_INPUT\n pTimers : POINTER TO ARRAY[0..1] OF Timer;\nEND_VAR", ""), "Counter");
        om.AddObject(h, Guid.Empty, Guid.NewGuid(), new POUObject("FUNCTION_BLOCK Base\nVAR\n n : DINT;\nEND_VAR", ""), "Base");
        om.AddObject(h, Guid.Empty, Guid.NewGuid(), new POUObject("FUNCTION_BLOCK Timer\nVAR\n t : TIME;\nEND_VAR", ""), "Timer");
        om.AddObject(h, Guid.Empty, Guid.NewGuid(), new POUObject("FUNCTION Add : INT\nVAR_INPUT\n a, b : INT;\nEND_VAR", "Add := a + b;"), "Add");
        return ComponentManager.Singleton.CreateInstance<IStandardCommand>(new Guid("{5EC8443B-9818-42dd-A488-C56CEAA16835}"));
    });

    [Fact]
    public void GenerateExtLibM4WritesTheFilesOfTheLibraryInDependencyOrder()
    {
        var outDir = Directory.CreateDirectory(Path.Combine(s_stDir, "rts")).FullName;
        // M4=True and C=True are checked through the two files they produce, ExtLibItf.m4 and
        // ExtLib.c.
        s_command.Value.ExecuteBatch(new[] { "Path=" + outDir, "Name=ExtLib", "M4=True", "C=True" });
        Assert.Empty(s_errors);
        var m4 = File.ReadAllText(Path.Combine(outDir, "ExtLibItf.m4"));
        // a type follows what it depends on: its base and the types of its variables (also behind POINTER TO ARRAY)
        Assert.True(m4.IndexOf("tagbase_struct") < m4.IndexOf("tagtimer_struct") && m4.IndexOf("tagtimer_struct") < m4.IndexOf("tagcounter_struct"));
        Assert.Contains("\ttimer_struct * pTimers;", m4);
        // The function Add shows up with lower-case names, add and add_struct, and carries the
        // project version.
        Assert.Contains("DEF_API(`void',`CDECL',`add',`(add_struct *p)',1,0,0x01020304)", m4);
        Assert.Contains("void CDECL CDECL_EXT counter(counter_struct *p)", File.ReadAllText(Path.Combine(outDir, "ExtLib.c")));
    }

    [Fact]
    public void CompileErrorsStopTheGeneration()
    {
        var outDir = Directory.CreateDirectory(Path.Combine(s_stDir, "errors")).FullName;
        // Forces the host and project to exist before PrimaryProject is read.
        _ = s_command.Value;
        int h = SystemInstances.Engine.Projects.PrimaryProject.Handle;
        // Bad assigns a variable it never declares, so compiling the project fails.
        var bad = SystemInstances.ObjectManager.AddObject(h, Guid.Empty, Guid.NewGuid(), new POUObject("PROGRAM Bad", "undeclared := 1;"), "Bad");
        // The finally removes Bad and clears the errors, so later tests see a project that
        // compiles and an empty list.
        try
        {
            s_command.Value.ExecuteBatch(new[] { "Path=" + outDir, "Name=ExtLib" });
            Assert.Contains(s_errors, e => e.Contains("compile errors"));
            Assert.Empty(Directory.GetFiles(outDir));
        }
        finally { SystemInstances.ObjectManager.RemoveObject(h, bad); s_errors.Clear(); }
    }

    [Fact]
    public void WithoutNameTheCommandReportsItsError()
    {
        var outDir = Directory.CreateDirectory(Path.Combine(s_stDir, "noname")).FullName;
        // Name is left out on purpose; the error must mention "Name=" and nothing may be written.
        s_command.Value.ExecuteBatch(new[] { "Path=" + outDir, "M4=True" });
        Assert.Contains(s_errors, e => e.Contains("Name="));
        Assert.Empty(Directory.GetFiles(outDir));
        s_errors.Clear();
    }
}
