/*
 * Hosts the object manager in the test process through a lazily built component manager with the
 * ObjectManagerTests profile, shared by every test. TextObject is the object type the tests add:
 * it stores one string and accepts any parent or child. Each test opens a new project in its own
 * temporary folder, works on it through the object manager, its undo manager or its project
 * structure, and closes it. The tests cover unique names, moves, undo and redo with the dirty
 * flag, compound actions, saving and loading with auxiliary entries and passwords, and copying and
 * pasting.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using Xunit;

[assembly: PlugInGuid("{0E7C5A13-2B4D-4F6E-8A9C-1D3E5F7A9B24}")]
// One object manager serves all tests; it is used from one thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A plain object type of these tests' plug-in: its text is archived, children are accepted.
[TypeGuid("{A1B2C3D4-1111-4222-8333-944455566677}")]
public class TextObject : GenericObject2, IObject
{
    /// <summary>
    /// The text is saved under "Text" and copied on duplication, which is what the save and paste
    /// tests read back.
    /// </summary>
    [DefaultSerialization("Text")] [DefaultDuplication(DuplicationMethod.Copy)] string _stText;
    public TextObject() { }
    public TextObject(string stText) { _stText = stText; }
    public string Text => _stText;
    public IMetaObject MetaObject { get; set; }
    /// <summary>
    /// This fixed namespace is the one passed to GetUniqueName when asking for a free name.
    /// </summary>
    public Guid Namespace => new Guid("{5E0F1A2B-3C4D-4E5F-8A6B-7C8D9E0F1A2B}");
    public IEmbeddedObject[] EmbeddedObjects => null;
    /// <summary>
    /// Only an empty name is rejected.
    /// </summary>
    public bool CheckName(string stName) => stName.Length > 0;
    public bool AcceptsChildObject(Type childObjectType) => true;
    public bool AcceptsParentObject(IObject parentObject) => true;
    public int CheckRelationships(IObject parentObject, IObject[] childObjects) => 0;
}

public class ObjectManagerTests
{
    static readonly Lazy<IObjectManager> s_om = new Lazy<IObjectManager>(() =>
    {
        var cm = new ComponentManager5();
        cm.InitializePlugInCache(AppDomain.CurrentDomain.BaseDirectory, null, out _);
        cm.ActiveProfileName = "ObjectManagerTests";
        cm.CreateSystemInstances(null);
        return SystemInstances.ObjectManager;
    });

    internal static IObjectManager OM => s_om.Value;

    /// <summary>
    /// Each project gets a GUID-named folder, so projects from different tests never share one.
    /// </summary>
    internal static int NewProject() => OM.NewProject(Path.Combine(Path.GetTempPath(), "om-tests", Guid.NewGuid().ToString()));

    /// <summary>
    /// Each object gets a fresh GUID, and that GUID is returned so tests can refer to the object
    /// later.
    /// </summary>
    static Guid Add(int h, Guid parent, string stName, string stText = "x") => OM.AddObject(h, parent, Guid.NewGuid(), new TextObject(stText), stName);

    /// <summary>
    /// Sorted so the comparison does not depend on the order GetAllObjects returns.
    /// </summary>
    static string[] Names(int h) => OM.GetAllObjects(h).Select(g => OM.GetMetaObjectStub(h, g).Name).OrderBy(n => n).ToArray();

    [Fact]
    public void HostCreatesTheObjectManagerAsSystemInstance() =>
        Assert.Equal("PELTELOR.ElreVia.ObjectManager.ObjectManager", OM.GetType().FullName);

    [Fact]
    public void AddRenameMoveRemoveWithUniqueNamesUndoAndRedo()
    {
        int h = NewProject();
        var undo = OM.GetUndoManager(h);
        Assert.False(undo.Dirty);
        var a = Add(h, Guid.Empty, "A");
        // "A" is taken, so the proposal is "A_1", and conflict names the object holding "A".
        Assert.Equal("A_1", OM.GetUniqueName(h, Guid.Empty, new TextObject().Namespace, "A", out var conflict));
        Assert.Equal(a, conflict);
        Assert.Throws<ObjectNameNotUniqueException2>(() => Add(h, Guid.Empty, "A"));
        var b = Add(h, Guid.Empty, "B");
        OM.RenameObject(h, b, "C");
        OM.MoveObject(h, b, a, -1);
        Assert.Equal(a, OM.GetMetaObjectStub(h, b).ParentObjectGuid);
        Assert.Equal(new[] { b }, OM.GetMetaObjectStub(h, a).SubObjectGuids);
        // Removing A also removes B, now its child, so the project is empty.
        OM.RemoveObject(h, a);
        Assert.Empty(OM.GetAllObjects(h));
        Assert.True(undo.Dirty);

        // There are five steps: add A, add B, rename B to C, move B under A, remove A. The first
        // undo restores both A and C, still parent and child.
        undo.Undo();
        Assert.Equal(new[] { "A", "C" }, Names(h));
        Assert.Equal(a, OM.GetMetaObjectStub(h, b).ParentObjectGuid);
        Assert.Equal("A.C", OM.GetFullName(h, b));
        undo.Undo();
        Assert.Equal(Guid.Empty, OM.GetMetaObjectStub(h, b).ParentObjectGuid);
        undo.Undo();
        Assert.Equal(new[] { "A", "B" }, Names(h));
        // After four undos only A is left, and saving here marks this state as clean.
        undo.Undo();
        Assert.Equal(new[] { "A" }, Names(h));
        OM.SaveProject(h, new MemoryStream(), "p");
        Assert.False(undo.Dirty);
        // Undoing past the save point makes the project dirty, and redoing back to it makes it
        // clean again.
        undo.Undo();
        Assert.Empty(OM.GetAllObjects(h));
        Assert.True(undo.Dirty);
        undo.Redo();
        Assert.False(undo.Dirty);
        // Redoing add, rename and move brings B back as C under A. The last redo removes both
        // again and leaves nothing to redo.
        undo.Redo(); undo.Redo(); undo.Redo();
        Assert.Equal(a, OM.GetMetaObjectStub(h, b).ParentObjectGuid);
        Assert.Equal("C", OM.GetMetaObjectStub(h, b).Name);
        undo.Redo();
        Assert.Empty(OM.GetAllObjects(h));
        Assert.False(undo.CanRedo);
        OM.CloseProject(h);
    }

    [Fact]
    public void ARefusedMoveLeavesNoUndoStep()
    {
        int h = NewProject();
        var a = Add(h, Guid.Empty, "A");
        var b = Add(h, a, "B");
        // Moving A below its own child B is refused.
        Assert.Throws<ChildObjectIsAncestorException>(() => OM.MoveObject(h, a, b, -1));
        // Only the two additions are on the undo stack, so the refused move recorded nothing.
        Assert.Equal(2, ((IUndoManager2)OM.GetUndoManager(h)).UndoActions.Length);
        OM.CloseProject(h);
    }

    [Fact]
    public void AddSeveralObjectsThroughTheProjectStructureAsOneUndoStep()
    {
        int h = NewProject();
        var ps = (IProjectStructure9)OM.GetProjectStructure(h);
        var child = ps.CreateVirtualPSNode(Guid.NewGuid(), typeof(TextObject), "Child", new IVirtualPSNode[0], new TextObject("c"), new IObjectProperty[0]);
        var root = ps.CreateVirtualPSNode(Guid.NewGuid(), typeof(TextObject), "Root", new[] { child }, new TextObject("r"), new IObjectProperty[0]);
        // The whole tree, Root with Child, is added in one call.
        var results = ps.AddMultipleObjects(new[] { ps.CreateVirtualPSRoot<IVirtualPSNode>(null, root) }, (ObjectAdditionProgressHandler<IVirtualPSNode>)null).ToList();
        Assert.All(results, r => Assert.Null(r.ExceptionDuringAddition));
        var rootNode = ps.FindNode(root.ObjectGuid, false);
        Assert.Equal(new[] { "Child" }, rootNode.GetNodes().Select(n => n.GetName(false)));
        // One undo removes both objects, which shows the call was a single step.
        OM.GetUndoManager(h).Undo();
        Assert.Empty(OM.GetAllObjects(h));
        OM.CloseProject(h);
    }

    [Fact]
    public void AnObjectAddedAndRemovedInOneCompoundActionIsReportedAsOneChange()
    {
        int h = NewProject();
        var ps = OM.GetProjectStructure(h);
        var reported = new System.Collections.Generic.List<IPSChange>();
        ps.Changed += (s, e) => reported.AddRange(e.Changes);
        var undo = OM.GetUndoManager(h);
        undo.BeginCompoundAction("add and remove");
        OM.RemoveObject(h, Add(h, Guid.Empty, "A"));
        undo.EndCompoundAction();
        // Adding and removing inside one compound action produce a single reported change.
        Assert.Single(reported);
        Assert.Empty(OM.GetAllObjects(h));
        OM.CloseProject(h);
    }

    [Fact]
    public void ClearingTheHistoryInsideACompoundActionKeepsTheActionOpen()
    {
        int h = NewProject();
        var undo = OM.GetUndoManager(h);
        undo.BeginCompoundAction("two objects");
        Add(h, Guid.Empty, "A");
        // Clear drops A's addition from history, but the compound action started before it stays
        // open and records B.
        undo.Clear();
        Add(h, Guid.Empty, "B");
        undo.EndCompoundAction();
        // One action remains, under the compound's name. Undoing it removes only B.
        Assert.Equal(new[] { "two objects" }, ((IUndoManager2)undo).UndoActions);
        undo.Undo();
        Assert.Equal(new[] { "A" }, Names(h));
        OM.CloseProject(h);
    }

    /// <summary>
    /// prepare runs on the source project before saving, for example to enable encryption. The file
    /// is loaded into a new handle while a prompt handler answers with stPassword. The finally
    /// block unhooks the handler and deletes the file even when loading throws.
    /// </summary>
    static int SaveAndOpen(int h, Action<int> prepare, string stPassword)
    {
        prepare?.Invoke(h);
        var stFile = Path.Combine(Path.GetTempPath(), "om-tests", Guid.NewGuid() + ".project");
        using (var stream = new FileStream(stFile, FileMode.Create, FileAccess.ReadWrite))
            OM.SaveProject(h, stream, stFile);
        EventHandler<PromptEncryptionPasswordEventArgs> prompt = (s, e) => e.Password = stPassword;
        OM.PromptEncryptionPassword += prompt;
        try
        {
            using (var stream = File.OpenRead(stFile))
                return OM.LoadProject(stream, stFile, Path.Combine(Path.GetTempPath(), "om-tests", Guid.NewGuid().ToString()));
        }
        finally { OM.PromptEncryptionPassword -= prompt; File.Delete(stFile); }
    }

    [Fact]
    public void SaveAndOpenAProjectFileWithObjectsAndAuxiliaryEntries()
    {
        int h = NewProject();
        var a = Add(h, Guid.Empty, "A", "alpha");
        var b = Add(h, a, "B", "beta");
        // An auxiliary entry saved with the project must come back byte for byte.
        OM.PutAuxiliaryFileEntry(h, "Notes", new MemoryStream(new byte[] { 1, 2, 3 }));
        int h2 = SaveAndOpen(h, null, null);
        Assert.Equal(new[] { "A", "B" }, Names(h2));
        Assert.Equal("beta", ((TextObject)OM.GetObjectToRead(h2, b).Object).Text);
        Assert.Equal(a, OM.GetMetaObjectStub(h2, b).ParentObjectGuid);
        var aux = new MemoryStream();
        OM.GetAuxiliaryFileEntry(h2, "Notes", aux);
        Assert.Equal(new byte[] { 1, 2, 3 }, aux.ToArray());
        OM.CloseProject(h2);
        OM.CloseProject(h);
    }

    [Fact]
    public void PasswordProtectedProjectOpensOnlyWithItsPassword()
    {
        int h = NewProject();
        var a = Add(h, Guid.Empty, "Secret", "hidden");
        // Encryption stays enabled on h, so the later saves below write password-protected files
        // too.
        int h2 = SaveAndOpen(h, p => OM.EnableEncryption(p, "pw"), "pw");
        Assert.Equal("hidden", ((TextObject)OM.GetObjectToRead(h2, a).Object).Text);
        Assert.Throws<WrongEncryptionPasswordException>(() => SaveAndOpen(h, null, "wrong"));
        // With a null password the load counts as cancelled, not as a wrong password.
        Assert.Throws<CancelledByUserException>(() => SaveAndOpen(h, null, null));
        OM.CloseProject(h2);
        OM.CloseProject(h);
    }

    [Fact]
    public void DongleEncryptedProjectIsRefusedWithoutDongle()
    {
        var stream = new MemoryStream();
        // A 56-byte stream that starts with this GUID must be refused before any object is read.
        stream.Write(new Guid("{A18D0139-2E39-4019-9AF6-5202425B6D87}").ToByteArray(), 0, 16);
        stream.Write(new byte[40], 0, 40);
        stream.Position = 0;
        Assert.Throws<DongleRequiredException>(() => OM.LoadProject(stream, "d.project", Path.Combine(Path.GetTempPath(), "om-tests", Guid.NewGuid().ToString())));
    }

    [Fact]
    public void CopyAndPasteObjectsThroughTheProjectStructure()
    {
        int h = NewProject();
        var a = Add(h, Guid.Empty, "A", "alpha");
        Add(h, a, "B", "beta");
        var ps = OM.GetProjectStructure(h);
        var clipboard = new MemoryStream();
        ps.CopyToStream(new[] { ps.FindNode(a, false) }, clipboard, true);
        clipboard.Position = 0;
        Assert.True(ps.CanPasteFromStream(clipboard));
        ps.PasteFromStream(clipboard, null, null);
        // The pasted copy of A is renamed A_1, while its child keeps the name B because it sits
        // under a different parent.
        Assert.Equal(new[] { "A", "A_1", "B", "B" }, Names(h));
        var copy = OM.GetAllObjects(h).Single(g => OM.GetMetaObjectStub(h, g).Name == "A_1");
        Assert.Equal("beta", ((TextObject)OM.GetObjectToRead(h, OM.GetMetaObjectStub(h, copy).SubObjectGuids.Single()).Object).Text);
        // One undo removes the whole pasted copy.
        OM.GetUndoManager(h).Undo();
        Assert.Equal(new[] { "A", "B" }, Names(h));
        OM.CloseProject(h);
    }
}
