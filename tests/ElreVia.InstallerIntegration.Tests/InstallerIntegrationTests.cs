/*
 * Checks the host's installer integration end to end in the test process. Before the host starts,
 * the lazy setup writes a host option naming the installer assembly and builds a test package
 * repository: a zip holding a manifest plus this test assembly as its plug-in. Environment
 * variables then add that repository to the installer's configuration. Tests add an AxisObject,
 * whose type no loaded plug-in provides, and wait for the message the installer posts. Another
 * test saves and reopens a project and compares the inspection data read back from both copies.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using ELREVIA.InstallerIntegration.Data;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.POUObject;
using Xunit;

// The tests' own plug-in is not in the profile: no loaded plug-in provides its type. The test package of the
// installer's repository carries this assembly as its plug-in, so the installer finds the type there.
[assembly: PlugInGuid("{2F6B8D14-9A3C-4E57-B0D2-7C1E5A9F3B68}")]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A minimal object type that accepts every name, parent and child, has no embedded objects, and
/// reports 0 from CheckRelationships.
/// </summary>
[TypeGuid("{E4A7C1D9-5B2F-4A86-9C3E-1D8F6B2A4C75}")]
public class AxisObject : GenericObject2, IObject
{
    public IMetaObject MetaObject { get; set; }
    public Guid Namespace => Guid.Empty;
    public IEmbeddedObject[] EmbeddedObjects => null;
    public bool CheckName(string stName) => true;
    public bool AcceptsChildObject(Type childObjectType) => true;
    public bool AcceptsParentObject(IObject parentObject) => true;
    public int CheckRelationships(IObject parentObject, IObject[] childObjects) => 0;
}

public class InstallerIntegrationTests
{
    /// <summary>
    /// Holds the options tree (used as XDG_CONFIG_HOME), the package repository and the projects,
    /// new for each run.
    /// </summary>
    static readonly string s_dir = Path.Combine(Path.GetTempPath(), "installer-integration-tests", Guid.NewGuid().ToString());

    // The installer program is named by the host option; the test repository joins the installer's settings
    // through its environment (the configuration of the command-line program reads it).
    static readonly Lazy<IObjectManager> s_om = new Lazy<IObjectManager>(() =>
    {
        // Climbs five folders from the output folder and reuses the name of the output folder's
        // parent in the installer's own bin path.
        var stBin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
        var stInstaller = Path.Combine(stBin, "017_ELREVIA", "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net10.0", "ELREVIA.dll");
        Directory.CreateDirectory(Path.Combine(s_dir, "ELREVIA", "Options"));
        // One pipe-separated option line: key, name, type and value, where the value is the
        // installer path; it is written before the host is created below.
        File.WriteAllText(Path.Combine(s_dir, "ELREVIA", "Options", "HKLM.txt"), $"InstallerIntegration|InstallerPath|System.String|{stInstaller}\n");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", s_dir);
        var stPackage = Path.Combine(s_dir, "repo", "2001", "1.0.0", "2001.package");
        Directory.CreateDirectory(Path.GetDirectoryName(stPackage));
        // The package sits at repo/2001/1.0.0; its manifest supplies the id, version and name
        // "Motion Control" that the expected messages quote.
        using (var zip = ZipFile.Open(stPackage, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(zip.CreateEntry("package.manifest").Open()))
                w.Write("<Package><Id2>2001</Id2><Version>1.0.0</Version><Name>Motion Control</Name><Vendor>ACME</Vendor></Package>");
            zip.CreateEntryFromFile(typeof(AxisObject).Assembly.Location, "bin/Axis.plugin.dll");
        }
        // A double underscore separates configuration sections in .NET environment variables, so
        // these become Installer:PackageRepositories:Tests:Name/Path/Channel; the name gets a new
        // GUID on every run.
        foreach (var (k, v) in new[] { ("Name", "Tests" + Guid.NewGuid().ToString("N")), ("Path", Path.Combine(s_dir, "repo")), ("Channel", "stable") })
            Environment.SetEnvironmentVariable("Installer__PackageRepositories__Tests__" + k, v);

        var cm = new ComponentManager5();
        cm.InitializePlugInCache(AppDomain.CurrentDomain.BaseDirectory, null, out _);
        cm.ActiveProfileName = "InstallerIntegrationTests";
        cm.CreateSystemInstances(null);
        SystemInstances.Engine.Initialize();
        return SystemInstances.ObjectManager;
    });

    static IObjectManager OM => s_om.Value;

    static int NewProject() => OM.NewProject(Path.Combine(s_dir, Guid.NewGuid().ToString()));

    /// <summary>
    /// Polls every message category every 100 ms for up to two minutes and returns the first text
    /// with the given start; DoEvents pumps WinForms messages between polls, and a timeout throws
    /// with the awaited prefix.
    /// </summary>
    static string WaitForMessage(string stStart)
    {
        var storage = (IMessageStorage3)SystemInstances.MessageStorage;
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < TimeSpan.FromMinutes(2))
        {
            var found = storage.GetMessageCategories().SelectMany(storage.GetMessages).FirstOrDefault(m => m.Text.StartsWith(stStart));
            if (found != null)
                return found.Text;
            Application.DoEvents();
            Thread.Sleep(100);
        }
        throw new TimeoutException(stStart);
    }

    [Fact]
    public void AddingAnObjectOfAMissingTypePostsTheAddOnTheInstallerReports()
    {
        int h = NewProject();
        OM.AddObject(h, Guid.Empty, Guid.NewGuid(), new AxisObject(), "Axis");
        // The exact text is checked, including the id and version taken from the package manifest.
        Assert.Equal("The project needs the add-on 'Motion Control' (2001 1.0.0); install it with the installer.", WaitForMessage("The project needs"));
    }

    [Fact]
    public void RemovingTheObjectPostsTheRemoval()
    {
        int h = NewProject();
        var axis = OM.AddObject(h, Guid.Empty, Guid.NewGuid(), new AxisObject(), "Axis");
        // Waits for the "needs" message first, so the removal message comes from removing the
        // object.
        WaitForMessage("The project needs");
        OM.RemoveObject(h, axis);
        Assert.Equal("The project no longer needs the add-on 'Motion Control' (2001).", WaitForMessage("The project no longer needs"));
    }

    [Fact]
    public void InspectionDataIsReadBackEqualAfterSaveAndReopen()
    {
        int h = NewProject();
        OM.AddObject(h, Guid.Empty, Guid.NewGuid(), new POUObject("PROGRAM P", ""), "P");
        // Saves to a new file and loads it as a second project in another folder; the inspection
        // data of both handles is then compared.
        var stFile = Path.Combine(s_dir, Guid.NewGuid() + ".project");
        using (var stream = File.Create(stFile))
            OM.SaveProject(h, stream, stFile);
        int h2;
        using (var stream = File.OpenRead(stFile))
            h2 = OM.LoadProject(stream, stFile, Path.Combine(s_dir, Guid.NewGuid().ToString()));
        var serializer = new Serializer();
        var written = serializer.DeserializeFromAuxiliary(h);
        Assert.Equal("InstallerIntegrationTests", written.ProfileName);
        // Exactly one mandatory type must carry POUObject's type GUID.
        var pou = Assert.Single(written.MandatoryTypes, t => t.TypeGuid == TypeGuidAttribute.FromType(typeof(POUObject)).Guid);
        Assert.Equal("PELTELOR.ElreVia.PlugIns", pou.OwningPluginName);
        Assert.Equal(Xml(written), Xml(serializer.DeserializeFromAuxiliary(h2)));
        OM.CloseProject(h2);
        OM.CloseProject(h);
    }

    /// <summary>
    /// Serializes to XML text so two instances can be compared by content.
    /// </summary>
    static string Xml(ProjectInspectionData data)
    {
        var writer = new StringWriter();
        new XmlSerializer(typeof(ProjectInspectionData)).Serialize(writer, data);
        return writer.ToString();
    }
}
