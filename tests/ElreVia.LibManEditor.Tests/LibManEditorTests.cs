using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Options;
using PELTELOR.ElreVia.Core.Views;
using PELTELOR.ElreVia.LibManEditor.LibManCtrl;
using PELTELOR.ElreVia.LibManObject;
using PELTELOR.ElreVia.ProjectInfoObject;
using Xunit;

// One host serves all tests; it is used from one thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LibManEditorTests
{
    /// <summary>
    /// Repository root, project folder and target of the exported library and the screenshot, new
    /// for each run.
    /// </summary>
    internal static readonly string s_stDir = Path.Combine(Path.GetTempPath(), "libmaneditor-tests", Guid.NewGuid().ToString());
    /// <summary>
    /// Runs the host setup once; Engine reads it, so any use of Engine starts the host.
    /// </summary>
    static readonly Lazy<bool> s_host = new Lazy<bool>(() =>
    {
        var cm = new ComponentManager5();
        cm.InitializePlugInCache(AppDomain.CurrentDomain.BaseDirectory, null, out _);
        cm.ActiveProfileName = "LibManEditorTests";
        cm.CreateSystemInstances(null);
        ((IEngine9)SystemInstances.Engine).Initialize(null, null, new[] { "--repositoryRoot=" + s_stDir });
        // A frame is needed for OpenEditorView and for the main menu test.
        SystemInstances.Engine.Frame = cm.CreateInstance<IFrame>(new Guid("{F9E83065-701C-4cb4-90D4-DDC4C1FB8EB6}"));
        var repository = (IManagedLibraryRepository2)Get<IManagedLibraryManager>().GetRepository(0);
        foreach (var stVersion in new[] { "1.0.0.0", "1.1.0.0" })
            repository.InstallLibrary(WriteLibrary("Timers", stVersion), () => true);
        repository.InstallLibrary(WriteLibrary("Base", "2.0.0.0"), () => true);
        return true;
    });

    internal static IEngine Engine { get { _ = s_host.Value; return SystemInstances.Engine; } }
    static T Get<T>() => (T)SystemInstances.Get(typeof(T).FullName);
    static IObjectManager OM => SystemInstances.ObjectManager;
    static ICommandManager3 Commands => (ICommandManager3)Engine.CommandManager;
    /// <summary>
    /// Command GUIDs, named by what they are used for in the tests.
    /// </summary>
    static readonly Guid ADD = new Guid("{4F2952DF-747F-4c91-9F8D-46F87680FAA2}"), ADD_WITHOUT = new Guid("{2271EA68-3562-4F41-BD93-557FD37592D8}"),
        EXPORT = new Guid("{4FF87F84-9524-45E9-A19F-A6B3C55C59FA}"), PROPERTIES = new Guid("{074427AB-E05A-4680-92C4-86B069AE881C}"),
        PLACEHOLDERS = new Guid("{C8D936B4-32B6-47ca-BAFD-EAD29338DEB4}"), TRUST = new Guid("{8EAF44E7-F2AC-4CBE-BF6C-3FD93388F9D8}"),
        REPOSITORY = new Guid("{C748310A-0784-46c2-8475-0439C495869B}");

    /// <summary>
    /// Saves a non-primary project named "Title-Version.library" whose project information holds
    /// title, exact version and company, and returns its path for InstallLibrary.
    /// </summary>
    static string WriteLibrary(string stTitle, string stVersion)
    {
        var project = SystemInstances.Engine.Projects.CreateProject(s_stDir, $"{stTitle}-{stVersion}.library", new ProjectAttributes[0]);
        var info = new ProjectInfoObject();
        info.PutValue("Title", stTitle);
        info.PutValue("Version", new ExactVersion(new Version(stVersion)));
        info.PutValue("Company", "Acme");
        OM.AddObject(project.Handle, Guid.Empty, new Guid("{085AFE48-C5D8-4ea5-AB0D-2C6A6C07C7B4}"), info, "Project Information");
        project.Save();
        project.Close();
        return project.Path;
    }

    /// <summary>A new primary project with a library manager, opened in its editor in front.</summary>
    static LibManControl OpenLibraryManager()
    {
        // Closes any current primary project so that the new one becomes primary.
        Engine.Projects.PrimaryProject?.Close();
        var project = Engine.Projects.CreateProject(s_stDir, Guid.NewGuid() + ".project", new[] { ProjectAttributes.Primary });
        var guid = OM.AddObject(project.Handle, Guid.Empty, Guid.NewGuid(), new LibManObject(), "Library Manager");
        // Opens view 0 of the library manager; the cast assumes that editor is a LibManControl.
        return (LibManControl)Engine.Frame.OpenEditorView(project.Handle, guid, 0);
    }

    /// <summary>
    /// Placeholders become "#name=resolved display name" and other items just their name; ordering
    /// puts "#" entries before names.
    /// </summary>
    static string[] Items(LibManControl editor) => editor.GetLibManObject(false).GetAllLibraries(false)
        .Select(i => i is IPlaceholderLibManItem p ? $"#{p.PlaceholderName}={p.EffectiveResolution?.DisplayName}" : i.Name).OrderBy(s => s).ToArray();

    /// <summary>Runs the command while a timer answers the modal dialog it shows.</summary>
    static void Answer(Guid command, Action<Form> answer)
    {
        // A WinForms timer ticks on this thread while the command's modal dialog pumps messages.
        // On the first tick that finds a visible modal form, the timer stops so it answers only
        // once, runs the answer, and sets OK if the form is still open, which closes it. If no
        // batch arguments come back, an empty array is passed, and the timer is disposed even when
        // the command throws.
        var timer = new Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
            if (dialog == null) return;
            timer.Stop();
            answer(dialog);
            if (dialog.Visible) dialog.DialogResult = DialogResult.OK;
        };
        timer.Start();
        try { Commands.ExecuteCommand(command, Commands.CreateStandardCommandBatchArguments(command, false) ?? new string[0]); }
        finally { timer.Dispose(); }
    }

    /// <summary>
    /// Depth first: returns the control itself if it is a T, otherwise the first match among its
    /// children, or null.
    /// </summary>
    static T Find<T>(Control c) where T : Control => c as T ?? c.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(x => x != null);

    [Fact]
    public void AddInBatchFormIsOneUndoStepAndResolvesPlaceholders()
    {
        var editor = OpenLibraryManager();
        var undo = OM.GetUndoManager(editor.ProjectHandle);
        // Before the command, the last undo step is adding the library manager itself.
        Assert.Equal("Add 'Library Manager'", undo.NextUndoAction);
        Commands.ExecuteCommand(ADD, new[] { "--library", "Base, 2.0.0.0 (Acme)", "--placeholder", "Timers", "--defaultresolution", "Timers, 1.0.0.0 (Acme)" });
        // the unbound placeholder is redirected to the newest installed version
        Assert.Equal(new[] { "#Timers=Timers, 1.1.0.0 (Acme)", "Base, 2.0.0.0 (Acme)" }, Items(editor));
        // The editor's tree shows the same two entries.
        Assert.Equal(2, Find<TreeView>(editor).Nodes.Count);
        // all of it is one (compound) undo step
        Assert.Equal("", undo.NextUndoAction);
        // One Undo removes both the library and the placeholder and leaves the library manager in
        // place.
        undo.Undo();
        Assert.Equal("Add 'Library Manager'", undo.NextUndoAction);
        Assert.Empty(Items(editor));

        // the old form: library names and "#placeholder=default resolution"
        editor = OpenLibraryManager();
        Commands.ExecuteCommand(ADD, new[] { "Base, 2.0.0.0 (Acme)", "#Timers=Timers, 1.0.0.0 (Acme)" });
        Assert.Equal(new[] { "#Timers=Timers, 1.1.0.0 (Acme)", "Base, 2.0.0.0 (Acme)" }, Items(editor));
        // A library that is not installed makes ADD throw.
        Assert.Throws<ArgumentException>(() => Commands.ExecuteCommand(ADD, new[] { "Nope, 1.0.0.0 (Acme)" }));
    }

    [Fact]
    public void TheFramesMenuOffersTheCommandsOfTheEditorInFront()
    {
        OpenLibraryManager();
        // The form must be shown so that dropping the menu down updates which items are available;
        // only available items are compared.
        Engine.Frame.Form.Show();
        var menu = (ToolStripMenuItem)Engine.Frame.Form.MainMenuStrip.Items[0];
        menu.ShowDropDown();
        var items = menu.DropDownItems.Cast<ToolStripItem>().Where(i => i.Available).Select(i => i.Text).ToArray();
        menu.HideDropDown();
        Assert.Equal(new[] { "Add Library...", "Export Library...", "Extract Archive...", "Library Repository...", "Placeholders...", "Properties...", "Save Archive..." }, items.OrderBy(s => s));
    }

    [Fact]
    public void AMissingLibraryArgumentGivesTheCommandsError()
    {
        OpenLibraryManager();
        Assert.Throws<BatchTooFewArgumentsException>(() => Commands.ExecuteCommand(ADD, new string[0]));
        // A trailing "--library" with no value is rejected, and the message names that option.
        var e = Assert.Throws<BatchInvalidArgumentException>(() => Commands.ExecuteCommand(ADD, new[] { "--library", "Base, 2.0.0.0 (Acme)", "--library" }));
        Assert.Contains("'--library'", e.Message);
    }

    [Fact]
    public void AddWithoutPlaceholderOnlyWhenTheOptionAllowsIt()
    {
        var editor = OpenLibraryManager();
        // The command's visibility depends on this HKLM option; the finally sets it back to null
        // so later tests see the command hidden again.
        var key = Get<IOptionStorage>().GetRootKey(OptionRoot.HKLM).CreateSubKey("LibManEditor");
        Assert.False(Commands.IsCommandVisible(ADD_WITHOUT, false));
        key["ShowAddLibrariesWithoutPlaceholdersCommand"] = true;
        try
        {
            Assert.True(Commands.IsCommandVisible(ADD_WITHOUT, false));
            Answer(ADD_WITHOUT, d => Find<ListBox>(d).SelectedItem = "Timers, 1.0.0.0 (Acme)");
            Assert.Equal(new[] { "Timers, 1.0.0.0 (Acme)" }, Items(editor));
        }
        finally { key["ShowAddLibrariesWithoutPlaceholdersCommand"] = null; }
    }

    [Fact]
    public void ExportPropertiesAndPlaceholdersOfTheSelectedLibrary()
    {
        var editor = OpenLibraryManager();
        // PLACEHOLDERS stays disabled until a library is added, and EXPORT until a tree node is
        // selected.
        Assert.False(Commands.GetCommandEnabled(PLACEHOLDERS));
        Answer(ADD, d => Find<ListBox>(d).SelectedItem = "Timers, 1.1.0.0 (Acme)");
        Assert.True(Commands.GetCommandEnabled(PLACEHOLDERS));
        Assert.False(Commands.GetCommandEnabled(EXPORT));
        Find<TreeView>(editor).SelectedNode = Find<TreeView>(editor).Nodes[0];

        var stTarget = Path.Combine(s_stDir, "exported.library");
        Answer(EXPORT, d => Find<TextBox>(d).Text = stTarget);
        Assert.True(File.Exists(stTarget));
        string[] rows = null;
        Answer(PROPERTIES, d => rows = Find<ListView>(d).Items.Cast<ListViewItem>().Select(i => i.Text + "=" + i.SubItems[1].Text).ToArray());
        // The second row is skipped and the remaining four are compared in order.
        Assert.Equal(new[] { "Name=Timers", "Library=Timers, 1.1.0.0 (Acme)", "Company=Acme", "Version=1.1.0.0" }, rows.Where((r, i) => i != 1));
        Answer(PLACEHOLDERS, d => rows = Find<ListView>(d).Items.Cast<ListViewItem>().Select(i => i.Text + "=" + i.SubItems[1].Text).ToArray());
        Assert.Equal(new[] { "Timers=Timers, 1.1.0.0 (Acme)" }, rows);
    }

    [Fact]
    public void AnUnsignedLibrarysCertificateCannotBeTrusted()
    {
        var editor = OpenLibraryManager();
        Commands.ExecuteCommand(ADD, new[] { "--library", "Base, 2.0.0.0 (Acme)" });
        Find<TreeView>(editor).SelectedNode = Find<TreeView>(editor).Nodes[0];
        // Base is written unsigned, so trusting its certificate is disabled, hidden, and throws
        // when run.
        Assert.False(Commands.GetCommandEnabled(TRUST));
        Assert.False(Commands.IsCommandVisible(TRUST, true));
        Assert.Throws<InvalidOperationException>(() => Commands.ExecuteCommand(TRUST, new string[0]));
    }

    [Fact]
    public void LibraryRepositoryDialogListsTheInstalledLibraries()
    {
        // Starts the host before Answer starts its timer.
        _ = Engine;
        string[] libraries = null;
        Answer(REPOSITORY, d =>
        {
            // The children of the first root node are the installed libraries.
            libraries = Find<TreeView>(d).Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
            // a screenshot of the dialog as the user sees it
            using (var bitmap = new System.Drawing.Bitmap(d.Width, d.Height))
            using (var g = System.Drawing.Graphics.FromImage(bitmap))
            {
                // Copies the screen area under the dialog, so the picture is what is shown on
                // screen.
                g.CopyFromScreen(d.Location, System.Drawing.Point.Empty, d.Size);
                bitmap.Save(Path.Combine(s_stDir, "LibraryRepositoryDialog.png"));
            }
        });
        Assert.Equal(new[] { "Base, 2.0.0.0 (Acme)", "Timers, 1.0.0.0 (Acme)", "Timers, 1.1.0.0 (Acme)" }, libraries.OrderBy(s => s));
    }

    [Fact]
    public void TheRunningIDEHasTheCommandsButNotWithoutItsFrame()
    {
        // Reaches the IDE executable of the same build configuration, five folders up, in its
        // net48 output.
        var stExe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..",
            "023_PELTELORElreViaMain", "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48", "ElreVia.exe"));
        // Runs the IDE through mono without UI; a command that needs the UI must fail with exit
        // code 1 and an error on stderr, which is read to the end before waiting.
        using (var p = Process.Start(new ProcessStartInfo("mono", $"\"{stExe}\" --noUI --profile=ELREVIA \"--executecommand=installation libraryrepository\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
        {
            var stderr = p.StandardError.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(1, p.ExitCode);
            Assert.Contains("'installation libraryrepository' can only be run interactively", stderr);
        }
    }
}
