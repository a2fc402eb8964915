// The host's part that the IDE's stand-in frame lacks: a new project with objects in it, to open in ElreVia.exe.
//   ProjectWriter.exe --profile=ELREVIA [--device=<type>,<id>,<version>] [--persistent] <file>.project|<file>.library [<file>.st ...]
// It starts the host with the profile as ElreVia.exe does, creates the primary project through the engine and adds,
// with the plug-ins' object types, one POU per .st file (a "TYPE ... END_TYPE" file: one data type), named after the
// file, and a library manager; then it saves the project. A project puts them below an application below a device
// (of the device repository's description named by --device), and --persistent adds an empty persistent variable
// list there; a library puts them at the top, with its project information.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.DUTObject;
using PELTELOR.ElreVia.LibManObject;
using PELTELOR.ElreVia.POUObject;
using PELTELOR.ElreVia.ProjectInfoObject;
using PELTELOR.ElreVia.VarDeclObject;

static class ProjectWriter
{
    static readonly Guid GUID_DUTOBJECTFACTORY = new Guid("{661FEE33-9787-4975-9672-A21A5E4D3FB2}");
    static readonly Guid GUID_LIBMANOBJECTFACTORY = new Guid("{0D8EDE18-D6B2-4ca1-B541-41D7623886A8}");
    static readonly Guid GUID_DEVICEOBJECTFACTORY = new Guid("{8F4E2EBF-1616-404A-9A58-81C4C9E02C35}");
    static readonly Guid GUID_APPLICATIONOBJECTFACTORY = new Guid("{22E944BB-92A5-48E7-8BB3-FEF623704398}");
    static readonly Guid GUID_VARPERSISTENTOBJECT = new Guid("{261bd6e6-249c-4232-bb6f-84c2fbeef430}");
    // The object GUID under which a library's project information is found.
    static readonly Guid GUID_PROJECTINFOOBJECT = new Guid("{085AFE48-C5D8-4ea5-AB0D-2C6A6C07C7B4}");

    static int Main(string[] args)
    {
        var cmdLine = new CommandLine(args);
        if (cmdLine.GetOptionValue("profile") == null || cmdLine.Subjects.Length == 0)
        {
            Console.Error.WriteLine("Usage: ProjectWriter.exe --profile=<profile> [--device=<type>,<id>,<version>] [--persistent] <file>.project|<file>.library [<file>.st ...]");
            return 1;
        }
        try
        {
            new ComponentManager5().InitializePlugInCache(null, null, out _);
            ComponentManager.Singleton.ActiveProfileName = cmdLine.GetOptionValue("profile");
            ComponentManager.Singleton.CreateSystemInstances(null);
            try
            {
                var stPath = Path.GetFullPath(cmdLine.Subjects[0]);
                var project = SystemInstances.Engine.Projects.CreateProject(Path.GetDirectoryName(stPath), Path.GetFileName(stPath), new[] { ProjectAttributes.Primary });
                var om = SystemInstances.ObjectManager;
                Guid parentGuid = Guid.Empty;
                if (project.Library)
                    om.AddObject(project.Handle, Guid.Empty, GUID_PROJECTINFOOBJECT, CreateProjectInfo(project.Name), "Project Information");
                else
                {
                    var deviceFactory = (IObjectFactory2)om.ObjectFactoryManager.GetFactory(GUID_DEVICEOBJECTFACTORY);
                    string stDevice = cmdLine.GetOptionValue("device");
                    Guid deviceGuid = om.AddObject(project.Handle, Guid.Empty, Guid.NewGuid(), stDevice == null ? deviceFactory.Create() : deviceFactory.Create(stDevice.Split(',')), "Device");
                    parentGuid = om.AddObject(project.Handle, deviceGuid, Guid.NewGuid(), om.ObjectFactoryManager.GetFactory(GUID_APPLICATIONOBJECTFACTORY).Create(), "Application");
                    if (cmdLine.ContainsSwitch("persistent"))
                        om.AddObject(project.Handle, parentGuid, Guid.NewGuid(), (IObject)ComponentManager.Singleton.CreateInstance(GUID_VARPERSISTENTOBJECT), "PersistentVars");
                }
                foreach (var stFile in cmdLine.Subjects.Skip(1))
                    om.AddObject(project.Handle, parentGuid, Guid.NewGuid(), CreateObject(File.ReadAllText(stFile)), Path.GetFileNameWithoutExtension(stFile));
                om.AddObject(project.Handle, parentGuid, Guid.NewGuid(), om.ObjectFactoryManager.GetFactory(GUID_LIBMANOBJECTFACTORY).Create(), "Library Manager");
                project.Save();
            }
            finally { SystemInstances.Engine.Shutdown(); }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    /// <summary>What a library needs to be installed and built: title, version and company.</summary>
    static IObject CreateProjectInfo(string stTitle)
    {
        var info = new ProjectInfoObject();
        info.PutValue("Title", stTitle);
        info.PutValue("Version", new ExactVersion(new Version(1, 0, 0, 0)));
        info.PutValue("Company", "Example");
        return info;
    }

    /// <summary>A data type for a "TYPE ... END_TYPE" text; else a POU: its declaration is the text up to the last END_VAR
    /// line (the first line when there is none), the rest its implementation.</summary>
    static IObject CreateObject(string stText)
    {
        if (Regex.IsMatch(stText, @"^\s*TYPE\b"))
        {
            var dut = (IDUTObject)SystemInstances.ObjectManager.ObjectFactoryManager.GetFactory(GUID_DUTOBJECTFACTORY).Create();
            ((ITextVarDeclObject)dut.Interface).TextDocument = stText;
            return dut;
        }
        var lines = stText.Replace("\r\n", "\n").Split('\n');
        int nEnd = Math.Max(0, Array.FindLastIndex(lines, l => l.Trim() == "END_VAR"));
        return new POUObject(string.Join("\n", lines.Take(nEnd + 1)), string.Join("\n", lines.Skip(nEnd + 1)));
    }
}
