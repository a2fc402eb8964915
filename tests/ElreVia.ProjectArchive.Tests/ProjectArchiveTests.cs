/*
 * Tests project archives. Each test starts the component system once and installs a throwaway
 * device description into the device repository. It then makes a primary project holding a device
 * of that type and archives it into a memory stream through the archive service. The resulting zip
 * is read directly, loaded back through the service, extracted with a scripted overwrite handler
 * or, for compact archives, reloaded as a project. Each test instance works in its own temp
 * folder, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Device;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.ProjectArchive;
using Xunit;

[assembly: PlugInGuid("{8F2A6C41-3B5D-4E7A-9C18-D0E4F6A2B735}")]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProjectArchiveTests : IDisposable
{
    /// <summary>
    /// The first GUID selects the archive service and the second the device-description category;
    /// the category GUID, lower-cased and in braces, is also the zip folder of device entries.
    /// </summary>
    static readonly Guid ServiceGuid = new Guid("{F23B52AD-F5EC-4785-BC13-F1FB7F998DB5}"), DeviceCategoryGuid = new Guid("{0C63867F-2B92-4c54-9F06-A94C6A675069}");
    /// <summary>
    /// Keeps the component manager itself, since the service, category and device factory are all
    /// created from it.
    /// </summary>
    static readonly Lazy<ComponentManager> s_cm = new Lazy<ComponentManager>(() =>
    {
        var cm = new ComponentManager5();
        cm.InitializePlugInCache(AppDomain.CurrentDomain.BaseDirectory, null, out _);
        cm.ActiveProfileName = "ProjectArchiveTests";
        cm.CreateSystemInstances(null);
        return cm;
    });
    static IObjectManager OM => SystemInstances.ObjectManager;
    static IDeviceRepository Devices => (IDeviceRepository)SystemInstances.Get(typeof(IDeviceRepository).FullName);
    static IObjectFactory2 DeviceFactory => s_cm.Value.CreateInstance<IObjectFactory2>(TypeGuidAttribute.FromType(typeof(DeviceObjectFactory)).Guid);
    static IProjectArchiveService5 Service => s_cm.Value.CreateInstance<IProjectArchiveService5>(ServiceGuid);
    /// <summary>
    /// Unique per test instance, as xUnit makes a new instance for each test; Dispose removes the
    /// folder with all its contents.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "archive-tests", Guid.NewGuid().ToString());
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Records each overwrite prompt as the current category name and the bare file name, and
    /// answers every one with Answer. Any error prompt fails the test by throwing its message.
    /// </summary>
    class Handler : IExtractProjectArchiveNotifyHandler2
    {
        public PromptOverwriteResult Answer;
        public string Category;
        public readonly List<string> Prompts = new List<string>();
        public PromptOverwriteResult PromptOverwrite(string stFileName, string stDetails) { Prompts.Add(Category + ": " + Path.GetFileName(stFileName)); return Answer; }
        public PromptErrorResult PromptError(string stFileName, string stMessage) => throw new Exception(stMessage);
        public void SetCurrentCategory(string stCategoryName) => Category = stCategoryName;
        public void Finish() { }
    }

    /// <summary>A project "Plant" with one installed device (plus the given other objects) as the primary project.</summary>
    (IProject, IProjectArchiveItem) NewProject(string stDeviceName, params IObject[] others)
    {
        _ = s_cm.Value;
        // The device id is a fresh GUID without dashes, so each call installs a distinct device
        // even when device names repeat.
        string stId = Guid.NewGuid().ToString("N"), stDescDir = Path.Combine(_dir, "desc");
        Directory.CreateDirectory(stDescDir);
        File.WriteAllText(Path.Combine(stDescDir, "device.xml"), $"<DeviceDescription><DeviceIdentification><Type>4096</Type><Id>{stId}</Id><Version>1.0.0.0</Version></DeviceIdentification><DeviceInfo><Name>{stDeviceName}</Name></DeviceInfo></DeviceDescription>");
        File.WriteAllText(Path.Combine(stDescDir, "device.txt"), "original");
        Devices.ImportDeviceNoSaveDeviceCache(Path.Combine(stDescDir, "device.xml"), null);
        Devices.SaveDeviceCache();
        var project = SystemInstances.Engine.Projects.CreateProject(_dir, "Plant.project", new[] { ProjectAttributes.Primary });
        // The factory takes type, id and version as strings matching the description written
        // above.
        OM.AddObject(project.Handle, Guid.Empty, Guid.NewGuid(), DeviceFactory.Create(new[] { "4096", stId, "1.0.0.0" }), "PLC");
        foreach (var obj in others)
            OM.AddObject(project.Handle, Guid.Empty, Guid.NewGuid(), obj, "Other" + OM.GetAllObjects(project.Handle).Length);
        var category = s_cm.Value.CreateInstance<IProjectArchiveCategory>(DeviceCategoryGuid);
        // Exactly one item id of the category must contain the device id, or Single throws.
        string stItemId = category.GetArchiveItemIds(project.Handle).Single(i => i.Contains(stId));
        return (project, new Item { Category = category, Id = stItemId });
    }

    class Item : IProjectArchiveItem { public IProjectArchiveCategory Category { get; set; } public string Id { get; set; } }

    /// <summary>
    /// Archives the project with the device item, one additional file and a comment. It returns a
    /// new stream over the written bytes, which starts at position 0 and is separate from the
    /// written stream.
    /// </summary>
    MemoryStream CreateArchive(out IProjectArchiveItem item, string stDeviceName = "Test PLC")
    {
        var (project, deviceItem) = NewProject(stDeviceName);
        item = deviceItem;
        string stNotes = Path.Combine(_dir, "notes.txt");
        File.WriteAllText(stNotes, "archived notes");
        var archive = new MemoryStream();
        Assert.True(Service.CreateArchiveFile(project.Handle, true, new[] { item }, new[] { stNotes }, "Für die Inbetriebnahme", archive));
        return new MemoryStream(archive.ToArray());
    }

    [Fact]
    public void CreatesAnArchiveWithProjectDeviceAdditionalFileAndComment()
    {
        var archive = CreateArchive(out var item);
        var names = new ZipFile(archive).Cast<ZipEntry>().Select(e => e.Name).ToList();
        // Entry order: the project, the device item under its category folder, the additional
        // file, then the comment entry.
        Assert.Equal(new[] { "Plant.project", "{0c63867f-2b92-4c54-9f06-a94c6a675069}/" + item.Id, "Additional Files/notes.txt", "COMMENT" }, names);
    }

    [Fact]
    public void LoadsAnArchiveAndListsItsItems()
    {
        Service.LoadArchiveFile(CreateArchive(out var item), out var stProject, out var items, out var files, out var stComment);
        Assert.Equal("Plant.project", stProject);
        Assert.Equal(item.Id, items.Single().Id);
        Assert.Equal("Device descriptions", items.Single().Category.Name);
        // Additional files are listed by bare name, without the "Additional Files/" folder.
        Assert.Equal(new[] { "notes.txt" }, files);
        Assert.Equal("Für die Inbetriebnahme", stComment);
    }

    [Fact]
    public void ExtractsIntoANewFolderAndHonoursTheOverwriteAnswers()
    {
        var archive = CreateArchive(out var item);
        Service.LoadArchiveFile(archive, out _, out var items, out _, out _);
        // The project's folder does not exist yet, so the first extraction has to create it.
        string stTarget = Path.Combine(_dir, "extracted"), stNotes = Path.Combine(stTarget, "notes.txt"), stProject = Path.Combine(_dir, "project", "Plant.project");
        Directory.CreateDirectory(stTarget);
        File.WriteAllText(stNotes, "local notes");
        // Both the local notes file and the installed side file now differ from the archived
        // content, so each answer shows in the files afterwards.
        string stInstalled = Path.Combine(InstalledFolder(item), "device.txt");
        File.WriteAllText(stInstalled, "changed");
        var files = new Dictionary<string, string> { { "notes.txt", stNotes } };
        var handler = new Handler { Answer = PromptOverwriteResult.DontOverwrite };

        Assert.True(Service.ExtractArchiveFile(new MemoryStream(archive.ToArray()), stProject, items, files, handler));
        Assert.True(File.Exists(stProject));
        // With DontOverwrite, only the existing files are prompted, in category order. The project
        // file does not exist yet and is written without a prompt.
        Assert.Equal(new[] { "Device descriptions: Test PLC", "Additional Files: notes.txt" }, handler.Prompts);
        Assert.Equal("local notes", File.ReadAllText(stNotes));
        Assert.Equal("changed", File.ReadAllText(stInstalled));

        handler.Answer = PromptOverwriteResult.Overwrite;
        Assert.True(Service.ExtractArchiveFile(new MemoryStream(archive.ToArray()), stProject, items, files, handler));
        // The second run finds the project written by the first run, so its prompt is the third
        // entry, and Overwrite restores both archived contents.
        Assert.Equal("Project: Plant.project", handler.Prompts[2]);
        Assert.Equal("archived notes", File.ReadAllText(stNotes));
        Assert.Equal("original", File.ReadAllText(stInstalled));
    }

    /// <summary>The installed device's folder in the repository (the item id's second field is the device id).</summary>
    static string InstalledFolder(IProjectArchiveItem item) =>
        Directory.GetDirectories(new Uri(Devices.Sources[0].LocationUrl).LocalPath, "*", SearchOption.AllDirectories)
            .Single(d => d.Contains(item.Id.Split(new[] { "     " }, StringSplitOptions.None)[1]) && File.Exists(Path.Combine(d, "device.xml")));

    [Fact]
    public void CompactArchiveHoldsTheProjectWithoutTheRemovedObjects()
    {
        // This second device object, built with no arguments, becomes Other1; after the compact
        // archive is reloaded, only the PLC object remains.
        var removed = DeviceFactory.Create();
        var (project, item) = NewProject("Compact PLC", removed);
        var guids = OM.GetAllObjects(project.Handle);
        Guid plc = guids.Single(g => OM.GetMetaObjectStub(project.Handle, g).Name == "PLC"), other = guids.Single(g => g != plc);
        var archive = new MemoryStream();
        Assert.True(Service.CreateCompactPlcArchiveFile(project.Handle, plc, new List<Guid> { plc, other }, true, new[] { item }, null, archive));

        var zip = new ZipFile(new MemoryStream(archive.ToArray()));
        Assert.Equal(new[] { "Plant.project", "{0c63867f-2b92-4c54-9f06-a94c6a675069}/" + item.Id }, zip.Cast<ZipEntry>().Select(e => e.Name));
        var projectStream = new MemoryStream();
        zip.GetInputStream(zip.GetEntry("Plant.project")).CopyTo(projectStream);
        projectStream.Position = 0;
        // Loads the archived project from the copied entry stream into its own folder; the
        // assertion after it shows the live project still has both objects.
        int h = OM.LoadProject(projectStream, "temp", Path.Combine(_dir, "loaded"));
        Assert.Equal(new[] { plc }, OM.GetAllObjects(h));
        Assert.Equal(2, OM.GetAllObjects(project.Handle).Length);
    }

    [Fact]
    public void ItemIdsWithSlashAndPercentSurviveTheArchive()
    {
        // Uses a device name with a slash, a percent sign and a backslash; the item id loaded from
        // the zip must equal the one archived.
        Service.LoadArchiveFile(CreateArchive(out var item, "PLC 50%/A\\B"), out _, out var items, out _, out _);
        Assert.Equal(item.Id, items.Single().Id);
    }
}
