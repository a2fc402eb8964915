// Stand-in for the IDE's DUT plug-in (DUTObject): a data type (structure, union, enumeration or alias) whose
// "TYPE ... END_TYPE" declaration is a plain text object embedded in it; and the interface plug-in's object
// (InterfaceObject): an "INTERFACE ... [EXTENDS ...]" declaration, likewise a plain text object, that the
// language model pre-compiles like a POU's.
using System;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.VarDeclObject;

namespace PELTELOR.ElreVia.DUTObject
{
    public interface IDUTObject : IObject
    {
        /// <summary>The declaration.</summary>
        IEmbeddedObject Interface { get; }
    }

    /// <summary>An object that is one plain text declaration (a data type's, an interface's), with no children.</summary>
    public abstract class DeclarationTextObject : GenericObject2
    {
        [DefaultSerialization("Declaration")] [DefaultDuplication(DuplicationMethod.Clone)] protected TextVarDeclObject _declaration = new TextVarDeclObject();

        public IEmbeddedObject Interface => _declaration;
        public IMetaObject MetaObject { get; set; }
        public Guid Namespace => new Guid("{A7C9E1B3-D5F7-4193-8B5D-7F9B1D3F5A60}");
        public IEmbeddedObject[] EmbeddedObjects => new IEmbeddedObject[] { _declaration };
        public bool CheckName(string stName) => Identifiers.IsValid(stName);
        public bool AcceptsChildObject(Type childObjectType) => false;
        public bool AcceptsParentObject(IObject parentObject) => true;
        public int CheckRelationships(IObject parentObject, IObject[] childObjects) => 0;
    }

    [TypeGuid("{2DB7A4E1-6C35-4F80-9B1D-E3A5C7F9B1D2}")]
    public class DUTObject : DeclarationTextObject, IDUTObject
    {
    }

    [TypeGuid("{661FEE33-9787-4975-9672-A21A5E4D3FB2}")]
    public class DUTObjectFactory : IObjectFactory
    {
        public IObject Create() => new DUTObject();
    }
}

namespace PELTELOR.ElreVia.InterfaceObject
{
    public interface IInterfaceObject : IObject
    {
        /// <summary>The declaration.</summary>
        IEmbeddedObject Interface { get; }
    }

    [TypeGuid("{F45A92CB-E207-4660-8C52-A7EE81473B46}")]
    public class InterfaceObject : DUTObject.DeclarationTextObject, IInterfaceObject, Core.LanguageModel.ILanguageModelTextProvider
    {
        public string DeclarationText => _declaration.TextDocument;
        public string ImplementationText => null;
    }
}
