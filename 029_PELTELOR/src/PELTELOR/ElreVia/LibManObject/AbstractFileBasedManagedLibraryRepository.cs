/*
 * Keeps a folder tree of libraries under RootFolder, laid out as company/title/version, and keeps
 * an XML index of it in a cache file so lookups need not scan the disk. The in-memory dictionaries
 * of libraries (by display name) and categories (by id) are shared under _cacheLock.
 * AssertUpToDateCache loads them lazily from the file through ReadCache, or rebuilds them with
 * CollectCache and writes them back with WriteCache. A background thread drops the library
 * dictionary whenever the file vanishes or is written after the recorded timestamp, so the next
 * access reloads it. InstallLibrary reads the project info, checks interface compatibility with
 * the neighbouring versions through a temporary SANDBOX_ install, and then DoInstallLibrary copies
 * the files and updates the cache and the library browser. Between BeginCompoundOperation and the
 * matching EndCompoundOperation, cache writes and Installed/Uninstalled events are held back and
 * replayed at the end.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using System.Threading;
using System.Text;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Security;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.ProjectInfoObject;

namespace PELTELOR.ElreVia.LibManObject
{
    /// <summary>
    /// Every path is derived from RootFolder. A library lives in RootFolder/company/title/version,
    /// and the cache file and the profile file sit directly in RootFolder.
    /// </summary>
    [SuppressMessage("Major Code Smell", "S1200:Classes should not be coupled to too many other classes (Single Responsibility Principle)")]
    public abstract class AbstractFileBasedManagedLibraryRepository : AbstractManagedLibraryRepository
    {
        /// <summary>
        /// Part of the cache file name. When WriteCache is asked to delete other cache files, it
        /// removes every file whose name starts with "cache" and differs from CACHE_FILE. A
        /// different value here therefore makes the existing cache files be ignored and later
        /// removed.
        /// </summary>
        private const string CACHE_FILE_VERSION = "3-5-15-0";
        private const string CACHE_FILE = "cache." + CACHE_FILE_VERSION;
        /// <summary>
        /// Only CreateLibraryProfileStream and OpenLibraryProfileStream use this name. It does not
        /// start with "cache", so the cache cleanup in WriteCache leaves it alone.
        /// </summary>
        private const string PROFILE_FILE = "profile";

        /// <remarks>Obsolete version of cache file.</remarks>
        private const string CACHE_FILE_BEFORE_SP15 = "cache";

        #region Cache

        /// <summary>
        /// Guards the two *RequiresLock dictionaries and the cache file timestamp. The monitoring
        /// thread locks on it too, and Monitor is reentrant, so methods that already hold it may
        /// still read CachedLibraries.
        /// </summary>
        private readonly object _cacheLock = new object();

        /// <remarks>This requires _cacheLock for locking.</remarks>
        private LDictionary<string, IManagedLibrary> _cachedLibrariesRequiresLock;

        /// <remarks>This requires _cacheLock for locking.</remarks>
        private LDictionary<Guid, ILibraryCategory> _cachedLibraryCategoriesRequiresLock;

        /// <summary>
        /// Results of NewestVersion evaluations, keyed by "title, company, constraint". The stored
        /// value may be null. It is emptied by HandleInstalled and HandleUninstalled and is used
        /// without _cacheLock.
        /// </summary>
        private readonly LDictionary<string, Version> _cachedNewestVersions;
        /// <summary>
        /// Maps a display name to the file found for it. GetFilePath checks that the file still
        /// exists before returning an entry.
        /// </summary>
        private readonly LDictionary<string, string> _cachedFilePaths;

        #endregion
        #region Compound operation

        /// <summary>
        /// Installs and uninstalls recorded while a compound operation is open.
        /// EndCompoundOperation raises their events in the order they were added.
        /// </summary>
        private readonly LList<CompoundOperationItem> _compoundOperationItems;

        /// <summary>
        /// Nesting depth of BeginCompoundOperation calls. A value above zero defers cache writes
        /// and events.
        /// </summary>
        private int _compoundOperationDepth = 0;

        /// <remarks>This requires _cacheLock for locking.</remarks>
        private DateTime _cacheFileTimestampRequiresLock = DateTime.MinValue;

        #endregion

        /// <summary>
        /// Guards the lazy creation of _libraryBrowser in GetLibraryBrowserInternal.
        /// </summary>
        private readonly object _libraryBrowserLock = new object();
        private LocalLibraryBrowser _libraryBrowser;

        protected AbstractFileBasedManagedLibraryRepository()
        {
            // The monitoring thread loops forever with a one-second pause. Being a background
            // thread, it does not keep the process alive.
            Thread monitoringFileThread = new Thread(UpdateCacheFileTimestampThreadFunc);
            monitoringFileThread.IsBackground = true;
            monitoringFileThread.Start();

            _cachedNewestVersions = new LDictionary<string, Version>();
            _cachedFilePaths = new LDictionary<string, string>();
            _compoundOperationItems = new LList<CompoundOperationItem>();
        }

        #region Common

        /// <summary>
        /// Returns true only when the root folder exists and the repository is enabled. Otherwise
        /// it throws or returns false, depending on the flag. The catch blocks of the public
        /// lookups call it with true, so an unavailable repository surfaces as
        /// ManagedLibraryRepositoryNotAvailableException instead of the raw I/O error.
        /// </summary>
        public override bool CheckAvailability(bool bThrowOnFailure)
        {
            if (Directory.Exists(RootFolder) && Enabled) {
                return true;
            }

            if (bThrowOnFailure) {
                throw new ManagedLibraryRepositoryNotAvailableException(Name, RootFolder);
            } else {
                return false;
            }
        }

        /// <summary>
        /// Removes only the current cache file. The monitoring thread then drops the in-memory
        /// libraries, and the next access finds ReadCache failing on the missing file, so
        /// AssertUpToDateCache rebuilds the cache by scanning and writes it anew.
        /// </summary>
        internal override void DeleteCache()
        {
            string cacheFile = Path.Combine(RootFolder, CACHE_FILE);
            if (AuthFile.Exists(cacheFile)) {
                AuthFile.Delete(cacheFile);
            }
        }

        /// <summary>
        /// Variant that flattens the message providers of the other overload into plain strings.
        /// </summary>
        public EConsistencyResult CheckConsistency(out string[] messages)
        {
            ConsistencyCheckResult consistencyCheckResult = CheckConsistency();
            messages = consistencyCheckResult.Messages.Select(mp => mp.Message).ToArray();
            return consistencyCheckResult.Result;
        }

        /// <summary>
        /// Decides in stages. A readable, current cache file means Consistent. With no cache file,
        /// the folder is created if needed and scanned, and one or more libraries found means
        /// Consistent. An empty folder also counts as Consistent. Otherwise the result is returned
        /// with at least one message. For example, an outdated cache file in a non-empty folder
        /// yields OutdatedCache with the "does not appear to be a repository" message, because the
        /// scan step is skipped when a cache file exists.
        /// </summary>
        public override ConsistencyCheckResult CheckConsistency()
        {
            try {
                LList<MessageProvider> messages = new LList<MessageProvider>();

                EConsistencyResult result = EConsistencyResult.Inconsistent;

                string cacheFile = Path.Combine(RootFolder, CACHE_FILE);
                if (AuthFile.Exists(cacheFile)) {
                    LDictionary<string, IManagedLibrary> cachedLibraries;
                    LDictionary<Guid, ILibraryCategory> cachedLibraryCategories;
                    result = ReadCache(RootFolder, out cachedLibraries, out cachedLibraryCategories);
                    if (result == EConsistencyResult.Consistent) {
                        return new ConsistencyCheckResult(EConsistencyResult.Consistent, messages);
                    }
                }

                // Checked again because ReadCache above only ran when the file existed. A cache
                // file that exists but failed to read falls straight through to the empty-folder
                // test without a scan.
                if (!AuthFile.Exists(cacheFile)) {
                    // It's possible, that the cache didn't exist, because the folder also didn't exist. 
                    // In that case, we want to create the folder.
                    if (!Directory.Exists(RootFolder)) {
                        Directory.CreateDirectory(RootFolder);
                    }

                    LDictionary<string, IManagedLibrary> cachedLibraries;
                    LDictionary<Guid, ILibraryCategory> cachedLibraryCategories;
                    // CollectCache reports only libraries that lack project info. When it reports
                    // any, it clears both dictionaries, so the count test below fails and the
                    // messages are kept for the result.
                    messages.AddRange(CollectCache(RootFolder, out cachedLibraries, out cachedLibraryCategories));
                    if (cachedLibraries != null && cachedLibraries.Count > 0) {
                        return new ConsistencyCheckResult(EConsistencyResult.Consistent, messages);
                    }
                }

                // A folder that was just created above, or one holding nothing, counts as a usable
                // new repository.
                if (Directory.GetFileSystemEntries(RootFolder).Length == 0) {
                    return new ConsistencyCheckResult(EConsistencyResult.Consistent, messages);
                }

                if (!messages.Any()) {
                    messages.Add(new MessageProvider(string.Format(Strings.FolderDoesNotAppearToBeARepository, RootFolder)));
                }

                return new ConsistencyCheckResult(result, messages);
            } catch {
                // When the repository has become unavailable meanwhile (folder gone or disabled),
                // the failure is reported as Consistent with no messages. Any other failure is
                // rethrown.
                if (!CheckAvailability(false)) {
                    return new ConsistencyCheckResult(EConsistencyResult.Consistent, Array.Empty<MessageProvider>());
                } else {
                    throw;
                }
            }
        }

        /// <summary>
        /// Compares the cache file's write time with the timestamp recorded under the lock. The
        /// writers in this class record DateTime.Now after writing, which is not earlier than the
        /// file's write time, so only a write made elsewhere, or a deleted file, clears the
        /// libraries. The categories dictionary is left in place and is replaced together with the
        /// libraries on the next load.
        /// </summary>
        private void UpdateCacheFileTimestampThreadFunc()
        {
            while (true) {
                lock (_cacheLock) {
                    if (_cachedLibrariesRequiresLock != null) {
                        FileInfo cacheFileInfo = new FileInfo(Path.Combine(RootFolder, CACHE_FILE));
                        if (!cacheFileInfo.Exists || cacheFileInfo.LastWriteTime > _cacheFileTimestampRequiresLock) {
                            _cachedLibrariesRequiresLock = null;
                        }
                    }
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Returns the shared dictionary itself, not a copy, after making sure it is loaded.
        /// Callers such as AddLibraryToCache change the cache through it.
        /// </summary>
        private IDictionary<string, IManagedLibrary> CachedLibraries
        {
            get
            {
                lock (_cacheLock) {
                    AssertUpToDateCache();
                    return _cachedLibrariesRequiresLock;
                }
            }
        }

        private IDictionary<Guid, ILibraryCategory> CachedLibraryCategories
        {
            get
            {
                lock (_cacheLock) {
                    AssertUpToDateCache();
                    return _cachedLibraryCategoriesRequiresLock;
                }
            }
        }

        /// <summary>
        /// When the libraries are already loaded, nothing happens. Otherwise ReadCache tries the
        /// file and the file's timestamp is recorded. Any result other than Consistent (missing,
        /// outdated, invalid or unreadable file) leads to a full scan with CollectCache and a write
        /// of the result, without deleting other cache files.
        /// </summary>
        private void AssertUpToDateCache()
        {
            // ASSERT: The _cacheLock is acquired by our caller !!!

            EConsistencyResult result = (_cachedLibrariesRequiresLock != null) ? EConsistencyResult.Consistent : EConsistencyResult.Inconsistent;

            // Try reloading the cache file if it is available: check the consistency anyway to get the right timestamp.
            if (result != EConsistencyResult.Consistent) {
                string cacheFile = Path.Combine(RootFolder, CACHE_FILE);
                result = ReadCache(RootFolder, out _cachedLibrariesRequiresLock, out _cachedLibraryCategoriesRequiresLock);
                // The timestamp is taken even after a failed read. The rebuild below then
                // overwrites it with the time of its own write.
                _cacheFileTimestampRequiresLock = new FileInfo(cacheFile).LastWriteTime;
            }

            // Rebuild the cache and flush it to disk.
            if (result != EConsistencyResult.Consistent) {
                CollectCache(RootFolder, out _cachedLibrariesRequiresLock, out _cachedLibraryCategoriesRequiresLock);
                WriteCache(RootFolder, _cachedLibrariesRequiresLock, _cachedLibraryCategoriesRequiresLock, false);
                // Taken after the write, so the monitoring thread sees a file time that is not
                // later than this and keeps the fresh cache.
                _cacheFileTimestampRequiresLock = DateTime.Now;
            }
        }

        /// <summary>
        /// Each CachedLibraries or CachedLibraryCategories access takes _cacheLock and may load the
        /// cache first. The library replaces any entry with the same display name. A category
        /// replaces an existing one only when its version is equal or higher: an incoming 1.2
        /// replaces a cached 1.1, while an incoming 1.0 keeps 1.1. The file path is remembered for
        /// GetFilePath.
        /// </summary>
        private void AddLibraryToCache(IManagedLibrary managedLibrary, string path)
        {
            Debug.Assert(managedLibrary != null);
            CachedLibraries[managedLibrary.DisplayName] = managedLibrary;
            ILibraryCategory[] categories = managedLibrary.ProjectInfo.GetValue("LibraryCategories") as ILibraryCategory[];
            if (categories != null) {
                foreach (ILibraryCategory category in categories) {
                    if (CachedLibraryCategories.ContainsKey(category.Id)) {
                        // In the cache file we only expect LibraryCategoy elements with a version
                        Version versionExisting = CachedLibraryCategories[category.Id].Version.ToVersion();
                        if (category.Version.ToVersion() >= versionExisting) {
                            CachedLibraryCategories[category.Id] = category;
                        }
                    }
                    else {
                        CachedLibraryCategories[category.Id] = category;
                    }
                }
            }
            _cachedFilePaths[managedLibrary.DisplayName] = path;
        }

        /// <summary>
        /// When the library dictionary is not loaded, only the path entry is dropped. The next load
        /// comes from disk, where the library folder has already been deleted. The signature info
        /// of the cached object is invalidated before the entry is removed.
        /// </summary>
        private void RemoveLibraryFromCache(IManagedLibrary managedLibrary)
        {
            Debug.Assert(managedLibrary != null);
            lock (_cacheLock) {
                if (_cachedLibrariesRequiresLock != null) {
                    _cachedLibrariesRequiresLock.TryGetValue(managedLibrary.DisplayName, out IManagedLibrary installedLibrary);
                    if (installedLibrary is ManagedLibrary managedInstalledLibrary) {
                        managedInstalledLibrary.InvalidateSignatureInfo();
                    }
                    _cachedLibrariesRequiresLock.Remove(managedLibrary.DisplayName);
                }
                // We don't remove the category information from the cache, because it is difficult to identify what can be removed 
                // safely and I suspect the gain is not large. We can clear the whole cache, if it becomes a problem.
            }
            _cachedFilePaths.Remove(managedLibrary.DisplayName);
        }

        /// <summary>
        /// Deletes the documentation folder of this version under the library's documentation root.
        /// The whole library folder goes when no version is left in it, and the enclosing company
        /// folder goes when it has no subfolders. Nothing happens when the provider reports no root
        /// or the root folder does not exist.
        /// </summary>
        internal static void RemoveLibraryDocumentation(IManagedLibrary managedLibrary)
        {
            Debug.Assert(managedLibrary != null);

            Version newestversion = null;
            DocumentationProvider dp = (((IManagedLibraryManager10)APEnvironment.ManagedLibraryMgr).DocumentationProvider) as DocumentationProvider;
            string stLibDocRoot = dp.LibraryRootPath(managedLibrary.DisplayName, out int estimatedSize, out string stOrigFullName, out string stCompany, out newestversion);

            if (!string.IsNullOrEmpty(stLibDocRoot) && Directory.Exists(stLibDocRoot)) {
                string stVersion = managedLibrary.Version.ToString();

                DeleteDirectory(Path.Combine(stLibDocRoot, stVersion));

                // check if that was the last available version and therefore can delete the entire library directory
                if (dp.GetNewestVersion(stLibDocRoot) == null) {
                    DeleteDirectory(stLibDocRoot);
                }

                string stCompanyPath = Path.GetDirectoryName(stLibDocRoot);

                if (Directory.GetDirectories(stCompanyPath).Length == 0) {
                    DeleteDirectory(stCompanyPath);
                }
            }
        }

        /// <summary>
        /// Returns InvalidCache for a wrong root element or a missing or non-numeric
        /// TimestampLegacyCache. It returns OutdatedCache when the stored value is below the legacy
        /// file's UTC ticks: with a legacy file written at ticks T, a stored value under T is
        /// outdated, and with no legacy file the current value is -1, so any stored number passes.
        /// A missing folder gives ExpectedFolderMissing, and any other exception gives
        /// Inconsistent. In these failure cases, both outs are null.
        /// </summary>
        private static EConsistencyResult ReadCache(string stRootFolder, out LDictionary<string, IManagedLibrary> cachedLibraries, out LDictionary<Guid, ILibraryCategory> cachedLibraryCategories)
        {
            string stCacheFile = Path.Combine(stRootFolder, CACHE_FILE);

            try {
                cachedLibraries = new LDictionary<string, IManagedLibrary>(DisplayNameComparer.Singleton);
                cachedLibraryCategories = new LDictionary<Guid, ILibraryCategory>();

                string stRootDir = Path.GetDirectoryName(stCacheFile);

                XmlDocument xml = new XmlDocument();
                // Without a resolver, loading does not fetch external DTDs or entities referenced
                // by the file.
                xml.XmlResolver = null;
                // Shares read and write so that another process may hold the file open while this
                // one reads it.
                using (AuthFileStream stream = AuthFile.Open(stCacheFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    xml.Load(stream);
                }

                if (xml.DocumentElement.Name != "LibraryRepository") {
                    return EConsistencyResult.InvalidCache;
                }

                long timestampLegacyCache = GetTimestampLegacyCacheTimestamp(stRootFolder);
                string timestampLegacyCacheString = xml.DocumentElement.GetAttribute("TimestampLegacyCache");
                long timestampLegacyCacheStored = -1;
                if (long.TryParse(timestampLegacyCacheString, out timestampLegacyCacheStored)) {
                    if (timestampLegacyCacheStored < timestampLegacyCache) {
                        return EConsistencyResult.OutdatedCache;
                    }
                }
                else {
                    return EConsistencyResult.InvalidCache;
                }

                foreach (XmlNode child in xml.DocumentElement.ChildNodes) {
                    if (child is XmlElement && child.Name == "Library") {
                        // Paths are stored relative to the repository root by WriteCache. Absolute
                        // paths are accepted as they stand.
                        string stPath = MakeAbsolute(stRootDir, ((XmlElement)child).GetAttribute("Path"));
                        string stTitle = ((XmlElement)child).GetAttribute("Title");
                        string stVersion = ((XmlElement)child).GetAttribute("Version");
                        string stCompany = ((XmlElement)child).GetAttribute("Company");
                        string stDefaultNamespace = ((XmlElement)child).GetAttribute("DefaultNamespace");
                        string strCategoryIds = ((XmlElement)child).GetAttribute("CategoryIds");
                        string strFirmCode = ((XmlElement)child).GetAttribute("FirmCode");
                        string strProductCode = ((XmlElement)child).GetAttribute("ProductCode");
                        string strActivationUrl = ((XmlElement)child).GetAttribute("ActivationUrl");
                        string strActivationMail = ((XmlElement)child).GetAttribute("ActivationMail");
                        string strAlternativeFirmCodes = ((XmlElement)child).GetAttribute("AlternativeFirmCodes");

                        // A malformed Version attribute throws here and makes the whole read
                        // Inconsistent, which triggers a rescan.
                        Version version = new Version(stVersion);

                        Guid[] categoryIds;
                        if (strCategoryIds.Trim().Length > 0) {
                            // WriteCache joins the ids with ';' in the braced "B" format, which
                            // the Guid constructor parses back. An unparsable id fails the whole
                            // read.
                            string[] astrCategoryIds = strCategoryIds.Split(new[] { ';' });
                            categoryIds = new Guid[astrCategoryIds.Length];
                            for (int i = 0; i < astrCategoryIds.Length; i++) {
                                categoryIds[i] = new Guid(astrCategoryIds[i]);
                            }
                        }
                        else {
                            categoryIds = new Guid[0];
                        }

                        ILibraryLicenseInfo licenseInfo = null;
                        // License info is built only when both codes are present. Parse failures
                        // leave the library without license info instead of failing the read.
                        if (!string.IsNullOrEmpty(strFirmCode) && !string.IsNullOrEmpty(strProductCode)) {
                            try {
                                uint firmCode = uint.Parse(strFirmCode);
                                uint productCode = uint.Parse(strProductCode);
                                string productName = string.Format("{0}, {1} ({2})", stTitle, stVersion, stCompany);
                                // WriteCache stores the alternative codes joined with ','.
                                IEnumerable<uint> alternativeFirmCodes = Common.ParseFirmCodes(strAlternativeFirmCodes);
                                licenseInfo = new CodeMeterLibraryLicenseInfo(productName, firmCode, productCode, strActivationUrl, strActivationMail, alternativeFirmCodes);
                            }
                            catch {
                            }
                        }

                        // The stored path only locates the version folder. The real library file
                        // is looked up again, in the order of ALL_LIB_EXTENSIONS, so a file
                        // written with a changed extension (see WriteCache) is still found. An
                        // entry whose folder holds none is skipped, and the later entries are read.
                        DirectoryInfo dir = new DirectoryInfo(Path.GetDirectoryName(stPath));
                        FileInfo[] files = null;
                        foreach (string ext in ManagedLibraryManager.ALL_LIB_EXTENSIONS) {
                            files = dir.GetFiles("*." + ext);
                            if (files.Length > 0) {
                                break;
                            }
                        }
                        if (files == null || files.Length == 0) {
                            continue;
                        }
                        stPath = files[0].FullName;

                        // Entries are keyed by display name through DisplayNameComparer. A later
                        // element with an equal name overwrites an earlier one.
                        ManagedLibrary managedLibrary = new ManagedLibrary(stPath, stTitle, version, stCompany, stDefaultNamespace, categoryIds, licenseInfo);
                        cachedLibraries[managedLibrary.DisplayName] = managedLibrary;

                    } else if (child is XmlElement && child.Name == "LibraryCategory") {
                        CachedLibraryCategory libCat = new CachedLibraryCategory((XmlElement)child);
                        cachedLibraryCategories[libCat.Id] = libCat;
                    }
                }

                return EConsistencyResult.Consistent;

            } catch (DirectoryNotFoundException) {
                cachedLibraries = null;
                cachedLibraryCategories = null;
                return EConsistencyResult.ExpectedFolderMissing;
            } catch {
                cachedLibraries = null;
                cachedLibraryCategories = null;
                return EConsistencyResult.Inconsistent;
            }
        }

        /// <summary>
        /// The two results that callers may treat as expected instead of reporting.
        /// </summary>
        internal static bool IsConsistencyResultToIgnoreSilently(EConsistencyResult eConsistencyResultToCheck)
        {
            return eConsistencyResultToCheck == EConsistencyResult.ExpectedFolderMissing || eConsistencyResultToCheck == EConsistencyResult.OutdatedCache;
        }

        /// <summary>
        /// Returns the legacy file's last write time as UTC ticks, or -1 when that file does not
        /// exist. ReadCache and WriteCache compare this number with the attribute stored in the
        /// cache.
        /// </summary>
        private static long GetTimestampLegacyCacheTimestamp(string stRootFolder)
        {
            long timestampLegacyCache = -1;
            string cacheFileLegacy = Path.Combine(stRootFolder, CACHE_FILE_BEFORE_SP15);
            if (AuthFile.Exists(cacheFileLegacy)) {
                timestampLegacyCache = AuthFile.GetLastWriteTimeUtc(cacheFileLegacy).Ticks;
            }
            return timestampLegacyCache;
        }

        /// <summary>
        /// Does nothing when either dictionary is not loaded. The XML is written as UTF-16 with the
        /// current legacy timestamp on the root, so a later ReadCache accepts it until the legacy
        /// file is rewritten.
        /// </summary>
        private static void WriteCache(string stRootFolder, IDictionary<string, IManagedLibrary> cachedLibraries, IDictionary<Guid, ILibraryCategory> cachedLibraryCategories, bool bDeleteOtherCacheFiles)
        {
            if (cachedLibraries == null || cachedLibraryCategories == null) { return; }

            string stCacheFile = Path.Combine(stRootFolder, CACHE_FILE);
            string stRootDir = Path.GetDirectoryName(stCacheFile);

            // Create truncates, so a shorter cache leaves no stale bytes behind. The file is opened
            // before anything is written, and an exception between here and Close leaves the
            // stream open.
            XmlTextWriter writer = new XmlTextWriter(AuthFile.Create(stCacheFile), Encoding.Unicode);
            writer.Formatting = Formatting.Indented;
            writer.WriteStartElement("LibraryRepository");
            long timestampLegacyCache = GetTimestampLegacyCacheTimestamp(stRootFolder);
            writer.WriteAttributeString("TimestampLegacyCache", XmlConvert.ToString(timestampLegacyCache));

            // Each cached value is cast to ManagedLibrary, so an entry of another type makes the
            // write throw.
            foreach (ManagedLibrary managedLibrary in cachedLibraries.Values) {
                Guid[] categoryIds = managedLibrary.CategoryIds;
                string[] astrCategoryIds = new string[categoryIds != null ? categoryIds.Length : 0];
                for (int i = 0; i < astrCategoryIds.Length; i++) {
                    astrCategoryIds[i] = categoryIds[i].ToString("B");
                }
                string path = managedLibrary.Path;
                // Any extension other than the default is recorded as ".compiled-library". For
                // example, "x.compiled-library-ge33" is written as "x.compiled-library", and
                // ReadCache finds the actual file again by searching the folder.
                if (!string.Equals(Path.GetExtension(path), ManagedLibraryManager.DEFAULT_LIBRARY_EXTENSION, StringComparison.OrdinalIgnoreCase)) {
                    path = Path.ChangeExtension(path, ".compiled-library");
                }
                writer.WriteStartElement("Library");
                writer.WriteAttributeString("Path", MakeRelative(stRootDir, path));
                writer.WriteAttributeString("Title", managedLibrary.Title);
                writer.WriteAttributeString("Version", managedLibrary.Version.ToString());
                writer.WriteAttributeString("Company", managedLibrary.Company);
                writer.WriteAttributeString("DefaultNamespace", managedLibrary.DefaultNamespace);
                writer.WriteAttributeString("CategoryIds", string.Join(";", astrCategoryIds));

                ICodeMeterLibraryLicenseInfo cmLicInfo = managedLibrary?.RequiredLicenseInfo as ICodeMeterLibraryLicenseInfo;
                if (cmLicInfo != null) {
                    writer.WriteAttributeString("FirmCode", cmLicInfo.FirmCode.ToString(CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("ProductCode", cmLicInfo.ProductCode.ToString(CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("ActivationUrl", cmLicInfo.ActivationUrl ?? string.Empty);
                    writer.WriteAttributeString("ActivationMail", cmLicInfo.ActivationMail ?? string.Empty);
                }

                ICodeMeterLibraryLicenseInfo2 cmLicInfo2 = managedLibrary?.RequiredLicenseInfo as ICodeMeterLibraryLicenseInfo2;
                if (cmLicInfo2?.AlternativeFirmCodes != null && cmLicInfo2.AlternativeFirmCodes.Any()) {
                    writer.WriteAttributeString("AlternativeFirmCodes", string.Join(",", cmLicInfo2.AlternativeFirmCodes));
                }
                writer.WriteEndElement();
            }

            foreach (ILibraryCategory libCat in cachedLibraryCategories.Values) {
                CachedLibraryCategory.Save(writer, libCat);
            }

            writer.WriteEndElement();
            writer.Close();


            // Deletes any file whose name before the first dot is exactly "cache" and that is not
            // CACHE_FILE (compared ignoring case). That covers the legacy "cache" file itself,
            // after which GetTimestampLegacyCacheTimestamp returns -1. Failures are ignored.
            if (bDeleteOtherCacheFiles) {
                foreach (string filePath in Directory.EnumerateFiles(stRootFolder)) {
                    // EnumerateFiles yields rooted paths inside stRootFolder, so this leaves just
                    // the file name.
                    string fileName = MakeRelative(stRootFolder, filePath);
                    string[] splitByDot = fileName.Split(new[] { '.' });
                    if (splitByDot.Length > 0 && CACHE_FILE_BEFORE_SP15.Equals(splitByDot[0]) && !CACHE_FILE.Equals(fileName, StringComparison.InvariantCultureIgnoreCase)) {
                        try {
                            AuthFile.Delete(filePath);
                        }
                        catch { }
                    }
                }
            }
        }

        private static string MakeRelative(string stBaseDir, string stPath)
        {
            if (stBaseDir == null) { throw new ArgumentNullException("stBaseDir"); }
            if (stPath == null) { throw new ArgumentNullException("stPath"); }

            if (Path.IsPathRooted(stPath)) {
                return stPath.Substring(stBaseDir.Length).Trim(new[] { '\\', '/' });
            } else {
                return stPath;
            }
        }

        /// <summary>
        /// Inverse of MakeRelative. Relative paths are combined with the base, rooted ones are
        /// returned as they are.
        /// </summary>
        private static string MakeAbsolute(string stBaseDir, string stPath)
        {
            if (stBaseDir == null) { throw new ArgumentNullException("stBaseDir"); }
            if (stPath == null) { throw new ArgumentNullException("stPath"); }

            if (Path.IsPathRooted(stPath)) {
                return stPath;
            } else { 
                return Path.Combine(stBaseDir, stPath);
            }
        }

        #endregion

        #region Librarians

        /// <summary>
        /// Any failure is first checked against availability, so a vanished repository throws the
        /// not-available exception. Otherwise the original exception is rethrown.
        /// </summary>
        public override int GetLibraryCount()
        {
            try {
                return CachedLibraries.Count;
            } catch {
                CheckAvailability(true);
                
                throw;
            }
        }

        public override IManagedLibrary GetLibrary(string stDisplayName)
        {
            if (stDisplayName == null) { throw new ArgumentNullException("stDisplayName"); }

            if (!Common.ParseDisplayName(stDisplayName, out string title, out AbstractVersion version, out string company)) {
                throw new FormatException("stDisplayName");
            }

            try {
                Version evaluatedVersion = EvaluateVersion(title, version, company, true);
                if (evaluatedVersion == null) {
                    // Try again after updating the cache.
                    evaluatedVersion = EvaluateVersion(title, version, company, false);
                    if (evaluatedVersion == null) {
                        return null;
                    }
                }

                if (company == null) {
                    stDisplayName = string.Format("{0}, {1}", title, evaluatedVersion);
                } else {
                    stDisplayName = string.Format("{0}, {1} ({2})", title, evaluatedVersion, company);
                }

                CachedLibraries.TryGetValue(stDisplayName, out IManagedLibrary result);
                return result;

            } catch {
                CheckAvailability(true);

                throw;
            }
        }

        /// <summary>
        /// An exact version is returned as it is, without checking that it is installed. For
        /// NewestVersion, the versions of all libraries with this title and company (ignoring case)
        /// are handed to its Evaluate. The result is stored under the key even when it is null. Any
        /// other constraint throws.
        /// </summary>
        private Version EvaluateVersion(string stTitle, AbstractVersion version, string stCompany, bool bAllowCacheLookup)
        {
            Debug.Assert(stTitle != null);
            Debug.Assert(version != null);
            Debug.Assert(stCompany != null);

            if (version is ExactVersion) {
                return ((ExactVersion)version).ToVersion();
            }

            if (version is SameAsContainerVersion) {
                throw new NotImplementedException("The '=' version constraint for libraries has not been implemented yet.");
            }

            if (version is NewestVersion) {
                string stCacheKey = string.Format("{0}, {1}, {2}", stTitle, stCompany, version);
                if (bAllowCacheLookup && _cachedNewestVersions.TryGetValue(stCacheKey, out Version bestResult)) {
                    return bestResult;
                }

                LList<Version> versionsToConsider = new LList<Version>();
                IList<IManagedLibrary> candidates = GetAllLibraries(stTitle, stCompany);
                Debug.Assert(candidates != null);
                foreach (IManagedLibrary candidate in candidates) {
                    if (string.Compare(stTitle, candidate.Title, StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(stCompany, candidate.Company, StringComparison.OrdinalIgnoreCase) == 0) {
                        versionsToConsider.Add(candidate.Version);
                    }
                }
                // Evaluate receives all matching versions. A null result is cached as well, and
                // GetLibrary's second call is what recomputes it.
                bestResult = ((NewestVersion)version).Evaluate(versionsToConsider);
                _cachedNewestVersions[stCacheKey] = bestResult;
                return bestResult;
            }

            throw new InvalidOperationException("Unknown version contraint.");
        }

        /// <summary>
        /// Returns a snapshot array. Later cache changes do not affect it.
        /// </summary>
        public override IManagedLibrary[] GetAllLibraries()
        {
            try {
                IManagedLibrary[] result = new IManagedLibrary[CachedLibraries.Count];
                CachedLibraries.Values.CopyTo(result, 0);
                return result;
            } catch {
                CheckAvailability(true);

                throw;
            }
        }

        /// <summary>
        /// A null or blank company is treated as "(General)". Title and company are trimmed and
        /// compared ignoring case against the cached values.
        /// </summary>
        private IList<IManagedLibrary> GetAllLibraries(string stTitle, string stCompany)
        {
            Debug.Assert(stTitle != null);
            if (stCompany == null || stCompany.Trim().Length == 0) { stCompany = "(General)"; }
            stCompany = stCompany.Trim();
            stTitle = stTitle.Trim();

            LList<IManagedLibrary> result = new LList<IManagedLibrary>();
            foreach (IManagedLibrary managedLibrary in CachedLibraries.Values) {
                if (string.Equals(stTitle, managedLibrary.Title, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(stCompany, managedLibrary.Company, StringComparison.OrdinalIgnoreCase)) {
                    result.Add(managedLibrary);
                }
            }
            return result;
        }

        /// <summary>
        /// Same matching as the title-and-company GetAllLibraries overload, but it stops at the
        /// first hit. UninstallLibrary uses it to decide whether the title folder can go.
        /// </summary>
        private bool ContainsLibraries(string stTitle, string stCompany)
        {
            Debug.Assert(stTitle != null);
            if (stCompany == null || stCompany.Trim().Length == 0) { stCompany = "(General)"; }
            stCompany = stCompany.Trim();
            stTitle = stTitle.Trim();

            foreach (IManagedLibrary managedLibrary in CachedLibraries.Values) {
                if (string.Equals(stTitle, managedLibrary.Title, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(stCompany, managedLibrary.Company, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Company-only filter with the same "(General)" default and trimming.
        /// </summary>
        private IList<IManagedLibrary> GetAllLibraries(string stCompany)
        {
            if (stCompany == null || stCompany.Trim().Length == 0) { stCompany = "(General)"; }
            stCompany = stCompany.Trim();

            LList<IManagedLibrary> result = new LList<IManagedLibrary>();
            foreach (IManagedLibrary managedLibrary in CachedLibraries.Values) {
                if (string.Equals(stCompany, managedLibrary.Company, StringComparison.OrdinalIgnoreCase)) {
                    result.Add(managedLibrary);
                }
            }
            return result;
        }

        /// <summary>
        /// Lets UninstallLibrary decide whether the company folder can be deleted.
        /// </summary>
        private bool ContainsLibraries(string stCompany)
        {
            if (stCompany == null || stCompany.Trim().Length == 0) { stCompany = "(General)"; }
            stCompany = stCompany.Trim();

            foreach (IManagedLibrary managedLibrary in CachedLibraries.Values) {
                if (string.Equals(stCompany, managedLibrary.Company, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Opens the project and leaves it open. Its handle is returned through projectHandle, and
        /// the caller must close it, as InstallLibrary does in its finally. A silent cancellation
        /// caused by an X509 usage failure becomes ManagedLibraryNotVerifiedException. Any other
        /// silent cancellation leaves project null, so reading project.Handle below fails and
        /// surfaces as ManagedLibraryNoProjectInfoException.
        /// </summary>
        private void GetInterfaceLibraryInfo(string path, out string title, out Version version, out string company, out bool isInterfaceLibrary, out int? projectHandle)
        {
            Debug.Assert(path != null);

            projectHandle = null;

            IProject project = null;
            try {
                project = APEnvironment.Engine.Projects.OpenProject(path, Array.Empty<Guid>());

                Debug.Assert(project != null);

                projectHandle = project.Handle;

            } catch (SilentOperationCancelledException e) {
                if (e.InnerException is X509UsageException) {
                    throw new ManagedLibraryNotVerifiedException(path);
                }
            } catch (Exception e) {
                throw new ManagedLibraryLoadException(e);
            }

            IProjectInfoObject projectInfo = null;
            try {
                IMetaObject metaObj = APEnvironment.ObjectMgr.GetObjectToRead(project.Handle, Common.GUID_PROJECTINFOOBJECT);
                Debug.Assert(metaObj != null);

                projectInfo = (IProjectInfoObject)metaObj.Object;
                Debug.Assert(projectInfo != null);
            } catch {
                throw new ManagedLibraryNoProjectInfoException();
            }

            title = projectInfo.GetValue("Title") as string;
            // A value that is not an IVersion yields null and the no-version exception below.
            version = (projectInfo.GetValue("Version") is IVersion) ? ((IVersion)projectInfo.GetValue("Version")).ToVersion() : null;
            company = projectInfo.GetValue("Company") as string;

            if (string.IsNullOrWhiteSpace(title)) {
                throw new ManagedLibraryNoTitleException();
            }
            if (version == null) {
                throw new ManagedLibraryNoVersionException();
            }
            if (string.IsNullOrWhiteSpace(company)) {
                throw new ManagedLibraryNoCompanyException();
            }

            // True only when the stored value is a bool and that bool is true. A missing or
            // non-bool value means false.
            isInterfaceLibrary = (projectInfo != null && projectInfo.GetValue("IsInterfaceLibrary") is bool && (bool)projectInfo.GetValue("IsInterfaceLibrary"));
        }

        /// <summary>
        /// First tries without overwriting. A null result means the library already exists, and
        /// only then is the callback asked whether to retry with overwrite. The callback may also
        /// throw, as the bool overload of InstallLibrary does.
        /// </summary>
        private IManagedLibrary DoInstallLibrary(string path, QueryOverwriteDelegate queryOverwriteCallback, bool sandbox, int? projectHandle = null)
        {
            IManagedLibrary result = DoInstallLibrary(path, false, sandbox, projectHandle);
            if (result == null && queryOverwriteCallback()) {
                result = DoInstallLibrary(path, true, sandbox, projectHandle);
            }
            return result;
        }

        /// <summary>
        /// Reuses the project behind projectHandle when it is still open. Otherwise it opens the
        /// file itself and sets ownProject, so the finally block closes only what this call opened.
        /// It returns null when the library exists and overwrite is false.
        /// </summary>
        private IManagedLibrary DoInstallLibrary(string path, bool overwrite, bool sandbox, int? projectHandle)
        {
            Debug.Assert(path != null);
            CheckAvailability(true);

            IProject project = null;
            bool ownProject = false;

            try {
                try {
                    if (projectHandle != null) {
                        project = APEnvironment.Engine.Projects.GetProjectByHandle(projectHandle.Value);
                    } else {
                        project = APEnvironment.Engine.Projects.OpenProject(path, Array.Empty<Guid>());
                        ownProject = true;
                    }
                     
                    if (project == null) {
                        project = APEnvironment.Engine.Projects.OpenProject(path, Array.Empty<Guid>());
                        ownProject = true;
                    }

                    Debug.Assert(project != null);

                } catch (Exception e) {
                    throw new ManagedLibraryLoadException(e);
                }

                IProjectInfoObject projectInfo = null;
                try {
                    IMetaObject metaObj = APEnvironment.ObjectMgr.GetObjectToRead(project.Handle, Common.GUID_PROJECTINFOOBJECT);
                    Debug.Assert(metaObj != null);
                    projectInfo = (IProjectInfoObject)metaObj.Object;
                    Debug.Assert(projectInfo != null);
                } catch {
                    throw new ManagedLibraryNoProjectInfoException();
                }

                string title = projectInfo.GetValue("Title") as string;
                IVersion version = projectInfo.GetValue("Version") as IVersion;
                string company = projectInfo.GetValue("Company") as string;
                if (title == null || title.Trim().Length == 0) {
                    throw new ManagedLibraryNoTitleException();
                }
                if (version == null) {
                    throw new ManagedLibraryNoVersionException();
                }
                if (company == null || company.Trim().Length == 0) {
                    throw new ManagedLibraryNoCompanyException();
                }

                // Same display name format as in GetLibrary, used for the blacklist and for error
                // messages.
                string displayName = string.Format("{0}, {1} ({2})", title, version, company);

                // ASSERT: At this point PIO and compiled library could be verified.

                if (APEnvironment.ManagedLibraryMgr.LibraryProfileMgr is ILibraryProfileManager2 && ((ILibraryProfileManager2)APEnvironment.ManagedLibraryMgr.LibraryProfileMgr).Blacklist.Contains(displayName)) {
                    throw new ManagedLibraryIsInBlacklistException(displayName);
                }

                // The prefixes change the destination folder and the stored project info, so a
                // sandbox copy never collides with the real library. InstallLibrary passes no
                // handle for sandbox installs, so these PutValue calls change a project this call
                // opened itself.
                if (sandbox) {
                    title = "SANDBOX_" + title;
                    company = "SANDBOX_" + company;
                    projectInfo.PutValue("Title", title);
                    projectInfo.PutValue("Company", company);
                }

                string stDestFolder = GetLibFolder(title, version.ToVersion(), company);
                FileSystemHelper.CreateDirectoryIfNotExisting(stDestFolder);
                string stLibDestPath = Path.Combine(stDestFolder, Path.GetFileName(path));
                // A project counts as compiled when it carries either language model auxiliary
                // entry.
                bool bIsInstallingCompiledLibrary = APEnvironment.ObjectMgr.ExistsAuxiliaryFileEntry(project.Handle, "__languagemodel") ||
                                                    APEnvironment.ObjectMgr.ExistsAuxiliaryFileEntry(project.Handle, "__languagemodel2");
                string strLibraryLocation = null;
                // The signature is checked only for compiled libraries that have signing
                // activated. The source file is opened as a zip archive and must verify, or the
                // install stops before anything is copied.
                if (bIsInstallingCompiledLibrary && APEnvironment.ProjectInfoServices.GetActivateSigning(projectInfo, out strLibraryLocation)) {
                    // ASSERT: Information about compiled library exists.
                    bool bVerified = false;
                    using (AuthFileStream fs = AuthFile.OpenRead(path))
                    using (AuthZipArchive ar = ManagedLibraryManager.CreateAuthZipArchiveToRead(fs)) {
                        SignatureVerificationInfo verificationInfo = new SignatureVerificationInfo(ar, path);
                        bVerified = verificationInfo.IsVerified;
                    }
                    if (!bVerified) {
                        throw new ManagedLibraryNotVerifiedException(displayName);
                    }
                }

                // A compiled project must have a compiled-library extension. Anything else must
                // have the default library extension.
                if (bIsInstallingCompiledLibrary) {
                    string stExtension = Path.GetExtension(path);
                    if (!ManagedLibraryManager.StaticIsCompiledLibraryPath(path)) {
                        throw new ManagedLibraryWrongExtensionException("." + stExtension);
                    }
                } else if (!string.Equals(Path.GetExtension(path), ManagedLibraryManager.DEFAULT_LIBRARY_EXTENSION, StringComparison.OrdinalIgnoreCase)) {
                    throw new ManagedLibraryWrongExtensionException(ManagedLibraryManager.DEFAULT_LIBRARY_EXTENSION);
                }

                // With overwrite, the library is unloaded first. A compiled install removes the
                // source library files and then all compiled files from the folder. A source
                // install removes the compiled files and the source files with a different base
                // name, so the file copied below keeps its name.
                if (overwrite) {
                    APEnvironment.LibraryLoader.UnloadLibrary(path);
                    if (bIsInstallingCompiledLibrary) {
                        DeleteLibrary(stDestFolder);
                        DeleteDifferentlyNamedCompiledLibrary(stDestFolder, Path.GetFileNameWithoutExtension(path));
                    } else {
                        DeleteCompiledLibrary(stDestFolder);
                        DeleteDifferentlyNamedLibrary(stDestFolder, Path.GetFileNameWithoutExtension(path));
                    }
                } else {
                    // Without overwrite, a library file of any known extension in the folder
                    // counts as an existing installation.
                    if (ManagedLibraryManager.ALL_LIB_EXTENSIONS.Any(libExt => Directory.GetFiles(stDestFolder, "*." + libExt).Length > 0)) {
                        // Not installing because the library exists and we do not overwrite.
                        return null;
                    }
                }

                // A ".compiled-library" project holding the shared data storage schema entry is
                // stored under the ".compiled-library-ge33" extension instead.
                if (bIsInstallingCompiledLibrary && string.Equals(Path.GetExtension(path), ".compiled-library")
                    && APEnvironment.ObjectMgr.ExistsAuxiliaryFileEntry(project.Handle, "__shared_data_storage_schema_table__")) {
                    stLibDestPath = Path.ChangeExtension(stLibDestPath, ".compiled-library-ge33");
                }

                // Clears read-only so that the overwriting copy below can replace the file.
                if (AuthFile.Exists(stLibDestPath)) {
                    AuthFile.SetAttributes(stLibDestPath, AuthFile.GetAttributes(stLibDestPath) & ~FileAttributes.ReadOnly);
                }

                // Reached without overwrite only when the folder held no library file, unless the
                // extension change above produced a name that already exists.
                if (!AuthFile.Exists(stLibDestPath) || overwrite) {
                    AuthFile.Copy(path, stLibDestPath, true);
                } else {
                    // Not installing because the library exists and we do not overwrite.
                    return null;
                }

                // Copy the timestamps of the library that we are installing: This is relevant if the file is placed from outside, because
                // later on we use the last file write time of the cache file for its consistency check.
                try {
                    DateTime timestamp;

                    timestamp = AuthFile.GetCreationTimeUtc(path);
                    AuthFile.SetCreationTimeUtc(stLibDestPath, timestamp);

                    timestamp = AuthFile.GetLastAccessTimeUtc(path);
                    AuthFile.SetLastAccessTimeUtc(stLibDestPath, timestamp);

                    timestamp = AuthFile.GetLastWriteTimeUtc(path);
                    AuthFile.SetLastWriteTimeUtc(stLibDestPath, timestamp);
                } catch {}

                // Cleared again so the installed copy stays writable for later overwrites and
                // deletions.
                if (AuthFile.Exists(stLibDestPath)) {
                    AuthFile.SetAttributes(stLibDestPath, AuthFile.GetAttributes(stLibDestPath) & ~FileAttributes.ReadOnly);
                }

                // We create our own project info file, because we might have modified it to have a SANDBOX_ prefix.
                string stTargetFile = Path.Combine(stDestFolder, ManagedLibrary.PROJECTINFO_FILENAME);
                IArchiveWriter writer = APEnvironment.CreateBinaryArchiveWriter();
                Debug.Assert(writer != null);
                writer.Initialize(stTargetFile, Encoding.Unicode);
                writer.Save(projectInfo);

                // We store our own dependencies information, because the caller might have modified the information with a placeholder library
                // declaration. When later on the information is extracted from our version, libraries are correctly identified.
                string stDependenciesFile = Path.Combine(stDestFolder, ManagedLibrary.DEPENDENCIES_FILENAME);
                LList<string> dependencies = new LList<string>();
                // Walks every object of the project but uses only library manager objects at the
                // root. Each reference must be managed or a placeholder, or the install fails. For
                // a placeholder with resolver G that is not PlaceholderResolution.TypeGuid, "Foo"
                // is stored as "Foo#G".
                Guid[] allObjectGuids = APEnvironment.ObjectMgr.GetAllObjects(project.Handle);
                Debug.Assert(allObjectGuids != null);
                foreach (Guid metaObjectGuid in allObjectGuids) {
                    IMetaObjectStub metaObjectStub = APEnvironment.ObjectMgr.GetMetaObjectStub(project.Handle, metaObjectGuid);
                    Debug.Assert(metaObjectStub != null);

                    // The LibraryManager object itself might be stored in a nonroot folder: We only examine the LibrarManager object if it is not stored in a folder.
                    // This is to avoid the same reference being listed multiple times.
                    if (!typeof(ILibManObject).IsAssignableFrom(metaObjectStub.ObjectType) || metaObjectStub.ParentObjectGuid != Guid.Empty) {
                        continue;
                    }

                    IMetaObject metaObject = APEnvironment.ObjectMgr.GetObjectToRead(project.Handle, metaObjectGuid);
                    Debug.Assert(metaObject != null);
                    ILibManObject libManObject = metaObject.Object as ILibManObject;
                    Debug.Assert(libManObject != null);
                    ILibManItem[] references = libManObject.GetAllLibraries(false);
                    Debug.Assert(references != null);
                    foreach (ILibManItem reference in references) {
                        if (!(reference is IManagedLibManItem) && !(reference is IPlaceholderLibManItem)) {
                            throw new ManagedLibraryReferencesUnmanagedLibraryException();
                        }

                        string id = reference.Name; // This is the DefaultResolutionId for placeholders!
                        if (reference is IPlaceholderLibManItem2 && ((IPlaceholderLibManItem2)reference).ResolverGuid != PlaceholderResolution.TypeGuid) {
                            id = id + "#" + ((IPlaceholderLibManItem2)reference).ResolverGuid.ToString();
                        }

                        dependencies.Add(id);
                    }
                }
                // One id per line in the dependencies file of the version folder.
                AuthFile.WriteAllLines(stDependenciesFile, dependencies);

                ManagedLibrary managedLibrary = new ManagedLibrary(stLibDestPath);
                // The instance returned may be the object already in the cache, updated in place,
                // and that is the one returned to the caller.
                managedLibrary = UpdateLibraryOrAddToCache(managedLibrary, stLibDestPath);

                // We also want to install the documentation, if the library supports documentation.
                if (bIsInstallingCompiledLibrary) {
                    string stLibDocRoot = DocumentationProvider.GetLibraryDocumentationRoot(title, company, version.ToVersion());

                    foreach (string stAuxId in APEnvironment.ObjectMgr.GetAuxiliaryFileEntries(project.Handle)) {
                        // Auxiliary entries named "__lmd__" plus a culture, compared ignoring
                        // case, hold zipped documentation. "__lmd__de" unpacks to the "de" folder,
                        // and a bare "__lmd__" unpacks to the default culture folder.
                        if (stAuxId.Trim().ToLowerInvariant().IndexOf("__lmd__") == 0) {
                            string stCulture = stAuxId.Trim().ToLowerInvariant().Substring("__lmd__".Length);
                            if (stCulture == string.Empty) stCulture = DocumentationProvider.DEFAULT_CULTURE;

                            ChunkedMemoryStream chmemstream_docfile = new ChunkedMemoryStream();
                            APEnvironment.ObjectMgr.GetAuxiliaryFileEntry(project.Handle, stAuxId, chmemstream_docfile);
                            // The stream is rewound because filling it leaves the position at its
                            // end.
                            chmemstream_docfile.Seek(0, SeekOrigin.Begin);
                            DocumentationProvider.Unzip(chmemstream_docfile, Path.Combine(stLibDocRoot, stCulture));
                        }
                    }
                }

                // Inside a compound operation, only the browser's in-memory list is updated and
                // the install is queued. EndCompoundOperation writes both caches and raises the
                // event. Otherwise the cache file is rewritten at once and the event is raised
                // here.
                if (IsInCompoundOperation) {
                    if (!OmitUpdateLibraryBrowserCache) {
                        GetLibraryBrowserInternal(null, false, false).AddLibrary(managedLibrary, stLibDestPath, false);
                    }
                    _compoundOperationItems.Add(new CompoundOperationItem(true, managedLibrary));
                } else {
                    lock (_cacheLock) {
                        WriteCache(RootFolder, _cachedLibrariesRequiresLock, _cachedLibraryCategoriesRequiresLock, true);
                        _cacheFileTimestampRequiresLock = DateTime.Now;
                    }
                    if (!OmitUpdateLibraryBrowserCache) {
                        GetLibraryBrowserInternal(null, false, false).AddLibrary(managedLibrary, stLibDestPath, true);
                    }
                    OnInstalled(new ManagedLibraryEventArgs(managedLibrary, this));
                }

                return managedLibrary;

            } finally {
                if (project != null && ownProject) {
                    project.Close();
                }
            }
        }

        /// <summary>
        /// An existing ManagedLibrary entry with the same display name is updated in place and
        /// returned. An entry of another type is replaced. A missing entry is added, which goes
        /// through CachedLibraries and loads the cache first when it is not yet loaded.
        /// </summary>
        private ManagedLibrary UpdateLibraryOrAddToCache(ManagedLibrary newLibrary, string stLibDestPath) 
        {
            ManagedLibrary result = newLibrary;

            IManagedLibrary existingLibraryInCache = null;
            lock (_cacheLock) {
                if (_cachedLibrariesRequiresLock != null && _cachedLibrariesRequiresLock.TryGetValue(newLibrary.DisplayName, out existingLibraryInCache)) {
                    ManagedLibrary existingLibrary = existingLibraryInCache as ManagedLibrary;
                    if (existingLibrary == null) {
                        RemoveLibraryFromCache(newLibrary);
                        AddLibraryToCache(newLibrary, stLibDestPath);
                    }
                    else {
                        existingLibrary.Update(newLibrary);
                        result = existingLibrary;
                    }
                }
                else {
                    // It is questionable if it makes more sense to not update the cache in some situtation - is it allowed to check for 
                    // availability within any method without throwing any exception?
                    AddLibraryToCache(newLibrary, stLibDestPath);
                    
                }
            }

            return result;
        }

        /// <summary>
        /// Uses a callback that approves the overwrite, or throws IOException with
        /// LibraryAlreadyExists. So with bOverwrite false, an existing library makes this overload
        /// throw instead of returning null.
        /// </summary>
        public virtual IManagedLibrary InstallLibrary(string stPath, bool bOverwrite)
        {
            return InstallLibrary(stPath, () => {
                if (bOverwrite) {
                    return true;
                }
                else {
                    throw new IOException(Strings.LibraryAlreadyExists);
                }
            });
        }

        /// <summary>
        /// Reads title, version and company first, keeping the project open for the final
        /// DoInstallLibrary. An interface library is installed once more as a SANDBOX_ copy,
        /// checked against the nearest older and newer installed versions, and the copy is always
        /// uninstalled. A non-interface library is refused when the nearest older version is marked
        /// as an interface library.
        /// </summary>
        public virtual IManagedLibrary InstallLibrary(string stPath, QueryOverwriteDelegate queryOverwriteCallback)
        {
            if (stPath == null) { throw new ArgumentNullException("stPath"); }
            using (new PasswordContext(stPath)) {
                int? projectHandle = null;
                try {
                    GetInterfaceLibraryInfo(stPath, out string title, out Version version, out string company, out bool isInterfaceLibrary, out projectHandle);
                    if (isInterfaceLibrary) {
                        // Install the library temporarily just to install the library with the same major and minor version 
                        // that has the greatest revision number and the library with the same major and minor version that has 
                        // the smallest revision number that is larger than the version of the library to install
                        // in order to be able to check interface compatibility.

                        IManagedLibrary result = null;
                        try {
                            result = DoInstallLibrary(stPath, queryOverwriteCallback, true, null);
                            // Looked up by the real title and company, so the SANDBOX_ copy is
                            // never its own neighbour.
                            GetNeighborVersions(title, company, version, out IManagedLibrary olderLibrary, out IManagedLibrary newerLibrary);
                            if (result != null) {
                                if (olderLibrary != null) {
                                    // The older library plays the old side and the sandbox copy
                                    // the new side. In the second call the sandbox copy is the old
                                    // side against the newer library.
                                    CheckInterfaceCompatibility(stPath, olderLibrary, result, true);
                                }
                                if (newerLibrary != null) {
                                    CheckInterfaceCompatibility(stPath, result, newerLibrary, false);
                                }
                            }
                        } finally {
                            if (result != null) {
                                // Removing the sandbox copy goes through the normal uninstall,
                                // including cache writes and events, or queuing when a compound
                                // operation is open.
                                UninstallLibrary(result);
                            }
                        }
                    }
                    else {
                        // If we install a non-interface library and an older version is installed, that has 
                        // the IsInterfaceLibraryFlag set, an error message is reported.

                        GetNeighborVersions(title, company, version, out IManagedLibrary olderLibrary, out IManagedLibrary newerLibrary);
                        if (olderLibrary != null && olderLibrary.ProjectInfo != null 
                            && olderLibrary.ProjectInfo.ContainsValue("IsInterfaceLibrary") && (bool)olderLibrary.ProjectInfo.GetValue("IsInterfaceLibrary")) {
                            throw new ManagedLibraryIncompatibleException(stPath, olderLibrary.DisplayName, Strings.LibraryIsNotAnInterfaceLibraryAnyMore);
                        }
                    }

                    return DoInstallLibrary(stPath, queryOverwriteCallback, false, projectHandle);
                } finally {
                    // The project opened while reading the info is closed on every path, a failed
                    // install included.
                    if (projectHandle != null) {
                        APEnvironment.Engine.Projects.GetProjectByHandle(projectHandle.Value)?.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Picks the highest version below and the lowest version above the given one among
        /// libraries of the same title and company. Equal versions are ignored. With 1.0, 1.2 and
        /// 2.0 installed and 1.1 given, older is 1.0 and newer is 1.2. With nothing on one side,
        /// that out stays null.
        /// </summary>
        private void GetNeighborVersions(string title, string company, Version version, out IManagedLibrary olderLibrary, out IManagedLibrary newerLibrary)
        {
            olderLibrary = null;
            newerLibrary = null;
            IList<IManagedLibrary> libraries = GetAllLibraries(title, company);
            foreach (IManagedLibrary library in libraries) {
                if (library.Version < version) {
                    if (olderLibrary == null || library.Version > olderLibrary.Version) {
                        olderLibrary = library;
                    }
                }
                if (library.Version > version) {
                    if (newerLibrary == null || library.Version < newerLibrary.Version) {
                        newerLibrary = library;
                    }
                }
            }
        }

        /// <summary>
        /// Loads both libraries temporarily, finishes loading their projects, and processes any
        /// queued precompile contexts so both contexts exist. It then compares them. The first
        /// error or warning throws, naming the neighbour library, and both temporary libraries are
        /// unloaded in every case. When a project or context cannot be found, no comparison is made
        /// and the method returns normally.
        /// </summary>
        private void CheckInterfaceCompatibility(string checkeeLibraryPath, IManagedLibrary olderLibrary, IManagedLibrary newerLibrary, bool checkAgainstOlderVersion)
        {
            Debug.Assert(olderLibrary != null);
            Debug.Assert(newerLibrary != null);

            string olderLibraryId = null;
            string newerLibraryId = null;
            try {
                olderLibraryId = APEnvironment.LibraryLoader.LoadTemporaryLibrary(olderLibrary, GetFilePath(olderLibrary), out _);
                newerLibraryId = APEnvironment.LibraryLoader.LoadTemporaryLibrary(newerLibrary, GetFilePath(newerLibrary), out _);

                IProject olderLibraryProject = (olderLibraryId != null) ? FindProjectById(olderLibraryId) : null;
                IProject newerLibraryProject = (newerLibraryId != null) ? FindProjectById(newerLibraryId) : null;

                if (olderLibraryProject != null) {
                    APEnvironment.ObjectMgr.FinishLoadProject(olderLibraryProject.Handle);
                }
                
                if (newerLibraryProject != null) {
                    APEnvironment.ObjectMgr.FinishLoadProject(newerLibraryProject.Handle);
                }

                if (APEnvironment.LanguageModelMgr.PendingLibrariesInLoadQueue > 0) {
                    APEnvironment.LanguageModelMgr.ProcessQueuedLibraryPreCompileContexts(true);
                }

                IPreCompileContext olderLibraryContext = olderLibraryId != null ? GetPreCompileContext(olderLibraryId) : null;
                IPreCompileContext newerLibraryContext = newerLibraryId != null ? GetPreCompileContext(newerLibraryId) : null;

                IMessage[] errors = (olderLibraryContext != null && newerLibraryContext != null) ? APEnvironment.LanguageModelMgr.CheckInterfaceLibraryCompatibility(olderLibraryContext, newerLibraryContext) : null;

                if (errors != null) {
                    foreach (IMessage error in errors) {
                        if (error.Severity == Severity.Error || error.Severity == Severity.Warning) {
                            if (checkAgainstOlderVersion) {
                                throw new ManagedLibraryIncompatibleException(checkeeLibraryPath, olderLibrary.DisplayName, error.Text);
                            } else {
                                throw new ManagedLibraryIncompatibleException(checkeeLibraryPath, newerLibrary.DisplayName, error.Text);
                            }
                        }
                    }
                }
            } finally {
                if (olderLibraryId != null) {
                    APEnvironment.LibraryLoader.UnloadTemporaryLibrary(olderLibraryId);
                }
                if (newerLibraryId != null) {
                    APEnvironment.LibraryLoader.UnloadTemporaryLibrary(newerLibraryId);
                }
            }
        }

        private static IProject FindProjectById(string id)
        {
            // IProjects.Projects returns logical projects for compiled libraries, so the path cannot be used to identify the project
            foreach (IProject project in APEnvironment.Engine.Projects.Projects) {
                if (string.Equals(project.Id, id, StringComparison.OrdinalIgnoreCase)) {
                    return project;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches the context whose LibraryPath equals the temporary library id, ignoring case.
        /// </summary>
        private static IPreCompileContext GetPreCompileContext(string libraryId)
        {
            foreach (IPreCompileContext context in APEnvironment.LanguageModelMgr.LibraryContexts) {
                if (string.Equals(context.LibraryPath, libraryId, StringComparison.OrdinalIgnoreCase)) {
                    return context;
                }
            }
            return null;
        }

        /// <summary>
        /// DEFAULT_LIBRARY_EXTENSION already includes the dot, as it is compared with
        /// Path.GetExtension, so the pattern is "*" plus the extension. All errors are ignored.
        /// </summary>
        private static void DeleteLibrary(string stDirectory)
        {
            try {
                Debug.Assert(stDirectory != null);
                foreach (string filepath in Directory.GetFiles(stDirectory, "*" + ManagedLibraryManager.DEFAULT_LIBRARY_EXTENSION)) {
                    try {
                        AuthFile.Delete(filepath);
                    } catch { }
                }
            } catch { }
        }

        /// <summary>
        /// Deletes files of every compiled-library extension in the folder. Failures on single
        /// files or on the listing are ignored.
        /// </summary>
        private static void DeleteCompiledLibrary(string stDirectory)
        {
            try {
                Debug.Assert(stDirectory != null);
                foreach (string ext in ManagedLibraryManager.COMPILED_LIB_EXTENSIONS) {
                    foreach (string filepath in Directory.GetFiles(stDirectory, "*." + ext)) {
                        try {
                            AuthFile.Delete(filepath);
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes default-extension library files except the one whose base name equals stName,
        /// ignoring case. Failures are ignored.
        /// </summary>
        private static void DeleteDifferentlyNamedLibrary(string stDirectory, string stName)
        {
            try {
                Debug.Assert(stDirectory != null);
                foreach (string filepath in Directory.GetFiles(stDirectory, "*" + ManagedLibraryManager.DEFAULT_LIBRARY_EXTENSION)) {
                    if (!string.Equals(Path.GetFileNameWithoutExtension(filepath), stName, StringComparison.OrdinalIgnoreCase)) {
                        try {
                            AuthFile.Delete(filepath);
                        } catch { }
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Deletes every file with a compiled-library extension in the folder, ignoring failures.
        /// </summary>
        private static void DeleteDifferentlyNamedCompiledLibrary(string stDirectory, string stName)
        {
            try {
                Debug.Assert(stDirectory != null);
                foreach (string ext in ManagedLibraryManager.COMPILED_LIB_EXTENSIONS) {
                    foreach (string filepath in Directory.GetFiles(stDirectory, "*." + ext)) {
                        try {
                            AuthFile.Delete(filepath);
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Clears read-only on the version folder's files, then deletes the folder, the library's
        /// documentation and the cache entry. The cache file and browser are updated at once, or
        /// left to EndCompoundOperation. The title and company folders are removed last, once the
        /// cache has no library left under them. Failures there are ignored.
        /// </summary>
        public override void UninstallLibrary(IManagedLibrary library)
        {
            if (library == null) { throw new ArgumentNullException("library"); }
            
            CheckAvailability(true);

            string stDirectory = GetLibFolder(library.Title, library.Version, library.Company);
            string[] astFiles = Directory.GetFiles(stDirectory);
            Debug.Assert(astFiles != null);
            foreach (string stFile in astFiles) {
                try {
                    AuthFile.SetAttributes(stFile, AuthFile.GetAttributes(stFile) & ~FileAttributes.ReadOnly);
                } catch { }
            }
            DeleteDirectory(stDirectory);

            RemoveLibraryDocumentation(library);
            RemoveLibraryFromCache(library);

            if (IsInCompoundOperation) {
                // The browser drops the library in memory only. EndCompoundOperation writes its
                // cache later.
                GetLibraryBrowserInternal(null, false, false).RemoveLibrary(library, false);
                _compoundOperationItems.Add(new CompoundOperationItem(false, library));
            } else {
                lock (_cacheLock) {
                    WriteCache(RootFolder, _cachedLibrariesRequiresLock, _cachedLibraryCategoriesRequiresLock, true);
                    _cacheFileTimestampRequiresLock = DateTime.Now;
                }
                GetLibraryBrowserInternal(null, false, false).RemoveLibrary(library, true);
                OnUninstalled(new ManagedLibraryEventArgs(library, this));
            }

            if (!ContainsLibraries(library.Title, library.Company)) {
                try {
                    DeleteDirectory(GetLibTitleFolder(library.Title, library.Company));
                } catch { }
            }
            if (!ContainsLibraries(library.Company)) {
                try {
                    DeleteDirectory(GetLibCompanyFolder(library.Company));
                } catch { }
            }
        }

        /// <summary>
        /// Deletes the whole root, including the cache and profile files.
        /// </summary>
        public override void Destroy()
        {
            CheckAvailability(true);
            DeleteDirectory(RootFolder);
        }

        /// <summary>
        /// Deletes depth-first, clearing read-only first. Each file and folder gets up to 25
        /// attempts 200 ms apart, about five seconds, before the last error is thrown. A missing
        /// folder is not an error.
        /// </summary>
        internal static void DeleteDirectory(string targetDir)
        {
            if (!Directory.Exists(targetDir)) {
                return;
            }

            foreach (string subDir in Directory.GetDirectories(targetDir)) {
                DeleteDirectory(subDir);
            }

            foreach (string file in Directory.GetFiles(targetDir)) {
                DeleteFile(file);
            }

            Exception lastException = null;
            for (int i = 0; i < 25; i++) {
                try {
                    AuthFile.SetAttributes(targetDir, AuthFile.GetAttributes(targetDir) & ~FileAttributes.ReadOnly);
                    Directory.Delete(targetDir);
                    return;
                } catch (Exception e) {
                    Thread.Sleep(200);
                    lastException = e;
                }
            }
            if (lastException != null) {
                throw lastException;
            }
        }
        
        /// <summary>
        /// Same retry scheme as DeleteDirectory, for a single file. A missing file returns at once.
        /// </summary>
        private static void DeleteFile(string file)
        {
            if (!AuthFile.Exists(file)) {
                return;
            }

            Exception lastException = null;
            for (int i = 0; i < 25; i++) {
                try {
                    AuthFile.SetAttributes(file, AuthFile.GetAttributes(file) & ~FileAttributes.ReadOnly);
                    AuthFile.Delete(file);
                    return;
                } catch (Exception e) {
                    Thread.Sleep(200);
                    lastException = e;
                }
            }
            if (lastException != null) {
                throw lastException;
            }
        }
        
        /// <remarks>Only the real path is cached, but no previous results is returned (to avoid having try to clean up invalidated cache handling).</remarks>
        public override string GetFilePath(IManagedLibrary library)
        {
            if (library == null) { throw new ArgumentNullException("library"); }

            _cachedFilePaths.TryGetValue(library.DisplayName, out string cachedFilePath);
            if (cachedFilePath != null) {
                if (AuthFile.Exists(cachedFilePath)) {
                    return cachedFilePath;
                } else {
                    _cachedFilePaths.Remove(library.DisplayName);
                }
            }

            string stDir = GetLibFolder(library.Title, library.Version, library.Company);
            if (!Directory.Exists(stDir)) {
                CheckAvailability(true);
                return null;
            }

            try {
                FileInfo[] astPath = null;
                DirectoryInfo dir = new DirectoryInfo(stDir);
                foreach (string ext in ManagedLibraryManager.ALL_LIB_EXTENSIONS) {
                    astPath = dir.GetFiles("*." + ext);
                    if (astPath.Length > 0) {
                        break;
                    }
                }
                if (astPath == null || astPath.Length == 0) {
                    return null;
                }

                _cachedFilePaths[library.DisplayName] = astPath[0].FullName;

                return astPath[0].FullName;
            } catch { return null; }
        }

        [SuppressMessage("Critical Code Smell", "S3776:Cognitive Complexity of methods should not be too high")]
        private static IEnumerable<MessageProvider> CollectCache(string stRoot, out LDictionary<string, IManagedLibrary> cachedLibraries, out LDictionary<Guid, ILibraryCategory> cachedLibraryCategories)
        {
            LList<MessageProvider> messages = new LList<MessageProvider>();
            cachedLibraries = new LDictionary<string, IManagedLibrary>(DisplayNameComparer.Singleton);
            cachedLibraryCategories = new LDictionary<Guid, ILibraryCategory>();

            // two levels of directories are always company and title (level 3 is version, see below)
            try {
                foreach (string stCompanyPath in Directory.GetDirectories(stRoot)) {
                    try {
                        string stCompanyName = Path.GetFileName(stCompanyPath);

                        foreach (string stTitlePath in Directory.GetDirectories(stCompanyPath)) {
                            try {
                                string stTitleName = Path.GetFileName(stTitlePath);

                                string[] astVersionPaths = Directory.GetDirectories(stTitlePath);
                                foreach (string stVersionPath in astVersionPaths) {
                                    string stVersionName = string.Empty;
                                    try {
                                        stVersionName = Path.GetFileName(stVersionPath);

                                        if (!Version.TryParse(stVersionName, out Version version)) {
                                            continue;
                                        }

                                        // The first extension, in ALL_LIB_EXTENSIONS order, that
                                        // has files wins, and only its first file is used.
                                        foreach (string ext in ManagedLibraryManager.ALL_LIB_EXTENSIONS) {
                                            string[] astPath = Directory.GetFiles(stVersionPath, "*." + ext);
                                            if (astPath.Length > 0) {
                                                AddLibraryToCache(cachedLibraries, cachedLibraryCategories, astPath, stTitleName, version, stCompanyName);
                                                break;
                                            }
                                        }
                                    }
                                    catch (Exception e) {
                                        if (e is ManagedLibraryNoProjectInfoException) {
                                            string stLibName = stTitleName + ", " + stVersionName + " (" + stCompanyName + ")";
                                            messages.Add(new MessageProvider(string.Format(Strings.MissingProjectInfo_Error, stLibName), stVersionPath));
                                        }
                                    }
                                }
                            } catch { }
                        }
                    } catch { }
                }
            }
            catch { }

            if (messages.Any()) {
                cachedLibraries.Clear();
                cachedLibraryCategories.Clear();
            }
            return messages;
        }

        /// <summary>
        /// Title, version and company come from the folder names, not from the project info. A
        /// library whose installation fails AssertValidInstallation throws before it is added, and
        /// CollectCache skips it. Categories follow the same rule as the instance method: a
        /// category replaces an existing one only when its version is equal or higher.
        /// </summary>
        private static void AddLibraryToCache(IDictionary<string, IManagedLibrary> cachedLibraries, IDictionary<Guid, ILibraryCategory> cachedLibraryCategories, IReadOnlyList<string> libraryFiles, string stTitle, Version version, string stCompany)
        {
            ManagedLibrary managedLibrary = new ManagedLibrary(libraryFiles[0], stTitle, version, stCompany, null, null, null);
            
            // During XML deserializition an exception is thrown if the package is defect, because the original logic always loads and parses
            // projectinfo - if this result in an exception the entry is not added to the cache. This can happen, if we are not able to increase
            // the process limit for reading files from our EAV data storage file. Retaining this behavior by manually parsing the projectinfo.
            managedLibrary.AssertValidInstallation();

            cachedLibraries[managedLibrary.DisplayName] = managedLibrary;
            ILibraryCategory[] categories = managedLibrary.ProjectInfo.GetValue("LibraryCategories") as ILibraryCategory[];
            if (categories == null) {
                return;
            }
            foreach (ILibraryCategory category in categories) {
                if (cachedLibraryCategories.ContainsKey(category.Id)) {
                    // In the projectinfo of the library  the version may be not determined .
                    // In the cache file we only expect LibraryCategoy elements with a version
                    Version versionExisting = cachedLibraryCategories[category.Id].Version.ToVersion();
                    if (category.Version.ToVersion() >= versionExisting) {
                        cachedLibraryCategories[category.Id] = category;
                    }
                }
                else {
                    cachedLibraryCategories[category.Id] = category;
                }
            }
        }

        private string GetLibFolder(string stTitle, Version version, string stCompany)
        {
            Debug.Assert(stTitle != null);

            if (stCompany == null || stCompany.Trim().Length == 0) { stCompany = "(General)"; }
            stCompany = stCompany.Trim();
            stTitle = stTitle.Trim();
            foreach (char invalidChar in Path.GetInvalidFileNameChars().Concat(Path.GetInvalidPathChars())) {
                stTitle = stTitle.Replace(invalidChar, '_');
                stCompany = stCompany.Replace(invalidChar, '_');
            }

            string stDir = Path.Combine(RootFolder, stCompany);
            stDir = Path.Combine(stDir, stTitle);
            stDir = Path.Combine(stDir, version.ToString());

            try {
                Uri uri = new Uri(stDir);
                stDir = uri.LocalPath;
            } catch { }

            return stDir;
        }

        /// <summary>
        /// Builds RootFolder/company/title with the same "(General)" default. Only invalid path
        /// characters are replaced here.
        /// </summary>
        private string GetLibTitleFolder(string stTitle, string stCompany)
        {
            Debug.Assert(stTitle != null);

            if (stCompany == null || stCompany.Trim().Length == 0) { stCompany = "(General)"; }
            stCompany = stCompany.Trim();
            stTitle = stTitle.Trim();
            foreach (char invalidChar in Path.GetInvalidPathChars()) {
                stTitle = stTitle.Replace(invalidChar, '_');
                stCompany = stCompany.Replace(invalidChar, '_');
            }

            string stDir = Path.Combine(RootFolder, stCompany);
            stDir = Path.Combine(stDir, stTitle);

            try {
                Uri uri = new Uri(stDir);
                stDir = uri.LocalPath;
            } catch { }

            return stDir;
        }

        /// <summary>
        /// Builds RootFolder/company, replacing only invalid path characters.
        /// </summary>
        private string GetLibCompanyFolder(string stCompany)
        {
            if (stCompany == null || stCompany.Trim().Length == 0) { stCompany = "(General)"; }
            stCompany = stCompany.Trim();
            foreach (char invalidChar in Path.GetInvalidPathChars()) {
                stCompany = stCompany.Replace(invalidChar, '_');
            }

            string stDir = Path.Combine(RootFolder, stCompany);

            try {
                Uri uri = new Uri(stDir);
                stDir = uri.LocalPath;
            } catch { }

            return stDir;
        }

        /// <summary>
        /// Forgets every resolved newest version. For an event from another process, it also drops
        /// the library dictionary, so the next access rereads the cache file that process wrote.
        /// </summary>
        public override void HandleInstalled(ReliableRepositoryEventArgs e)
        {
            this._cachedNewestVersions.Clear();

            if (e is InterprocessReliableRepositoryEventArgs) {
                lock (_cacheLock) {
                    _cachedLibrariesRequiresLock = null;
                }
            }
        }

        /// <summary>
        /// Mirrors HandleInstalled for removals.
        /// </summary>
        public override void HandleUninstalled(ReliableRepositoryEventArgs e)
        {
            this._cachedNewestVersions.Clear();

            if (e is InterprocessReliableRepositoryEventArgs) {
                lock (_cacheLock) {
                    _cachedLibrariesRequiresLock = null;
                }
            }
        }

        /// <summary>
        /// Snapshot copy of the categories, loading the cache first when needed.
        /// </summary>
        internal ILibraryCategory[] GetLibraryCategories()
        {
            ILibraryCategory[] result = new ILibraryCategory[CachedLibraryCategories.Count];
            CachedLibraryCategories.Values.CopyTo(result, 0);
            return result;
        }

        /// <summary>
        /// Creates or truncates the profile file, and the caller owns the returned stream.
        /// </summary>
        public override Stream CreateLibraryProfileStream()
        {
            return AuthFile.Create(Path.Combine(this.RootFolder, PROFILE_FILE));
        }

        public override Stream OpenLibraryProfileStream()
        {
            return AuthFile.OpenRead(Path.Combine(this.RootFolder, PROFILE_FILE));
        }

        internal ILibraryBrowser GetLibraryBrowser(IProgressCallback callback, bool newestVersionsOnly, bool completeIfNecessary)
        {
            return GetLibraryBrowserInternal(callback, newestVersionsOnly, completeIfNecessary);
        }

        /// <summary>
        /// Creates the browser once, with the arguments of the first call. Later calls get the same
        /// instance, except when completeIfNecessary is set and the browser has no library list, in
        /// which case a complete browser replaces it.
        /// </summary>
        private LocalLibraryBrowser GetLibraryBrowserInternal(IProgressCallback callback, bool newestVersionsOnly, bool completeIfNecessary)
        {
            lock (_libraryBrowserLock) {
                if (_libraryBrowser == null) {
                    _libraryBrowser = new LocalLibraryBrowser(this, callback, newestVersionsOnly, completeIfNecessary);
                }
                if (completeIfNecessary && _libraryBrowser.Libraries == null) {
                    _libraryBrowser = new LocalLibraryBrowser(this, callback, newestVersionsOnly, true);
                }
            }
            return _libraryBrowser;
        }

        /// <summary>
        /// Copies the library file to RootFolder/__QUARANTINE__/&lt;display name&gt;/ and then
        /// uninstalls the library. Any failure, including a missing file path, ends the method
        /// silently. A failed copy therefore leaves the library installed.
        /// </summary>
        public override void MoveLibraryIntoQuarantine(IManagedLibrary library)
        {
            if (library == null) { throw new ArgumentNullException("library"); }
            try {
                if (!CheckAvailability(false)) { 
                    return;
                }

                if (!Directory.Exists(GetLibFolder(library.Title, library.Version, library.Company))) {
                    return;
                }

                string libPath = GetFilePath(library);
                string quarantineDir = Path.Combine(RootFolder, "__QUARANTINE__", library.DisplayName);
                string quarantineFile = Path.Combine(quarantineDir, Path.GetFileName(libPath));
                
                Directory.CreateDirectory(quarantineDir);
                AuthFile.Copy(libPath, quarantineFile, true);

                UninstallLibrary(library);
            }
            catch {}
        }

        /// <summary>
        /// Calls may nest. Only the outermost EndCompoundOperation flushes.
        /// </summary>
        public override void BeginCompoundOperation()
        {
            _compoundOperationDepth++;
        }

        /// <summary>
        /// The depth never goes below zero, and every call that leaves it at zero flushes. With
        /// Begin, Begin, End, End, the first End only lowers the depth to 1, and the second writes
        /// both caches and raises the queued events. A further End writes again with nothing
        /// queued.
        /// </summary>
        public override void EndCompoundOperation()
        {
            _compoundOperationDepth = Math.Max(_compoundOperationDepth - 1, 0);
            if (_compoundOperationDepth == 0) {
                // The queue is copied and emptied before the events are raised, so handlers that
                // start new operations add to a fresh queue.
                CompoundOperationItem[] compoundOperationItems = _compoundOperationItems.ToArray();
                _compoundOperationItems.Clear();

                lock (_cacheLock) {
                    WriteCache(RootFolder, _cachedLibrariesRequiresLock, _cachedLibraryCategoriesRequiresLock, true);
                    _cacheFileTimestampRequiresLock = DateTime.Now;
                }
                // Writes the browser's own cache, which compound installs and uninstalls only
                // changed in memory.
                GetLibraryBrowserInternal(null, false, false).WriteCache();

                foreach (CompoundOperationItem compundOperationItem in compoundOperationItems) {
                    if (compundOperationItem.Installation) {
                        OnInstalled(new ManagedLibraryEventArgs(compundOperationItem.ManagedLibrary, this));
                    } else {
                        OnUninstalled(new ManagedLibraryEventArgs(compundOperationItem.ManagedLibrary, this));
                    }
                }
            }
        }

        public override bool IsInCompoundOperation
        {
            get { return _compoundOperationDepth > 0; }
        }

        /// <summary>
        /// When set, DoInstallLibrary leaves the library browser untouched. UninstallLibrary does
        /// not read this flag.
        /// </summary>
        public override bool OmitUpdateLibraryBrowserCache {get;set;}
    }
}
