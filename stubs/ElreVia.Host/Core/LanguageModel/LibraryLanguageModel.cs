// Stand-in for the IDE host framework: the language model of libraries (library lists, placeholders,
// parameter tables), the provider interfaces through which objects hand their language model over, and the
// library part of the language model manager. This host has no compiler: no library pre-compile context is
// ever queued, so the queue is empty and interface checks find no difference.
using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Messages;

namespace PELTELOR.ElreVia.Core.LanguageModel
{
    public interface IExpression { }

    public interface ILMLibraryParameterTable { void AddParameter(string stName, string stValue); }

    public interface ILMLibraryInfo { bool SystemApplication { get; set; } ILMLibraryParameterTable ParamTable { get; set; } }
    public interface ILMLibraryInfo2 : ILMLibraryInfo { bool QualifiedOnlyLocal { get; set; } }
    public interface ILMLibraryInfo4 : ILMLibraryInfo2 { bool Optional { get; set; } }
    public interface ILMLibraryInfo5 : ILMLibraryInfo4
    {
        bool PoolLibrary { get; set; }
        bool PublishSymbols { get; }
        bool QualifiedOnly { get; set; }
        bool UnresolvedReference { get; set; }
    }
    public interface ILibraryPlaceholder : ILMLibraryInfo { }
    public interface ILibraryPlaceholder2 : ILibraryPlaceholder { bool QualifiedOnlyLocal { get; set; } }
    public interface ILibraryPlaceholder3 : ILibraryPlaceholder2 { bool Optional { get; set; } }

    /// <summary>A placeholder in a library list, with the parameters of the library it resolves to.</summary>
    public interface ILMPlaceholderInfo { ILibraryPlaceholder PlaceholderInfo { get; } ILMLibraryParameterTable ParamTable { get; set; } }
    public interface ILMLibraryList { void AddLibraryInfo(ILMLibraryInfo libraryInfo); void AddPlaceholderInfo(ILMPlaceholderInfo placeholderInfo); }
    public interface ILMLibraryList2 : ILMLibraryList { string LibraryId { get; } }

    public interface ILanguageModel { ILMLibraryList LMLibraryList { get; set; } }
    public interface ILanguageModel3 : ILanguageModel { IEnumerable<ILMLibraryList2> LMLibraryList2 { get; set; } }

    public interface ILanguageModelBuilder
    {
        ILanguageModel CreateLanguageModel(Guid applicationGuid, Guid plcLogicGuid, Guid objectGuid, string stLibraryId);
        ILMLibraryList CreateLibraryList(Guid objectGuid);
        ILMLibraryInfo CreateLibInfo(string stLibraryId, string stDefaultNamespace, string stNamespace, bool bSystemLibrary, bool bPublishSymbolsInContainer, bool bLinkAllContent, bool bLinkInSimulation, bool bQualifiedAccessOnly);
        ILMPlaceholderInfo CreateLibraryPlaceholder(string stPlaceholderName, string stDefaultLibraryId, string stNamespace, bool bPublishSymbolsInContainer, bool bLinkAllContent, bool bLinkInSimulation, Guid resolverGuid);
        ILMLibraryParameterTable CreateLibraryParameterTable();
    }
    public interface ILanguageModelBuilder10 : ILanguageModelBuilder { ILMLibraryList CreateLibraryList(Guid objectGuid, string stLibraryId); }

    /// <summary>The pre-compile context of one library project.</summary>
    public interface IPreCompileContext { string LibraryPath { get; } }

    public interface ILanguageModelProvider { }
    public interface ILanguageModelProvider2 : ILanguageModelProvider { }
    public interface ILanguageModelProviderWithDependencies : ILanguageModelProvider { }
    public interface ILanguageModelProviderDespiteCacheUsage : ILanguageModelProvider { }
    public interface IStructuredLanguageModelProvider : ILanguageModelProvider { }
    public interface IDeferrableLanguageModelProvider : ILanguageModelProvider { }
    public interface IParseTreeStreamProvider { }

    public interface ILanguageModelManager
    {
        int PendingLibrariesInLoadQueue { get; }
        void ProcessQueuedLibraryPreCompileContexts(bool bWait);
        IEnumerable<IPreCompileContext> LibraryContexts { get; }
        IMessage[] CheckInterfaceLibraryCompatibility(IPreCompileContext olderLibrary, IPreCompileContext newerLibrary);
        IScanner3 CreateScanner(string stText, bool bIncludeComments, bool bIncludeWhitespace, bool bIncludePragmas, bool bIgnoreErrors);
        IParser CreateParser(IScanner scanner);
        ICompileContext GetCompileContext(Guid applicationGuid);
        IPreCompileContext GetPrecompileContext(Guid applicationGuid);
        void PutLanguageModel(object languageModelProvider, bool bAsync);
        void RemoveLanguageModelOfObject(int nProjectHandle, Guid objectGuid);
        /// <summary>Raised by the compiler around a build; this host does not compile, so they are not raised.</summary>
        event EventHandler<CompileEventArgs> BeforeCompile;
        event EventHandler<CompileEventArgs> AfterLocation;
        /// <summary>Raised by "Clean all" before the compile results of the projects are dropped.</summary>
        event EventHandler BeforeClearAll;
        /// <summary>"Clean all": raises BeforeClearAll; this host keeps no compile results, so nothing else is dropped.</summary>
        void ClearAll();
    }

    [TypeGuid("{5C3E8A71-2B9D-4F60-8E14-7A2D9C0B3F58}")]
    [SystemInterface("PELTELOR.ElreVia.Core.LanguageModel.ILanguageModelManager")]
    class HostLanguageModelManager : ILanguageModelManager
    {
        readonly List<IPreCompileContext> _libraryContexts = new List<IPreCompileContext>();
        public int PendingLibrariesInLoadQueue => 0;
        public void ProcessQueuedLibraryPreCompileContexts(bool bWait) { }
        public IEnumerable<IPreCompileContext> LibraryContexts => _libraryContexts;
        public IMessage[] CheckInterfaceLibraryCompatibility(IPreCompileContext olderLibrary, IPreCompileContext newerLibrary) => new IMessage[0];
        public IScanner3 CreateScanner(string stText, bool bIncludeComments, bool bIncludeWhitespace, bool bIncludePragmas, bool bIgnoreErrors) =>
            new GlobalVarListParser(stText, ((ILMServiceProvider)SystemInstances.Get(typeof(ILMServiceProvider).FullName)).CreatorService);
        public IParser CreateParser(IScanner scanner) => (GlobalVarListParser)scanner;
        public ICompileContext GetCompileContext(Guid applicationGuid) => new PreCompileContext();
        public IPreCompileContext GetPrecompileContext(Guid applicationGuid) => new PreCompileContext();
        public void PutLanguageModel(object languageModelProvider, bool bAsync) { }
        public void RemoveLanguageModelOfObject(int nProjectHandle, Guid objectGuid) { }
        public event EventHandler<CompileEventArgs> BeforeCompile { add { } remove { } }
        public event EventHandler<CompileEventArgs> AfterLocation { add { } remove { } }
        public event EventHandler BeforeClearAll;
        public void ClearAll() => BeforeClearAll?.Invoke(this, EventArgs.Empty);
    }
}
