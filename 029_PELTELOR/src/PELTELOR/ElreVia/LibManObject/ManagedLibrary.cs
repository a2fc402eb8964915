/*
 * Describes installed libraries and looks them up. A ManagedLibrary either takes its title,
 * version and company from constructor arguments or reads them from the project information
 * archive in the library file's folder; that archive and the signature check are read lazily and
 * cached until Update or InvalidateSignatureInfo resets them. ManagedLibraryManager owns the
 * repositories, starting with a system folder repository below the program root. It forwards their
 * install and uninstall events to the library loader and then to its own subscribers, and it finds
 * libraries by display name, reusing a resolution context's cache when one is given. The version,
 * documentation, category, browser and exception types support these lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.ProjectInfoObject;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.LibManObject
{
	/// <summary>An installed library: its file in the repository and the project information stored beside it.</summary>
	public class ManagedLibrary : IManagedLibrary6
	{
		/// <summary>
		/// The project information file sits in the same folder as the library file;
		/// ProjectInfoPath combines the two.
		/// </summary>
		public const string PROJECTINFO_FILENAME = "projectinformation.auxiliary";
		public const string DEPENDENCIES_FILENAME = "dependencies.auxiliary";
		/// <summary>
		/// Identifies the archive reader component that ProjectInfo creates through the component
		/// manager.
		/// </summary>
		private static readonly Guid GUID_BINARYARCHIVEREADER = new Guid("{FC219EFA-AD09-425e-9F61-DD7D291245D0}");

		/// <summary>
		/// Stays null until the archive is read successfully; Update clears it so the next access
		/// rereads the file.
		/// </summary>
		private IProjectInfoObject _projectInfo;
		/// <summary>
		/// Null means not yet checked; IsVerified fills it, and InvalidateSignatureInfo and Update
		/// clear it again.
		/// </summary>
		private bool? _bVerified;

		/// <summary>A library whose title, version and company are read from its stored project information.</summary>
		public ManagedLibrary(string stPath)
		{
			Path = stPath;
			// This must run before the reads below: without the file, ProjectInfo would return
			// null and GetValue would fail with a NullReferenceException instead of the library
			// exception thrown here.
			AssertValidInstallation();
			Title = ProjectInfo.GetValue("Title") as string;
			// The version is stored as an IVersion and converted; any other stored value leaves
			// Version null.
			Version = (ProjectInfo.GetValue("Version") as IVersion)?.ToVersion();
			Company = ProjectInfo.GetValue("Company") as string;
			DefaultNamespace = ProjectInfo.GetValue("DefaultNamespace") as string;
		}

		/// <summary>
		/// Touches no file; CategoryIds passed here take precedence over the ones in the project
		/// information.
		/// </summary>
		public ManagedLibrary(string stPath, string stTitle, Version version, string stCompany, string stDefaultNamespace, Guid[] categoryIds, ILibraryLicenseInfo licenseInfo)
		{
			Path = stPath; Title = stTitle; Version = version; Company = stCompany;
			DefaultNamespace = stDefaultNamespace; _categoryIds = categoryIds; RequiredLicenseInfo = licenseInfo;
		}

		public string Path { get; private set; }
		public string Title { get; private set; }
		public Version Version { get; private set; }
		public string Company { get; private set; }
		public string DefaultNamespace { get; private set; }
		public ILibraryLicenseInfo RequiredLicenseInfo { get; private set; }
		public string DisplayName => string.Format("{0}, {1} ({2})", Title, Version, Company);

		private Guid[] _categoryIds;
		/// <summary>
		/// Without explicit ids, the categories are read from the project information on every
		/// access; without either source the result is an empty array.
		/// </summary>
		public Guid[] CategoryIds => _categoryIds ?? ((ProjectInfo?.GetValue("LibraryCategories") as ILibraryCategory[])?.Select(c => c.Id).ToArray() ?? new Guid[0]);

		/// <summary>
		/// Example: a Path of R\Vendor\Base\1.2\Base.library gives
		/// R\Vendor\Base\1.2\projectinformation.auxiliary.
		/// </summary>
		private string ProjectInfoPath => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), PROJECTINFO_FILENAME);

		public IProjectInfoObject ProjectInfo
		{
			get
			{
				// A missing file, or an archive that does not load as IProjectInfoObject, leaves
				// the cache null, so the next access tries again.
				if (_projectInfo == null && AuthFile.Exists(ProjectInfoPath))
				{
					var reader = ComponentManager.Singleton.CreateInstance<IArchiveReader>(GUID_BINARYARCHIVEREADER);
					reader.Initialize(ProjectInfoPath);
					_projectInfo = reader.Load() as IProjectInfoObject;
				}
				return _projectInfo;
			}
		}

		/// <summary>
		/// Throws ManagedLibraryNoProjectInfoException when the project information file is
		/// missing.
		/// </summary>
		public void AssertValidInstallation()
		{
			if (!AuthFile.Exists(ProjectInfoPath))
				throw new ManagedLibraryNoProjectInfoException();
		}

		/// <summary>Compiled libraries carry a signature; source libraries are not verified.</summary>
		public bool SupportsVerification => ManagedLibraryManager.StaticIsCompiledLibraryPath(Path);

		/// <summary>
		/// Opens the library file as an authenticated zip archive and keeps the result; an
		/// exception while opening propagates and leaves the cache unset.
		/// </summary>
		public bool IsVerified()
		{
			if (_bVerified == null)
			{
				using (var fs = AuthFile.OpenRead(Path))
				using (var ar = ManagedLibraryManager.CreateAuthZipArchiveToRead(fs))
					_bVerified = new Core.Security.SignatureVerificationInfo(ar, Path).IsVerified;
			}
			return _bVerified.Value;
		}

		/// <summary>
		/// The next IsVerified call opens the file and checks the signature again.
		/// </summary>
		public void InvalidateSignatureInfo() => _bVerified = null;

		/// <summary>Takes the file and the information of a newly installed copy of this library.</summary>
		public void Update(ManagedLibrary newLibrary)
		{
			// Title, version and company stay as they are; the file and its derived information
			// move to the new copy, and both caches are cleared so its own project information and
			// signature are read.
			Path = newLibrary.Path; DefaultNamespace = newLibrary.DefaultNamespace; RequiredLicenseInfo = newLibrary.RequiredLicenseInfo;
			_categoryIds = newLibrary._categoryIds; _projectInfo = null; _bVerified = null;
		}

		public override string ToString() => DisplayName;
	}

	/// <summary>The library manager: the repositories and the installed libraries in them.</summary>
	[TypeGuid("{B7E2A9C4-5D1F-4A83-9C60-3E8F1B7D2A95}")]
	[SystemInterface("PELTELOR.ElreVia.LibManObject.IManagedLibraryManager")]
	public class ManagedLibraryManager : IManagedLibraryManager10
	{
		public const string DEFAULT_LIBRARY_EXTENSION = ".library";
		/// <summary>
		/// StaticIsCompiledLibraryPath compares each entry with a leading dot against the path's
		/// last extension.
		/// </summary>
		public static readonly string[] COMPILED_LIB_EXTENSIONS = { "compiled-library-ge33", "compiled-library" };
		public static readonly string[] ALL_LIB_EXTENSIONS = { "compiled-library-ge33", "compiled-library", "library" };

		/// <summary>
		/// Holds every repository, disabled ones included.
		/// </summary>
		private readonly List<AbstractManagedLibraryRepository> _repositories = new List<AbstractManagedLibraryRepository>();

		public ManagedLibraryManager()
		{
			// The system repository lies beside the program.
			var repository = new FolderManagedLibraryRepository("System", System.IO.Path.Combine(ComponentManager.Singleton.RootFolder, "Managed Libraries"));
			// Both events go through OnChanged with a flag telling installation from removal.
			repository.Installed += (s, e) => OnChanged(Installed, e, true);
			repository.Uninstalled += (s, e) => OnChanged(Uninstalled, e, false);
			_repositories.Add(repository);
			DocumentationProvider = new DocumentationProvider(System.IO.Path.Combine(ComponentManager.Singleton.RootFolder, "Library Documentation"));
		}

		/// <summary>
		/// The library loader, when present, handles the change before the manager's own
		/// subscribers are notified, so they observe the loader's updated state.
		/// </summary>
		private void OnChanged(EventHandler<GlobalManagedLibraryEventArgs> handler, ManagedLibraryEventArgs e, bool bInstalled)
		{
			var args = new ReliableRepositoryEventArgs(e.Repository.GetFilePath(e.Library), e.Library.DisplayName);
			if (bInstalled) APEnvironment.LibraryLoader?.HandleInstalled(args); else APEnvironment.LibraryLoader?.HandleUninstalled(args);
			handler?.Invoke(this, args);
		}

		public event EventHandler<GlobalManagedLibraryEventArgs> Installed;
		public event EventHandler<GlobalManagedLibraryEventArgs> Uninstalled;

		public object DocumentationProvider { get; }
		public ILibraryProfileManager LibraryProfileMgr { get; } = new LibraryProfileManager();

		/// <summary>
		/// Indexes all repositories, disabled ones included, so an index can differ from a position
		/// in GetAllRepositories.
		/// </summary>
		public IManagedLibraryRepository GetRepository(int nIndex) => _repositories[nIndex];
		public IManagedLibraryRepository[] GetAllRepositories() => _repositories.Where(r => r.Enabled).ToArray<IManagedLibraryRepository>();

		public IManagedLibrary[] GetAllLibraries(bool bNewestOnly)
		{
			// Only enabled repositories that report themselves available contribute.
			var all = GetAllRepositories().Where(r => r.CheckAvailability(false)).SelectMany(r => r.GetAllLibraries());
			// Groups by title and company without regard to case and keeps the highest version;
			// example: "Base"/"Vendor" 1.0 and "BASE"/"vendor" 2.0 form one group that yields 2.0.
			return bNewestOnly ? all.GroupBy(l => (l.Title + "\n" + l.Company).ToLowerInvariant()).Select(g => g.OrderByDescending(l => l.Version).First()).ToArray() : all.ToArray();
		}

		/// <summary>
		/// Without a context no cache is consulted or filled.
		/// </summary>
		public IManagedLibrary FindLibrary(string stDisplayName, out IManagedLibraryRepository repository) => FindLibrary(null, stDisplayName, out repository);

		/// <summary>The library of that display name ("*" as version: the newest) in the first repository that has it.</summary>
		public IManagedLibrary FindLibrary(ILibraryResolutionContext ctx, string stDisplayName, out IManagedLibraryRepository repository)
		{
			repository = null;
			// A missing or unparsable display name returns null and leaves the repository null.
			if (string.IsNullOrEmpty(stDisplayName) || !Common.ParseDisplayName(stDisplayName, out _, out _, out _))
				return null;
			// The cache is used only when the context is a LibraryResolutionContext; other
			// contexts search every time.
			var found = (ctx as LibraryResolutionContext)?.FoundLibraries;
			if (found != null && found.TryGetValue(stDisplayName, out var cached))
			{
				// The cache keeps only the library, so its repository is looked up again among the
				// enabled repositories and may come back null.
				repository = GetAllRepositories().FirstOrDefault(r => r.GetAllLibraries().Contains(cached));
				return cached;
			}
			// Repositories are tried in list order, and the first one that has the library wins.
			foreach (var r in GetAllRepositories().Where(r => r.CheckAvailability(false)))
			{
				var library = r.GetLibrary(stDisplayName);
				if (library != null)
				{
					repository = r;
					// A hit is cached under the display name exactly as requested; misses are not
					// cached, so they are searched again.
					if (found != null) found[stDisplayName] = library;
					return library;
				}
			}
			return null;
		}

		/// <summary>
		/// Example: "Base.compiled-library" is compiled; "Base.library" is not.
		/// </summary>
		public static bool StaticIsCompiledLibraryPath(string stPath) =>
			COMPILED_LIB_EXTENSIONS.Any(e => string.Equals(System.IO.Path.GetExtension(stPath), "." + e, StringComparison.OrdinalIgnoreCase));

		/// <summary>
		/// The stream stays open after the archive is disposed; the caller owns it.
		/// </summary>
		public static AuthZipArchive CreateAuthZipArchiveToRead(Stream stream) => new AuthZipArchive(stream, ZipArchiveMode.Read, true);

		class LibraryProfileManager : ILibraryProfileManager2
		{
			/// <summary>
			/// Entries match without regard to case.
			/// </summary>
			public ICollection<string> Blacklist { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		}
	}

	/// <summary>The repository in a folder: Company/Title/Version/library file, with a cache file at the root.</summary>
	public class FolderManagedLibraryRepository : AbstractFileBasedManagedLibraryRepository, IManagedLibraryRepository2
	{
		public FolderManagedLibraryRepository(string stName, string stRootFolder)
		{
			Name = stName;
			RootFolder = stRootFolder;
			// The root folder is created at construction if it is absent.
			FileSystemHelper.CreateDirectoryIfNotExisting(stRootFolder);
		}
	}

	/// <summary>The library documentation unpacked below a root folder: Company/Title/Version/Culture.</summary>
	public class DocumentationProvider
	{
		public const string DEFAULT_CULTURE = "en";
		/// <summary>
		/// Static and overwritten by each constructor, so the static lookup uses the root of the
		/// most recently constructed provider and needs one to have been constructed.
		/// </summary>
		private static string s_stRoot;

		public DocumentationProvider(string stRoot) { s_stRoot = stRoot; }

		/// <summary>
		/// Example: root R, company "Vendor", title "Base" and version 1.2.0 give
		/// R\Vendor\Base\1.2.0.
		/// </summary>
		public static string GetLibraryDocumentationRoot(string stTitle, string stCompany, Version version) =>
			Path.Combine(s_stRoot, stCompany, stTitle, version.ToString());

		/// <summary>
		/// Returns the title's folder without a version; the estimated size is reported as 0 and
		/// the original name is the input. An unparsable name returns null with no newest version.
		/// </summary>
		public string LibraryRootPath(string stDisplayName, out int nEstimatedSize, out string stOrigFullName, out string stCompany, out Version newestVersion)
		{
			nEstimatedSize = 0; stOrigFullName = stDisplayName; newestVersion = null;
			if (!Common.ParseDisplayName(stDisplayName, out var stTitle, out _, out stCompany))
				return null;
			var stRoot = Path.Combine(s_stRoot, stCompany ?? string.Empty, stTitle);
			newestVersion = GetNewestVersion(stRoot);
			return stRoot;
		}

		/// <summary>
		/// Only subfolders named as versions count, compared numerically: "1.2", "1.10" and "draft"
		/// give 1.10; a missing or empty folder gives null.
		/// </summary>
		public Version GetNewestVersion(string stLibraryRoot) =>
			!Directory.Exists(stLibraryRoot) ? null : Directory.GetDirectories(stLibraryRoot).Select(d => Version.TryParse(Path.GetFileName(d), out var v) ? v : null).Where(v => v != null).Max();

		public static void Unzip(Stream stream, string stTargetFolder)
		{
			// Rewinds so the whole archive is read, which requires a seekable stream; the stream
			// is left open.
			stream.Position = 0;
			using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, true))
				foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0))
				{
					var stTarget = Path.Combine(stTargetFolder, entry.FullName);
					Directory.CreateDirectory(Path.GetDirectoryName(stTarget));
					entry.ExtractToFile(stTarget, true);
				}
		}
	}

	/// <summary>A library category as the repository cache stores it.</summary>
	public class CachedLibraryCategory : ILibraryCategory
	{
		public CachedLibraryCategory(XmlElement element)
		{
			// Reads the attributes that Save writes; the "B" format of the id parses back into the
			// same Guid.
			Id = new Guid(element.GetAttribute("Id"));
			Version = new ExactVersion(new Version(element.GetAttribute("Version")));
		}
		public Guid Id { get; }
		public IVersion Version { get; }

		public static void Save(XmlWriter writer, ILibraryCategory category)
		{
			writer.WriteStartElement("LibraryCategory");
			writer.WriteAttributeString("Id", category.Id.ToString("B"));
			writer.WriteAttributeString("Version", category.Version.ToVersion().ToString());
			writer.WriteEndElement();
		}
	}

	public class CodeMeterLibraryLicenseInfo : ICodeMeterLibraryLicenseInfo2
	{
		public CodeMeterLibraryLicenseInfo(string stProductName, uint nFirmCode, uint nProductCode, string stActivationUrl, string stActivationMail, IEnumerable<uint> alternativeFirmCodes)
		{
			ProductName = stProductName; FirmCode = nFirmCode; ProductCode = nProductCode; ActivationUrl = stActivationUrl; ActivationMail = stActivationMail; AlternativeFirmCodes = alternativeFirmCodes;
		}
		public string ProductName { get; }
		public uint FirmCode { get; }
		public uint ProductCode { get; }
		public string ActivationUrl { get; }
		public string ActivationMail { get; }
		public IEnumerable<uint> AlternativeFirmCodes { get; }
	}

	/// <summary>A fixed library version.</summary>
	[TypeGuid("{2B9D4F61-7A3C-4E58-8D1B-6F0A3C5E9B27}")]
	public class ExactVersion : AbstractVersion, IArchivable
	{
		/// <summary>
		/// Stays null after the parameterless constructor until SetSerializableValue sets it.
		/// </summary>
		private Version _version;
		private ExactVersion() { }
		public ExactVersion(Version version) { _version = version; }
		public override Version ToVersion() => _version;
		public override string ToString() => _version.ToString();
		public string[] GetSerializableValueNames() => new[] { "Version" };
		public object GetSerializableValue(string stValueName) => _version;
		/// <summary>
		/// Accepts a Version or any value whose text parses as one, such as "3.5.1".
		/// </summary>
		public void SetSerializableValue(string stValueName, object value) => _version = value as Version ?? new Version(value.ToString());
		public void AfterDeserialize() { }
	}

	/// <summary>"*": the newest installed version.</summary>
	public class NewestVersion : AbstractVersion
	{
		/// <summary>
		/// An empty sequence yields null.
		/// </summary>
		public Version Evaluate(IEnumerable<Version> versions) => versions.Max();
		public override Version ToVersion() => null;
		public override string ToString() => "*";
	}

	/// <summary>"=": the version of the container library.</summary>
	public class SameAsContainerVersion : AbstractVersion
	{
		public override Version ToVersion() => null;
		public override string ToString() => "=";
	}

	/// <summary>Orders display names without regard to case.</summary>
	public class DisplayNameComparer : IEqualityComparer<string>
	{
		public static readonly DisplayNameComparer Singleton = new DisplayNameComparer();
		/// <summary>
		/// Case-insensitive; the hash maps null to the empty string's hash, so two nulls compare
		/// equal and hash alike.
		/// </summary>
		public bool Equals(string x, string y) => string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
		public int GetHashCode(string obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj ?? string.Empty);
	}

	public class ConsistencyCheckResult
	{
		/// <summary>
		/// The messages are copied into an array at construction.
		/// </summary>
		public ConsistencyCheckResult(EConsistencyResult result, IEnumerable<Core.Messages.MessageProvider> messages) { Result = result; Messages = messages.ToArray(); }
		public EConsistencyResult Result { get; }
		public Core.Messages.MessageProvider[] Messages { get; }
	}

	public class CompoundOperationItem
	{
		public CompoundOperationItem(bool bInstallation, IManagedLibrary managedLibrary) { Installation = bInstallation; ManagedLibrary = managedLibrary; }
		public bool Installation { get; }
		public IManagedLibrary ManagedLibrary { get; }
	}

	/// <summary>The repository's libraries for the library browser, kept in a file beside the repository cache.</summary>
	public class LocalLibraryBrowser : ILibraryBrowser
	{
		private readonly AbstractFileBasedManagedLibraryRepository _repository;

		public LocalLibraryBrowser(AbstractFileBasedManagedLibraryRepository repository, Core.Objects.IProgressCallback callback, bool bNewestVersionsOnly, bool bComplete)
		{
			_repository = repository;
			// Without bComplete, Libraries stays null and the add, remove and cache methods do
			// nothing to it; with bNewestVersionsOnly, a library is dropped when one with the same
			// title and company (compared with case) has a higher version.
			if (bComplete)
				Libraries = repository.GetAllLibraries().Where(l => !bNewestVersionsOnly || !repository.GetAllLibraries().Any(o => o.Title == l.Title && o.Company == l.Company && o.Version > l.Version)).ToList();
		}

		public List<IManagedLibrary> Libraries { get; private set; }

		public void AddLibrary(IManagedLibrary library, string stPath, bool bWriteCache)
		{
			Libraries?.Add(library);
			if (bWriteCache) WriteCache();
		}

		public void RemoveLibrary(IManagedLibrary library, bool bWriteCache)
		{
			Libraries?.Remove(library);
			if (bWriteCache) WriteCache();
		}

		public void WriteCache()
		{
			// Writes one display name per line into "browsercache" at the repository root, and
			// only when that folder exists.
			if (Libraries != null && Directory.Exists(_repository.RootFolder))
				File.WriteAllLines(Path.Combine(_repository.RootFolder, "browsercache"), Libraries.Select(l => l.DisplayName));
		}
	}

	/// <summary>An unavailable library offered for download from a library server.</summary>
	public class LibraryDownloadItem : ILibraryDownloadItem
	{
		public string Title { get; set; }
		public string Company { get; set; }
		public string Version { get; set; }
	}

	/// <summary>
	/// The library exceptions below derive from this type, so catching it covers them all; the load
	/// exception copies the inner message into its own.
	/// </summary>
	[Serializable] public class ManagedLibraryException : Exception { public ManagedLibraryException(string stMessage, Exception inner = null) : base(stMessage, inner) { } }
	[Serializable] public class ManagedLibraryRepositoryNotAvailableException : ManagedLibraryException { public ManagedLibraryRepositoryNotAvailableException(string stName, string stRootFolder) : base($"The library repository '{stName}' ({stRootFolder}) is not available.") { } }
	[Serializable] public class ManagedLibraryNotVerifiedException : ManagedLibraryException { public ManagedLibraryNotVerifiedException(string stLibrary) : base($"The signature of the library '{stLibrary}' could not be verified.") { } }
	[Serializable] public class ManagedLibraryLoadException : ManagedLibraryException { public ManagedLibraryLoadException(Exception inner) : base("The library could not be loaded: " + inner.Message, inner) { } }
	[Serializable] public class ManagedLibraryNoProjectInfoException : ManagedLibraryException { public ManagedLibraryNoProjectInfoException() : base("The library has no project information.") { } }
	[Serializable] public class ManagedLibraryNoTitleException : ManagedLibraryException { public ManagedLibraryNoTitleException() : base("The project information of the library has no title.") { } }
	[Serializable] public class ManagedLibraryNoVersionException : ManagedLibraryException { public ManagedLibraryNoVersionException() : base("The project information of the library has no version.") { } }
	[Serializable] public class ManagedLibraryNoCompanyException : ManagedLibraryException { public ManagedLibraryNoCompanyException() : base("The project information of the library has no company.") { } }
	[Serializable] public class ManagedLibraryIsInBlacklistException : ManagedLibraryException { public ManagedLibraryIsInBlacklistException(string stLibrary) : base($"The library '{stLibrary}' is blacklisted.") { } }
	[Serializable] public class ManagedLibraryWrongExtensionException : ManagedLibraryException { public ManagedLibraryWrongExtensionException(string stExtension) : base($"The library file must have the extension '{stExtension}'.") { } }
	[Serializable] public class ManagedLibraryReferencesUnmanagedLibraryException : ManagedLibraryException { public ManagedLibraryReferencesUnmanagedLibraryException() : base("The library references a library that is not managed.") { } }
	[Serializable] public class ManagedLibraryIncompatibleException : ManagedLibraryException { public ManagedLibraryIncompatibleException(string stPath, string stLibrary, string stReason) : base($"'{stPath}' is incompatible with '{stLibrary}': {stReason}") { } }
	[Serializable] public class ManagedLibraryNotInstalledException : ManagedLibraryException { public ManagedLibraryNotInstalledException(string stLibrary) : base($"The library '{stLibrary}' is not installed.") { } }
}
