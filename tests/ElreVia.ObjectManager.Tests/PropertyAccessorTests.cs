/*
 * Builds properties with get and set accessors in a project of the shared object manager. It
 * checks the text each accessor gives for its implementation and its interface under several
 * compiler versions. Text sets the compiler version before each read, so every assertion depends
 * on the version passed to it. AddAccessor makes accessors through the factory found by the
 * factory type's GUID.
 */
using System;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.PropertyObject;
using PELTELOR.ElreVia.VarDeclObject;
using Xunit;

public class PropertyAccessorTests
{
    static IObjectManager OM => ObjectManagerTests.OM;

    static Guid AddAccessor<TFactory>(int h, Guid property, string stName, string stBody)
    {
        var accessor = (AbstractPropertyAccessorObject)OM.ObjectFactoryManager.GetFactory(TypeGuidAttribute.FromType(typeof(TFactory)).Guid).Create();
        // Accessors of an abstract property have no implementation, so the body is set only when
        // there is one.
        if (accessor.Implementation != null) accessor.Implementation.TextDocument = stBody;
        return OM.AddObject(h, property, Guid.NewGuid(), accessor, stName);
    }

    static string Text(int h, Guid accessor, Version compiler, bool bInterface)
    {
        ((ICompilerVersionManager6)SystemInstances.Get(typeof(ICompilerVersionManager6).FullName)).CompilerVersion = compiler;
        var obj = (AbstractPropertyAccessorObject)OM.GetObjectToRead(h, accessor).Object;
        return bInterface ? obj.GetLanguageModelInterfaceRaw() : obj.GetLanguageModelImplementation();
    }

    [Fact]
    public void AccessorsGenerateImplementationAndInterfaceTextPerCompilerVersion()
    {
        int h = ObjectManagerTests.NewProject();
        var p = OM.AddObject(h, Guid.Empty, Guid.NewGuid(), new PropertyObject(new TextVarDeclObject { TextDocument = "PROPERTY PUBLIC Speed : INT\r\nVAR\r\nEND_VAR\r\n" }), "Speed");
        var get = AddAccessor<GetAccessorFactory>(h, p, "Get", "Speed := 42;");
        var set = AddAccessor<SetAccessorFactory>(h, p, "Set", "x := Speed;");
        const string stGetTail = "{p 0}__getSpeed := Speed;\r\n{implicit off}\r\n";
        Assert.Equal("Speed := 42;{implicit on}\r\n{returnlabelposition}\r\n" + stGetTail, Text(h, get, new Version(3, 5, 19, 2), false));
        Assert.Equal("Speed := 42;{implicit on}\r\n" + stGetTail, Text(h, get, new Version(3, 4, 0, 0), false));
        Assert.Equal("x := Speed;", Text(h, set, new Version(3, 5, 19, 2), false));
        // The set interface is a method named __setSpeed that takes the property as its single
        // input.
        Assert.Equal("METHOD PUBLIC __setSpeed\r\nVAR_INPUT\r\n\tSpeed : INT;\r\nEND_VAR\r\n", Text(h, set, new Version(3, 5, 19, 2), true));

        var expr = OM.AddObject(h, Guid.Empty, Guid.NewGuid(), new PropertyObject(new TextVarDeclObject { TextDocument = "PROPERTY Ref : REFERENCE TO INT\r\n{attribute 'monitoring' := 'variable'}\r\nVAR\r\n\tmon : INT;\r\nEND_VAR\r\n" }), "Ref");
        var exprGet = AddAccessor<GetAccessorFactory>(h, expr, "Get", "Ref");
        var exprSet = AddAccessor<SetAccessorFactory>(h, expr, "Set", "y := Ref;");
        Assert.Equal("Ref", Text(h, exprGet, new Version(3, 5, 17, 0), false));
        // With the monitoring attribute, 3.5.16 appends reference assignments of Ref to mon and to
        // __getRef, while 3.5.17 gives only the body.
        Assert.Equal("Ref{implicit on}\r\n{returnlabelposition}\r\n{p 0}mon REF= Ref;\r\n__getRef REF= Ref;\r\n{implicit off}\r\n", Text(h, exprGet, new Version(3, 5, 16, 0), false));
        // For set, 3.5.12 puts the assignment of Ref to mon in front of the body.
        Assert.Equal("{implicit on}\r\nmon := Ref;\r\n{implicit off}\r\ny := Ref;", Text(h, exprSet, new Version(3, 5, 12, 0), false));

        var abstractGet = AddAccessor<InterfaceGetAccessorFactory>(h, AddAbstract(h), "Get", null);
        // An abstract getter has no implementation text. Its interface is an indented block with
        // an empty VAR section at 3.5.9, and a single header line at 3.5.10.
        Assert.Null(Text(h, abstractGet, new Version(3, 5, 19, 2), false));
        Assert.Equal("\r\n\t\t\t\tMETHOD PRIVATE __getA : REFERENCE TO INT\r\n\t\t\t\tVAR\r\n\t\t\t\tEND_VAR\r\n\t\t\t\t\r\n\t\t\t\t", Text(h, abstractGet, new Version(3, 5, 9, 0), true));
        Assert.Equal("METHOD PRIVATE __getA : REFERENCE TO INT\r\n", Text(h, abstractGet, new Version(3, 5, 10, 0), true));
        // Closes the project so it does not stay open in the shared object manager.
        OM.CloseProject(h);
    }

    static Guid AddAbstract(int h) =>
        OM.AddObject(h, Guid.Empty, Guid.NewGuid(), new PropertyObject(new TextVarDeclObject { TextDocument = "PROPERTY PRIVATE ABSTRACT A : REFERENCE TO INT" }), "A");
}
