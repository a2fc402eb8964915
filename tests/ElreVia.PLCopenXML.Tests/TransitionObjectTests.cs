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
    public void FactoryCreatesATransitionInTheNamedLanguageUnderANonProgramPouOnly()
    {
        var om = Host.OM;
        int h = Host.NewProject();
        var factory = (IObjectFactory2)om.ObjectFactoryManager.GetFactory(TypeGuidAttribute.FromType(typeof(TransitionObjectFactory)).Guid);
        var fb = om.AddObject(h, Guid.Empty, Guid.NewGuid(), new POUObject("(* step chain *)\r\nFUNCTION_BLOCK FB_Chain\r\nVAR\r\nEND_VAR\r\n", ""), "FB_Chain");
        var prg = om.AddObject(h, Guid.Empty, Guid.NewGuid(), new POUObject("{attribute 'x'}\r\nPROGRAM PLC_PRG\r\nVAR\r\nEND_VAR\r\n", ""), "PLC_PRG");
        Assert.True(factory.AcceptsParentObject(om.GetObjectToRead(h, fb).Object));
        Assert.False(factory.AcceptsParentObject(om.GetObjectToRead(h, prg).Object));

        var trans = (ITransitionObject)factory.Create(new[] { TypeGuidAttribute.FromType(typeof(StructuredTextImplementationObjectFactory)).Guid.ToString() });
        trans.Implementation.TextDocument = "bDone AND NOT bError";
        var t = om.AddObject(h, fb, Guid.NewGuid(), trans, "Done");
        Assert.Equal("bDone AND NOT bError", ((ITransitionObject)om.GetObjectToRead(h, t).Object).Implementation.TextDocument);
    }
}
