using System;
using PELTELOR.ElreVia.ApplicationObject;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.GVLObject;
using PELTELOR.ElreVia.VarDeclObject;
using Xunit;

[assembly: PlugInGuid("{2F6A8C1E-4B3D-4E75-9A0C-7D5B1E3F6A28}")]

// An application of these tests' plug-in: the parent a persistent variable list needs.
[TypeGuid("{C4E1A7D3-5B2F-4968-8E0A-1F3D5B7C9E42}")]
public class TestApplication : GenericObject2, IApplicationObject
{
    public IMetaObject MetaObject { get; set; }
    public Guid Namespace => Guid.Empty;
    public IEmbeddedObject[] EmbeddedObjects => null;
    public bool CheckName(string stName) => true;
    public bool AcceptsChildObject(Type childObjectType) => true;
    public bool AcceptsParentObject(IObject parentObject) => true;
    public int CheckRelationships(IObject parentObject, IObject[] childObjects) => 0;
}

public class GVLObjectTests
{
    [Fact]
    public void PersistentVariableListGeneratesItsInterface()
    {
        var om = LibManTests.OM;
        int h = LibManTests.Engine.Projects.CreateProject(System.IO.Path.GetTempPath(), "Gvl.project", new ProjectAttributes[0]).Handle;
        var app = om.AddObject(h, Guid.Empty, Guid.NewGuid(), new TestApplication(), "App");
        var list = new VarPersistentObject();
        ((ITextVarDeclObject)list.Interface).TextDocument = "VAR_GLOBAL PERSISTENT RETAIN\r\n\tcounter : DINT := 5;\r\n\tflags : ARRAY [0..3] OF BOOL;\r\nEND_VAR\r\n";
        var guid = om.AddObject(h, app, Guid.NewGuid(), list, "PersistentVars");
        var xml = ((VarPersistentObject)om.GetObjectToRead(h, guid).Object).GetLanguageModel();
        Assert.Contains("__dwChecksum : DWORD := __CRC(PersistentVars);", xml);
        Assert.Contains("VAR_GLOBAL PERSISTENT RETAIN\r\n\tcounter : DINT := 5;\r\n\tflags : ARRAY [0..3] OF BOOL;", xml);
        Assert.Contains("name=\"__persinit\"", xml);
        Assert.Contains("PersistentVars.__stApplicationName := 'App';", xml);
    }
}
