/*
 * Declares the contracts of library management: library manager objects hold items that stand for
 * libraries, either by display name or as placeholders, and resolve them to installed libraries
 * found through repositories and a library manager. Most contracts grow as numbered chains in
 * which each interface extends the previous one and may add members. An implementation of the
 * highest number therefore serves callers of every lower one, and a caller casts to the number
 * that offers the member it needs. Many overloads take an ILibraryResolutionContext, which
 * LibraryResolutionContext implements as a store of libraries already found during one walk. The
 * event argument classes and delegates carry the data of the events declared here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.ProjectInfoObject;

namespace PELTELOR.ElreVia.LibManObject
{
    public interface ILibManObject : IObject
    {
        /// <summary>
        /// Builds an item for an already resolved library; ILibManObject2 adds overloads that take
        /// a display name, with or without an id chosen by the caller.
        /// </summary>
        ILibManItem CreateManagedLibManItem(IManagedLibrary managedLibrary);
        /// <summary>
        /// Looks an item up by its Id, the number an AbstractLibManItem receives in its constructor
        /// and never changes afterwards.
        /// </summary>
        ILibManItem Find(long nItemId);
        ILibManItem[] GetAllLibraries(bool bRecurse);
        int Add(ILibManItem item);
        void Remove(ILibManItem item);
    }
    public interface ILibManObject2 : ILibManObject { ILibManItem CreateManagedLibManItem(string stName, long nItemId); ILibManItem CreateManagedLibManItem(string stName); }
    public interface ILibManObject3 : ILibManObject2
    {
        /// <summary>
        /// A placeholder item stores a placeholder name and a default resolution;
        /// PlaceholderLibManItem falls back to that default when no root library manager is
        /// assigned.
        /// </summary>
        ILibManItem CreatePlaceholderLibManItem(string stPlaceholderName, string stDefaultResolution, long nItemId);
        ILibManItem CreatePlaceholderLibManItem(string stPlaceholderName, string stDefaultResolution);
    }
    public interface ILibManObject4 : ILibManObject3 { }
    public interface ILibManObject5 : ILibManObject4 { IPlaceholderRedirection PlaceholderRedirection { get; } }
    public interface ILibManObject6 : ILibManObject5 { }
    public interface ILibManObject7 : ILibManObject6 { }
    public interface ILibManObject8 : ILibManObject7 { IEnumerable<ILibManItem> GetAllInheritedPoolLibraries(bool recurse); }
    public interface ILibManObject9 : ILibManObject8 { }
    public interface ILibManObject10 : ILibManObject9 { }
    public interface ILibManObject11 : ILibManObject10
    {
        /// <summary>The parameter values of the item; never null, filled in place.</summary>
        Dictionary<string, IExpression> GetParameterValues(string itemName);
        IEnumerable<string> GetAllLibrariesWithParameterValues();
    }
    public interface ILibManObjectSupportsLibraryDownload { }
    /// <summary>
    /// Maps a placeholder name to another display name; the setter takes the same placeholder name
    /// as its key.
    /// </summary>
    public interface IPlaceholderRedirection
    {
        string GetRedirectedPlaceholderResolution(string stPlaceholderName);
        void SetRedirectedPlaceholderResolution(string stPlaceholderName, string stPlaceholderResolution);
    }

    /// <summary>
    /// Load throws on failure, while ILibManItem2.TryLoad returns the exception instead; the
    /// context overloads from ILibManItem4 and ILibManItem5 let one walk share lookups, and Release
    /// drops what loading set up.
    /// </summary>
    public interface ILibManItem : ICloneable
    {
        long Id { get; }
        string Name { get; }
        /// <summary>
        /// Settable unlike Name; in AbstractLibManItem a null value makes the getter report the
        /// library's default namespace instead.
        /// </summary>
        string Namespace { get; set; }
        bool SystemLibrary { get; }
        /// <summary>
        /// In AbstractLibManItem this is set by a successful load and cleared by Release and on
        /// clones.
        /// </summary>
        IFileReference FileReference { get; }
        void Load();
        void Release();
        /// <summary>
        /// AbstractLibManItem returns an empty array here when resolving or loading the library
        /// fails.
        /// </summary>
        ILibManItem[] GetDependencies();
        event EventHandler Changed;
        event EventHandler ContentChanged;
    }
    public interface ILibManItem2 : ILibManItem { Exception TryLoad(); }
    public interface ILibManItem3 : ILibManItem2 { }
    public interface ILibManItem4 : ILibManItem3 { Exception TryLoad(ILibraryResolutionContext ctx); }
    public interface ILibManItem5 : ILibManItem4
    {
        /// <summary>
        /// AbstractLibManItem ignores the context and makes the same copy as the plain Clone.
        /// </summary>
        ILibManItem Clone(ILibraryResolutionContext ctx);
        ILibManItem[] GetDependencies(ILibraryResolutionContext ctx);
    }
    public interface IPlaceholderLibManItem : ILibManItem
    {
        string PlaceholderName { get; }
        string DefaultResolution { get; set; }
        /// <summary>
        /// The library the placeholder currently resolves to, or null when it resolves to none.
        /// </summary>
        IManagedLibrary EffectiveResolution { get; }
    }
    /// <summary>
    /// PlaceholderLibManItem starts with PlaceholderResolution.TypeGuid and passes this value to
    /// the resolution call.
    /// </summary>
    public interface IPlaceholderLibManItem2 : IPlaceholderLibManItem { Guid ResolverGuid { get; set; } }
    public interface IPlaceholderLibManItem3 : IPlaceholderLibManItem2 { }
    /// <summary>
    /// PlaceholderLibManItem refreshes this text each time it resolves through a root library
    /// manager.
    /// </summary>
    public interface IPlaceholderLibManItem4 : IPlaceholderLibManItem3 { string ResolutionInfo { get; } }
    public interface IPlaceholderLibManItem5 : IPlaceholderLibManItem4 { IDictionary<Guid, string> GetDeviceResolutions(ILibraryResolutionContext ctx); }
    public interface IManagedLibManItem : ILibManItem { IManagedLibrary ManagedLibrary { get; } }
    public interface IManagedLibManItem2 : IManagedLibManItem { IManagedLibrary GetManagedLibrary(ILibraryResolutionContext ctx); }
    public interface IExtendedLibManItemAttributes { bool PublishSymbolsInContainer { get; set; } bool HideWhenReferencedAsDependency { get; set; } }
    /// <summary>
    /// ILibManItem exposes SystemLibrary read-only and this adds a setter under the same name, so a
    /// single public read-write property, as in AbstractLibManItem, serves both.
    /// </summary>
    public interface IExtendedLibManItemAttributes2 : IExtendedLibManItemAttributes { bool SystemLibrary { get; set; } }
    public interface IExtendedLibManItemAttributes3 : IExtendedLibManItemAttributes2 { bool LinkAllContent { get; set; } }
    /// <summary>
    /// LibManNode computes its children from dependencies on each read; LibManNodeStatic returns
    /// only children added to it.
    /// </summary>
    public interface ILibManNode { ILibManItem Item { get; } IEnumerable<ILibManNode> ChildNodes { get; } }

    public interface ILibraryLoader { }
    public interface ILibraryLoader2 : ILibraryLoader { }
    public interface ILibraryLoader3 : ILibraryLoader2 { }
    public interface ILibraryLoader4 : ILibraryLoader3 { }
    public interface ILibraryLoader5 : ILibraryLoader4 { }
    public interface ILibraryLoader6 : ILibraryLoader5 { }
    public interface ILibraryLoader7 : ILibraryLoader6 { }
    public interface ILibraryLoader8 : ILibraryLoader7 { }
    public interface ILibraryLoader9 : ILibraryLoader8 { }
    public interface ILibraryLoader10 : ILibraryLoader9 { }
    public interface ILibraryLoader11 : ILibraryLoader10 { }
    public interface ILibraryLoader12 : ILibraryLoader11 { }
    public interface ILibraryLoader13 : ILibraryLoader12 { }
    public interface ILibraryLoader14 : ILibraryLoader13 { }
    public interface ILibraryLoader15 : ILibraryLoader14 { }
    public interface ILibraryLoader16 : ILibraryLoader15 { }
    public interface IUnboundPlaceholderService
    {
        void ResolveUnboundPlaceholdersRecursively(int projectHandle, Guid objectGuid, ILibManItem lmi, IList<string> filter);
    }
    public interface ILibraryResolutionContext { }
    public interface IDisplayNameParser { }
    /// <summary>
    /// FileReference ignores bResolve and returns the path it was built with.
    /// </summary>
    public interface IFileReference { string GetAbsolutePath(bool bResolve); }
    /// <summary>
    /// A flags enum, so values combine bitwise: SystemLibrary | LinkAllContent is 3.
    /// LinkAllLibraryContent has the same value 2 as LinkAllContent, so both names test the same
    /// bit.
    /// </summary>
    [Flags] public enum ELoadLibraryParameters { None = 0, SystemLibrary = 1, LinkAllContent = 2, LinkAllLibraryContent = LinkAllContent }

    public interface IManagedLibrary
    {
        string DisplayName { get; }
        string Title { get; }
        Version Version { get; }
        string Company { get; }
        IProjectInfoObject ProjectInfo { get; }
    }
    public interface IManagedLibrary2 : IManagedLibrary { }
    public interface IManagedLibrary3 : IManagedLibrary2 { }
    public interface IManagedLibrary4 : IManagedLibrary3 { }
    /// <summary>
    /// The returned license info may be a subtype such as ICodeMeterLibraryLicenseInfo, which a
    /// caller can test for.
    /// </summary>
    public interface IManagedLibrary5 : IManagedLibrary4 { ILibraryLicenseInfo RequiredLicenseInfo { get; } }
    public interface IManagedLibrary6 : IManagedLibrary5 { bool SupportsVerification { get; } bool IsVerified(); }
    public interface IManagedLibraryRepository
    {
        string Name { get; }
        string RootFolder { get; }
        IManagedLibrary[] GetAllLibraries();
        IManagedLibrary GetLibrary(string stDisplayName);
        void UninstallLibrary(IManagedLibrary library);
        string GetFilePath(IManagedLibrary library);
        bool CheckAvailability(bool bThrowOnFailure);
    }
    public interface IManagedLibraryRepository2 : IManagedLibraryRepository
    {
        IManagedLibrary InstallLibrary(string stPath, QueryOverwriteDelegate queryOverwriteCallback);
        EConsistencyResult CheckConsistency(out string[] messages);
    }
    public interface IManagedLibraryManager
    {
        IManagedLibraryRepository GetRepository(int nIndex);
        IManagedLibraryRepository[] GetAllRepositories();
        IManagedLibrary[] GetAllLibraries(bool bNewestOnly);
        /// <summary>
        /// Both FindLibrary overloads return the library and, through the out parameter, the
        /// repository it was found in; the items in this namespace discard that repository.
        /// </summary>
        IManagedLibrary FindLibrary(string stDisplayName, out IManagedLibraryRepository repository);
        /// <summary>
        /// ManagedLibManItem and PlaceholderLibManItem call this overload, passing null when they
        /// have no context.
        /// </summary>
        IManagedLibrary FindLibrary(ILibraryResolutionContext ctx, string stDisplayName, out IManagedLibraryRepository repository);
        ILibraryProfileManager LibraryProfileMgr { get; }
        /// <summary>
        /// Both events carry GlobalManagedLibraryEventArgs, so the subclasses
        /// ReliableRepositoryEventArgs and InterprocessReliableRepositoryEventArgs can travel
        /// through them too.
        /// </summary>
        event EventHandler<GlobalManagedLibraryEventArgs> Installed;
        event EventHandler<GlobalManagedLibraryEventArgs> Uninstalled;
    }
    public interface IManagedLibraryManager10 : IManagedLibraryManager { object DocumentationProvider { get; } }
    public interface ILibraryProfileManager { }
    public interface ILibraryProfileManager2 : ILibraryProfileManager { ICollection<string> Blacklist { get; } }
    public interface ILibraryBrowser { }
    public interface ILibraryCategory { Guid Id { get; } IVersion Version { get; } }
    public interface ILibraryDownloadItem { string Title { get; set; } string Company { get; set; } string Version { get; set; } }
    public interface IVersion { Version ToVersion(); }
    /// <summary>
    /// Gives IVersion implementations a base class whose only member is the abstract ToVersion.
    /// </summary>
    public abstract class AbstractVersion : IVersion { public abstract Version ToVersion(); }
    public interface ILibraryLicenseInfo { }
    public interface ICodeMeterLibraryLicenseInfo : ILibraryLicenseInfo
    {
        uint FirmCode { get; }
        uint ProductCode { get; }
        string ActivationUrl { get; }
        string ActivationMail { get; }
    }
    public interface ICodeMeterLibraryLicenseInfo2 : ICodeMeterLibraryLicenseInfo { IEnumerable<uint> AlternativeFirmCodes { get; } }

    /// <summary>
    /// Carries the item an item event is about; LibManItemEventHandler is the matching delegate.
    /// </summary>
    public class LibManItemEventArgs : EventArgs
    {
        public LibManItemEventArgs(ILibManItem item) { Item = item; }
        public ILibManItem Item { get; }
    }
    public delegate void LibManItemEventHandler(object sender, LibManItemEventArgs e);
    public class LoadLibrariesEventArgs : EventArgs
    {
        /// <summary>
        /// The handle is an int, the same kind that items keep in RootLibManProjectHandle.
        /// </summary>
        public LoadLibrariesEventArgs(int nProjectHandle) { ProjectHandle = nProjectHandle; }
        public int ProjectHandle { get; }
    }
    public delegate void LoadLibrariesEventHandler(object sender, LoadLibrariesEventArgs e);
    /// <summary>
    /// Carries no data; only the raising of the event tells handlers something.
    /// </summary>
    public class LibrarySetChangedEventArgs : EventArgs { }
    public class GlobalManagedLibraryEventArgs : EventArgs
    {
        /// <summary>
        /// Path and DisplayName are stored exactly as given, with no check for null.
        /// </summary>
        public GlobalManagedLibraryEventArgs(string stPath, string stDisplayName) { Path = stPath; DisplayName = stDisplayName; }
        public string Path { get; }
        public string DisplayName { get; }
    }
    /// <summary>
    /// Adds no data to its base; handlers can tell these events apart only by their type.
    /// </summary>
    public class ReliableRepositoryEventArgs : GlobalManagedLibraryEventArgs
    {
        public ReliableRepositoryEventArgs(string stPath, string stDisplayName) : base(stPath, stDisplayName) { }
    }
    /// <summary>An installation or uninstallation that another process made.</summary>
    public class InterprocessReliableRepositoryEventArgs : ReliableRepositoryEventArgs
    {
        public InterprocessReliableRepositoryEventArgs(string stPath, string stDisplayName) : base(stPath, stDisplayName) { }
    }
    public class ManagedLibraryEventArgs : EventArgs
    {
        public ManagedLibraryEventArgs(IManagedLibrary library, IManagedLibraryRepository repository) { Library = library; Repository = repository; }
        public IManagedLibrary Library { get; }
        public IManagedLibraryRepository Repository { get; }
    }
    /// <summary>
    /// A parameterless callback returning bool, taken by IManagedLibraryRepository2.InstallLibrary.
    /// </summary>
    public delegate bool QueryOverwriteDelegate();
}
