/*
 * Checks the transition factory. It accepts a function block or a program as parent but not a
 * function. A transition it creates with the Structured Text implementation factory's GUID keeps
 * its condition text once added under the function block.
 */
using System;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.ImplementationObject;
using PELTELOR.ElreVia.POUObject;
using PELTELOR.ElreVia.TransitionObject;
using Xunit;

public class TransitionObjectTests
{
    [Fact]
    public void FactoryCreatesATransitionInTheNamedLanguageUnderANonFunctionPouOnly()
    {
        var om = Host.OM;
        int h = Host.NewProject();
        // The factory is looked up by the type GUID of its class and cast to IObjectFactory2 for
        // the parent check and the argument-taking Create.
        var factory = (IObjectFactory2)om.ObjectFactoryManager.GetFactory(TypeGuidAttribute.FromType(typeof(TransitionObjectFactory)).Guid);
        var fb = om.AddObject(h, Guid.Empty, Guid.NewGuid(), new POUObject("(* step chain *)\r\nFUNCTION_BLOCK FB_Chain\r\nVAR\r\nEND_VAR\r\n", ""), "FB_Chain");
        var prg = om.AddObject(h, Guid.Empty, Guid.NewGuid(), new POUObject("{attribute 'x'}\r\nPROGRAM PLC_PRG\r\nVAR\r\nEND_VAR\r\n", ""), "PLC_PRG");
        var fun = om.AddObject(h, Guid.Empty, Guid.NewGuid(), new POUObject("FUNCTION F_Check : BOOL\r\nVAR_INPUT\r\nEND_VAR\r\n", ""), "F_Check");
        Assert.True(factory.AcceptsParentObject(om.GetObjectToRead(h, fb).Object));
        Assert.True(factory.AcceptsParentObject(om.GetObjectToRead(h, prg).Object));
        Assert.False(factory.AcceptsParentObject(om.GetObjectToRead(h, fun).Object));

        // The single argument is the implementation factory's GUID as text, which names the
        // transition's language.
        var trans = (ITransitionObject)factory.Create(new[] { TypeGuidAttribute.FromType(typeof(StructuredTextImplementationObjectFactory)).Guid.ToString() });
        trans.Implementation.TextDocument = "bDone AND NOT bError";
        var t = om.AddObject(h, fb, Guid.NewGuid(), trans, "Done");
        // The text is read back through the object manager, so the stored object is checked rather
        // than the local instance.
        Assert.Equal("bDone AND NOT bError", ((ITransitionObject)om.GetObjectToRead(h, t).Object).Implementation.TextDocument);
    }
}
