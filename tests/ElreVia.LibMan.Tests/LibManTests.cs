/*
 * Hosts the library services in the test process: one component manager with the LibManTests
 * profile is built lazily on first use and shared by every test. Get looks up system instances by
 * interface name. WriteLibrary writes small library projects with project information for the
 * tests to install. The tests install, list, check and uninstall libraries in the host's first
 * repository and in a folder repository of their own. They also load a project's libraries and
 * placeholders through the loader and read back the library manager object's redirections and
 * messages.
 */
using System;
using System.IO;
using System.Linq;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.LibManObject;
using PELTELOR.ElreVia.ProjectInfoObject;
using Xunit;

// One host serves all tests; it is used from one thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LibManTests
{
    /// <summary>
    /// The bool only forces creation once. The plug-in cache is read from the test folder, then the
    /// profile is set and the system instances are created.
    /// </summary>
    static readonly Lazy<bool> s_host = new Lazy<bool>(() =>
    {
        var cm = new ComponentManager5();
        cm.InitializePlugInCache(AppDomain.CurrentDomain.BaseDirectory, null, out _);
        cm.ActiveProfileName = "LibManTests";
        cm.CreateSystemInstances(null);
        return true;
    });

    static T Get<T>() => Get<T>(typeof(T));
    /// <summary>
    /// Every accessor touches s_host first. itf lets a caller look up by interface but cast to the
    /// concrete class, as the placeholder test does with LibraryLoader.
    /// </summary>
    static T Get<T>(Type itf) { _ = s_host.Value; return (T)SystemInstances.Get(itf.FullName); }
    internal static IObjectManager OM => Get<IObjectManager>();
    internal static IEngine Engine { get { _ = s_host.Value; return SystemInstances.Engine; } }
    /// <summary>
    /// Repository 0 of the library manager, cast to the second interface for its install and check
    /// methods.
    /// </summary>
    static IManagedLibraryRepository2 Repository => (IManagedLibraryRepository2)Get<IManagedLibraryManager>().GetRepository(0);
    static readonly string s_stDir = Path.Combine(Path.GetTempPath(), "libman-tests", Guid.NewGuid().ToString());

    /// <summary>A library project file with its project information.</summary>
    static string WriteLibrary(string stTitle, string stVersion, string stFileName = null, bool bCompiled = false, string stCompany = "Acme")
    {
        var project = Engine.Projects.CreateProject(s_stDir, stFileName ?? $"{stTitle}-{stVersion}.library", new ProjectAttributes[0]);
        var info = new ProjectInfoObject();
        info.PutValue("Title", stTitle);
        info.PutValue("Version", new ExactVersion(new Version(stVersion)));
        // Passing null leaves Company unset, which the refusal test relies on.
        if (stCompany != null)
            info.PutValue("Company", stCompany);
        OM.AddObject(project.Handle, Guid.Empty, new Guid("{085AFE48-C5D8-4ea5-AB0D-2C6A6C07C7B4}"), info, "Project Information");
        // bCompiled adds a one-byte "__languagemodel" auxiliary entry, used by the test that
        // expects an unsigned compiled library to be refused.
        if (bCompiled)
            OM.PutAuxiliaryFileEntry(project.Handle, "__languagemodel", new MemoryStream(new byte[] { 1 }));
        // The project is saved and closed so the repository reads it from disk. The returned path
        // is what InstallLibrary takes.
        project.Save();
        project.Close();
        return project.Path;
    }

    [Fact]
    public void HostCreatesTheLibraryServices()
    {
        Assert.IsType<LibraryLoader>(Get<ILibraryLoader>());
        Assert.IsType<UnboundPlaceholderService>(Get<IUnboundPlaceholderService>());
        Assert.IsType<ManagedLibraryManager>(Get<IManagedLibraryManager>());
    }

    [Fact]
    public void InstallListCheckAndUninstallALibrary()
    {
        var repository = Repository;
        var library = repository.InstallLibrary(WriteLibrary("Util", "1.2.0.0"), () => false);
        // DisplayName has the form "Title, Version (Company)".
        Assert.Equal("Util, 1.2.0.0 (Acme)", library.DisplayName);
        Assert.True(File.Exists(repository.GetFilePath(library)));
        Assert.Contains(repository.GetAllLibraries(), l => l.DisplayName == library.DisplayName);
        Assert.True(repository.CheckAvailability(false));
        Assert.Equal(EConsistencyResult.Consistent, repository.CheckConsistency(out var messages));
        Assert.Empty(messages);
        // Installing the same title and version again returns null.
        Assert.Null(repository.InstallLibrary(WriteLibrary("Util", "1.2.0.0"), () => false));
        repository.UninstallLibrary(library);
        Assert.DoesNotContain(repository.GetAllLibraries(), l => l.DisplayName == library.DisplayName);
        // the cache the uninstall wrote is shorter than the one before, and still reads
        Assert.Equal(EConsistencyResult.Consistent, repository.CheckConsistency(out _));
    }

    [Fact]
    public void AnUnsignedCompiledLibraryIsRefused() =>
        Assert.Throws<ManagedLibraryNotVerifiedException>(() => Repository.InstallLibrary(WriteLibrary("Secret", "1.0.0.0", "Secret.compiled-library", true), () => true));

    [Fact]
    public void ALibraryWithoutCompanyIsRefusedAndItsProjectClosed()
    {
        string stPath = WriteLibrary("Anonymous", "1.0.0.0", stCompany: null);
        // Besides refusing, the install must close the project it opened to read the file.
        Assert.Throws<ManagedLibraryNoCompanyException>(() => Repository.InstallLibrary(stPath, () => true));
        Assert.DoesNotContain(Engine.Projects.Projects, p => p.Path == stPath);
    }

    [Fact]
    public void ACachedLibraryWhoseFileIsGoneIsSkippedAndTheLaterOnesStay()
    {
        // This folder repository is separate from the host's, so its cache holds only the two
        // libraries added here.
        string stRoot = Path.Combine(s_stDir, "Cached");
        var repository = new FolderManagedLibraryRepository("Cached", stRoot);
        repository.InstallLibrary(WriteLibrary("First", "1.0.0.0"), () => false);
        repository.InstallLibrary(WriteLibrary("Second", "1.0.0.0"), () => false);

        // the library listed first in the cache loses its file, its folder stays
        var cache = new System.Xml.XmlDocument();
        cache.Load(Path.Combine(stRoot, "cache.3-5-15-0"));
        // Library elements carry Path, relative to the repository root, and Title.
        var first = (System.Xml.XmlElement)cache.DocumentElement.GetElementsByTagName("Library")[0];
        // Only the files are deleted, so the library's folder stays behind.
        foreach (var stFile in Directory.GetFiles(Path.GetDirectoryName(Path.Combine(stRoot, first.GetAttribute("Path")))))
            File.Delete(stFile);

        var reloaded = new FolderManagedLibraryRepository("Cached", stRoot);
        // The test does not fix which library the cache lists first, so the expected survivor is
        // whichever title was not deleted.
        Assert.Equal(new[] { first.GetAttribute("Title") == "First" ? "Second" : "First" }, reloaded.GetAllLibraries().Select(l => l.Title));
    }

    [Fact]
    public void LibraryManagerResolvesPlaceholdersAndReportsAnUnavailableLibrary()
    {
        // Two Timers versions are installed so the placeholder has an older and a newer candidate.
        foreach (var stVersion in new[] { "1.0.0.0", "1.1.0.0" })
            Repository.InstallLibrary(WriteLibrary("Timers", stVersion), () => true);
        var basePath = Repository.GetFilePath(Repository.InstallLibrary(WriteLibrary("Base", "2.0.0.0"), () => true));
        var loader = Get<LibraryLoader>(typeof(ILibraryLoader));
        var project = Engine.Projects.CreateProject(s_stDir, "App.project", new[] { ProjectAttributes.Primary });
        int h = project.Handle;

        loader.LoadLibrary("Base, 2.0.0.0 (Acme)", h, Guid.Empty, false);
        // Given an explicit resolution, the loader returns that display name unchanged.
        Assert.Equal("Timers, 1.0.0.0 (Acme)", loader.LoadPlaceholderLibrary("Timers", "Timers, 1.0.0.0 (Acme)", h, Guid.Empty, loader.DefaultPlaceholderResolverTypeGuid, false));
        // Single fails unless the project holds exactly one LibManObject.
        var libManGuid = OM.GetAllObjects(h).Single(g => OM.GetMetaObjectStub(h, g).ObjectType == typeof(LibManObject));
        var libMan = (ILibManObject5)OM.GetObjectToRead(h, libManGuid).Object;
        // the unbound placeholder is redirected to the newest candidate
        Assert.Equal("Timers, 1.1.0.0 (Acme)", libMan.PlaceholderRedirection.GetRedirectedPlaceholderResolution("Timers"));
        Assert.Equal("Timers, 1.1.0.0 (Acme)", libMan.GetAllLibraries(false).OfType<IPlaceholderLibManItem>().Single().EffectiveResolution.DisplayName);

        var mo = OM.GetObjectToModify(h, libManGuid);
        ((ILibManObject)mo.Object).Add(((ILibManObject2)mo.Object).CreateManagedLibManItem("Missing, 1.0.0.0 (Acme)", -1));
        OM.SetObject(mo, true, null);
        project.Save();
        project.Close();

        // reopened as primary project: all its libraries are loaded, the missing one is reported
        var reopened = Engine.Projects.OpenProject(project.Path, new Guid[0]);
        // Reopening the project makes it the primary project again.
        Assert.Same(reopened, Engine.Projects.PrimaryProject);
        // Loading the project and its libraries leaves no undo steps behind.
        Assert.False(OM.GetUndoManager(reopened.Handle).CanUndo);
        // A handle of 0 or more means Base was loaded as its own project.
        Assert.True(loader.GetProjectHandle(basePath) >= 0);
        var messages = ((IMessageStorage3)SystemInstances.MessageStorage).GetMessages(LibManObjectMessageCategory.Singleton);
        // Only the missing library is reported. No message names Base, which did load.
        Assert.Contains(messages, m => m.Severity == Severity.Error && m.Text.Contains("Missing, 1.0.0.0 (Acme)"));
        Assert.DoesNotContain(messages, m => m.Text.Contains("Base"));
        reopened.Close();
    }
}
