// Stand-in for the IDE's declaration (VarDeclObject) and implementation (ImplementationObject) plug-ins:
// the embedded objects that hold a POU's declaration text and its structured text body.
using System;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;

[assembly: PlugInGuid("{9D2F4B6A-8C1E-4A3B-B5D7-2E4F6A8C0B13}")]

namespace PELTELOR.ElreVia.VarDeclObject
{
    public interface ITextVarDeclObject : IEmbeddedObject
    {
        string TextDocument { get; set; }
        string GetDeclarationSnippet();
        /// <summary>Adds the variable at the end of the first section of its scope, or in a new section at the end.</summary>
        void AddDeclaration(IVarDeclaration4 declaration);
    }

    /// <summary>The names that declarations (and the objects named like them) may carry.</summary>
    static class Identifiers
    {
        internal static bool IsValid(string stName) => System.Text.RegularExpressions.Regex.IsMatch(stName ?? "", @"^[A-Za-z_]\w*$");
    }

    [TypeGuid("{3A5C7E9B-1D2F-4B6A-8C0E-5F7A9B1C3D24}")]
    public class TextVarDeclObject : GenericObject2, ITextVarDeclObject, IVarDeclObject, PELTELOR.ElreVia.Core.LanguageModel.ILanguageModelSnippetProvider
    {
        public IObject OwnerObject { get; set; }
        public string GetImplementationSnippet() => null;
        /// <summary>Positions are line indexes of the declaration text.</summary>
        public string GetPositionText(long nPosition) => $"Line {nPosition + 1}";
        public string GetContentString(ref long nPosition, ref int nLength, bool bWord)
        {
            var lines = _stText.Replace("\r\n", "\n").Split('\n');
            return nPosition >= 0 && nPosition < lines.Length ? lines[nPosition] : null;
        }
        [DefaultSerialization("TextDocument")] [DefaultDuplication(DuplicationMethod.Copy)] string _stText = string.Empty;
        public string TextDocument { get => _stText; set => _stText = value ?? string.Empty; }
        public string GetDeclarationSnippet() => _stText;
        public void AddDeclaration(IVarDeclaration4 declaration) => _stText = VarDeclarationText.Add(_stText, declaration);
    }
}

namespace PELTELOR.ElreVia.ImplementationObject
{
    public interface IImplementationObject : IEmbeddedObject
    {
        string TextDocument { get; set; }
        string GetImplementationSnippet();
    }

    public interface IImplementationObjectFactory
    {
        IImplementationObject Create();
        string Name { get; }
    }

    public interface IImplementationObjectFactory2 : IImplementationObjectFactory
    {
        bool IsAvailable { get; }
    }

    public interface IImplementationObjectFactory3 : IImplementationObjectFactory
    {
        void ObjectCreated(int nProjectHandle, Guid objectGuid);
    }

    [TypeGuid("{5B7D9F1A-2C4E-4A6B-9D8F-0E2A4C6E8B35}")]
    public class StructuredTextImplementationObject : GenericObject2, IImplementationObject
    {
        [DefaultSerialization("TextDocument")] [DefaultDuplication(DuplicationMethod.Copy)] string _stText = string.Empty;
        public string TextDocument { get => _stText; set => _stText = value ?? string.Empty; }
        public string GetImplementationSnippet() => _stText;
    }

    [TypeGuid("{6C8E0A2B-3D5F-4B7C-8E9A-1F3B5D7F9C46}")]
    public class StructuredTextImplementationObjectFactory : IImplementationObjectFactory
    {
        public IImplementationObject Create() => new StructuredTextImplementationObject();
        public string Name => "Structured Text (ST)";
    }
}

namespace PELTELOR.ElreVia.InputAssistant
{
    public interface IInputAssistantService { }
    public interface IStructuredTypesInputAssistantCategory { }
    public interface IStandardTypesInputAssistantCategory { }
}

namespace PELTELOR.ElreVia.Refactoring
{
    public interface IRefactoringService { }
}

namespace PELTELOR.ElreVia.LanguageModelUtilities
{
    public interface ICrossReferenceService { }
}

namespace PELTELOR.ElreVia.ProjectLocalization
{
    public interface ILocalizationManager
    {
        ILocalizationHelper Helper { get; }
    }

    public interface ILocalizationHelper
    {
        System.Collections.Generic.IEnumerable<ILocalizableText> GetLocalizableTextsForEmbeddedObjects(LocalizationEventArgs args, IEmbeddedObject[] embeddedObjects);
    }

    /// <summary>A text of an object that the project localization translates.</summary>
    public interface ILocalizableText
    {
        string Text { get; }
    }

    public class LocalizationEventArgs : EventArgs
    {
    }

    /// <summary>Gives the localizable texts of the objects of the accepted types.</summary>
    public interface ILocalizationFactory
    {
        string Name { get; }
        System.Collections.Generic.IList<ILocalizableText> GetLocalizableTexts(IObject obj, LocalizationEventArgs args);
        bool AcceptsObjectType(Type objectType);
    }
}
