/*
 * Tests the persistent global variable list in the host shared with LibManTests, reached through
 * its OM and Engine. Each test builds a new primary project: a device at the root, an application
 * "App" under it, and under that a persistent list whose declaration text is set before it is
 * added. Checks read the generated language model text, or the stored persistent entries that
 * Stored formats as text. The gap test swaps in a message service that records message keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELTELOR.ElreVia.ApplicationObject;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.GVLObject;
using PELTELOR.ElreVia.VarDeclObject;
using Xunit;

[assembly: PlugInGuid("{2F6A8C1E-4B3D-4E75-9A0C-7D5B1E3F6A28}")]

public class GVLObjectTests
{
    [Fact]
    public void PersistentVariableListGeneratesItsInterface()
    {
        // The list is named PersistentVars in NewProjectWithList, which the expected lines quote.
        var project = NewProjectWithList("\tcounter : DINT := 5;\r\n\tflags : ARRAY [0..3] OF BOOL;\r\n", out var guid);
        var xml = ((VarPersistentObject)OM.GetObjectToRead(project.Handle, guid).Object).GetLanguageModel();
        Assert.Contains("__dwChecksum : DWORD := __CRC(PersistentVars);", xml);
        Assert.Contains("{p 1} counter : DINT := 5;\r\n", xml);
        Assert.Contains("name=\"__persinit\"", xml);
        // flags is expected upper-cased here, as FLAGS.
        Assert.Contains("__INIT(PersistentVars.FLAGS);", xml);
        // 'App' is the name given to the application object in NewProjectWithList.
        Assert.Contains("PersistentVars.__stApplicationName := 'App';", xml);
        project.Close();
    }

    static IObjectManager OM => LibManTests.OM;
    static ILanguageModelManager LanguageModelMgr => (ILanguageModelManager)SystemInstances.Get(typeof(ILanguageModelManager).FullName);
    static string Declaration(string stVars) => "VAR_GLOBAL PERSISTENT RETAIN\r\n" + stVars + "END_VAR\r\n";

    /// <summary>
    /// Looks up the object factory registered for the type GUID of T.
    /// </summary>
    static IObjectFactory Factory<T>() => OM.ObjectFactoryManager.GetFactory(TypeGuidAttribute.FromType(typeof(T)).Guid);

    /// <summary>A new primary project with a device and its application holding a persistent variable list (created by the host) of those variables.</summary>
    static IProject NewProjectWithList(string stVars, out Guid guid)
    {
        var project = LibManTests.Engine.Projects.CreateProject(Path.Combine(Path.GetTempPath(), "gvl-tests", Guid.NewGuid().ToString()), "Gvl.project", new[] { ProjectAttributes.Primary });
        var device = OM.AddObject(project.Handle, Guid.Empty, Guid.NewGuid(), Factory<DeviceObjectFactory>().Create(), "Device");
        var app = OM.AddObject(project.Handle, device, Guid.NewGuid(), Factory<ApplicationObjectFactory>().Create(), "App");
        // Created by type GUID through the component manager; the declaration text is set on its
        // Interface before AddObject, so the host adds a list that already has variables.
        var list = ComponentManager.Singleton.CreateInstance<VarPersistentObject>(VarPersistentObject.TypeGuid);
        ((ITextVarDeclObject)list.Interface).TextDocument = Declaration(stVars);
        guid = OM.AddObject(project.Handle, app, Guid.NewGuid(), list, "PersistentVars");
        return project;
    }

    /// <summary>
    /// Each stored entry becomes "name:type:size:CRC" with the CRC as 8 hex digits, so field 0 is
    /// the name and field 2 the size.
    /// </summary>
    static IEnumerable<string> Stored(int h, Guid guid) =>
        ((VarPersistentObject)OM.GetObjectToRead(h, guid).Object).MyPersistents.Select(v => $"{v.Name}:{v.Type}:{v.TypeSize}:{v.TypeCRC:X8}");

    /// <summary>Records the keys of messages and prompts; every prompt is answered No.</summary>
    class Answers : List<string>, IMessageService
    {
        /// <summary>
        /// Only keys are recorded, which the test compares in order.
        /// </summary>
        public void Error(string stMessage, string stKey, params object[] args) => Add(stKey);
        public void Warning(string stMessage, string stKey, params object[] args) => Add(stKey);
        public void Information(string stMessage, string stKey, params object[] args) => Add(stKey);
        public PromptResult Prompt(string stMessage, PromptChoice choice, PromptResult defaultResult, string stKey, params object[] args) { Add(stKey); return PromptResult.No; }
    }

    [Fact]
    public void CleanDummyGapsOfAListWhoseVariableWasRemoved()
    {
        var answers = new Answers();
        ((IEngine2)LibManTests.Engine).SetMessageService(answers);
        var project = NewProjectWithList("\ta : DINT;\r\n\tb : INT;\r\n\tc : BOOL;\r\n", out var guid);
        int h = project.Handle;
        LanguageModelMgr.ClearAll();
        Assert.Equal(new[] { "a", "b", "c" }, Stored(h, guid).Select(v => v.Split(':')[0]));
        var mo = OM.GetObjectToModify(h, guid);
        ((ITextVarDeclObject)((VarPersistentObject)mo.Object).Interface).TextDocument = Declaration("\ta : DINT;\r\n\tc : BOOL;\r\n");
        OM.SetObject(mo, true, null);
        // b's memory stays reserved by a gap of its size; "clean all" asks whether to clean it (answered No here)
        LanguageModelMgr.ClearAll();
        Assert.Equal(new[] { "a", "Dummy__b", "c" }, Stored(h, guid).Select(v => v.Split(':')[0]));
        // The gap keeps b's size, 2, as INT had.
        Assert.Equal("2", Stored(h, guid).ElementAt(1).Split(':')[2]);
        ((VarPersistentObject)OM.GetObjectToRead(h, guid).Object).ShowDummyGaps();
        // Exactly two keys in this order: the prompt from ClearAll, answered No, then the message
        // from ShowDummyGaps.
        Assert.Equal(new[] { "CleanAllPrompt", "DummyVariablesFound" }, answers);
        mo = OM.GetObjectToModify(h, guid);
        ((IPersistentGVLObject2)mo.Object).CleanList();
        OM.SetObject(mo, true, null);
        LanguageModelMgr.ClearAll();
        Assert.Equal(new[] { "a", "c" }, Stored(h, guid).Select(v => v.Split(':')[0]));
        project.Close();
    }

    [Fact]
    public void TheListSurvivesSaveAndReopenOfTheProject()
    {
        var project = NewProjectWithList("\tcounter : DINT := 5;\r\n\tflags : ARRAY [0..3] OF BOOL;\r\n", out var guid);
        LanguageModelMgr.ClearAll();
        // ToArray fixes the entries before save and close, so they can be compared with the
        // reopened project.
        var stored = Stored(project.Handle, guid).ToArray();
        Assert.Equal(2, stored.Length);
        project.Save();
        project.Close();
        // The reopened project keeps the list's GUID, so the same guid finds it, and every field
        // including the CRC must match.
        var reopened = LibManTests.Engine.Projects.OpenProject(project.Path, new Guid[0]);
        Assert.Equal(stored, Stored(reopened.Handle, guid));
        reopened.Close();
    }
}
