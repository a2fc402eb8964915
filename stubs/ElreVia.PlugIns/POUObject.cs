// Stand-in for the IDE's POU plug-in (POUObject): a program, function block, function, method or action
// whose declaration and structured text implementation are plain text objects embedded in it.
using System;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.ImplementationObject;
using PELTELOR.ElreVia.VarDeclObject;

namespace PELTELOR.ElreVia.POUObject
{
    public interface IPOUObject : IObject
    {
        /// <summary>The declaration.</summary>
        IEmbeddedObject Interface { get; }
        /// <summary>The body; null for a POU without one.</summary>
        IImplementationObject Implementation { get; }
    }

    public enum CheckFunctionSelection { NoCheckFunction, CheckBounds, CheckDivInt, CheckDivLInt, CheckDivReal, CheckDivLReal, CheckPointer, CheckRange, CheckRangeUnsigned }
    /// <summary>A POU that may be one of the implicit check functions.</summary>
    public interface IPOUObject3 : IPOUObject { CheckFunctionSelection KindOfCheckFunction { get; } }

    [TypeGuid("{8E0A2C4D-5F71-4B93-A5C7-E9F1A3B5C7D8}")]
    public class POUObject : GenericObject2, IPOUObject, ILanguageModelTextProvider
    {
        [DefaultSerialization("Declaration")] [DefaultDuplication(DuplicationMethod.Clone)] TextVarDeclObject _declaration = new TextVarDeclObject();
        [DefaultSerialization("Implementation")] [DefaultDuplication(DuplicationMethod.Clone)] StructuredTextImplementationObject _implementation = new StructuredTextImplementationObject();

        public POUObject() { }
        public POUObject(string stDeclaration, string stImplementation)
        {
            _declaration.TextDocument = stDeclaration;
            _implementation.TextDocument = stImplementation;
        }

        public ITextVarDeclObject Declaration => _declaration;
        public IEmbeddedObject Interface => _declaration;
        public IImplementationObject Implementation => _implementation;
        public string DeclarationText => _declaration.TextDocument;
        public string ImplementationText => _implementation.TextDocument;

        public IMetaObject MetaObject { get; set; }
        public Guid Namespace => new Guid("{A7C9E1B3-D5F7-4193-8B5D-7F9B1D3F5A60}");
        public IEmbeddedObject[] EmbeddedObjects => new IEmbeddedObject[] { _declaration, _implementation };
        public bool CheckName(string stName) => Identifiers.IsValid(stName);
        /// <summary>POUs (methods, actions) and the objects of other plug-ins that name a POU as their parent (transitions).</summary>
        public bool AcceptsChildObject(Type childObjectType) => typeof(POUObject).IsAssignableFrom(childObjectType) || !childObjectType.Assembly.Equals(GetType().Assembly);
        public bool AcceptsParentObject(IObject parentObject) => true;
        public int CheckRelationships(IObject parentObject, IObject[] childObjects) => 0;
    }
}
