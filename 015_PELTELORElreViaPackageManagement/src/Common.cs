/*
 * Shared helpers for package management: expanding %NAME% tokens in paths, checksums, file access
 * checks, reading setup info, retrying actions and deciding whether a package may be installed.
 * Several answers come from the engine's command line and OEM customization. The keep-repositories
 * switch and the user list are read the first time they are asked for and kept in static fields
 * after that. Path expansion replaces one token per pass and repeats until a pass changes nothing.
 * The gateway tokens go through an INI lookup first and then a configuration file scan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Xml;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.LibManObject;
using PELTELOR.ElreVia.Utilities;
using System.IO;
using System.Linq;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Device;
using PELTELOR.ElreVia.IniFiles;

namespace PELTELOR.ElreVia.PackageManagement
{
    /// <summary>
    /// Static holder for the helpers; GetCurrentExecutingDirectory is an extension method on
    /// Assembly, which requires the class to stay static and non-generic.
    /// </summary>
    internal static class Common
    {
        /// <summary>
        /// Fixed identifiers, created once per process as readonly statics, so other code can
        /// compare against them by value.
        /// </summary>
        public static readonly Guid GUID_PROJECTINFOOBJECT = new Guid("{11C0FC3A-9BCF-4dd8-AC38-EFB93363E521}");
        public static readonly Guid GUID_PACKAGE_MANAGEMENT_PLUGIN = new Guid("{90D7F9D2-27C9-4789-8250-6C18262B4A0E}");

        /// <summary>
        /// Seven cultures, created once when the type is initialised; the array keeps the order of
        /// this list.
        /// </summary>
        public static readonly CultureInfo[] CULTURES = new CultureInfo[]
        {
			new CultureInfo("de"),
			new CultureInfo("en"),
			new CultureInfo("it"),
			new CultureInfo("es"),
			new CultureInfo("ru"),
			new CultureInfo("ja"),
			new CultureInfo("zh-chs")
        };

        /// <summary>
        /// Cache for EnumerateUsers: null until the first call fills it, then returned as is for
        /// the rest of the process.
        /// </summary>
        private static String[] s_stUsers = null;

        /// <summary>
        /// Command-line names: the repository root option is read by ResolveRepositoryLocation, and
        /// the keep switch by KeepRepositories.
        /// </summary>
        static private String s_CMDLINE_OPTION_REPOROOT = "repositoryRoot";
        static private String s_CMDLINE_KEEP_REPOSITORIES = "keepRepositories";
        /// <summary>
        /// Null means the switch has not been read yet; once set, the value never changes.
        /// </summary>
        private static bool? s_KeepRepositories = null;

        internal static bool KeepRepositories
        {
            get
            {
                // The switch is read on first access only, so the answer is fixed for the life of
                // the process.
                if (!s_KeepRepositories.HasValue)
                {
                    s_KeepRepositories = ((IEngine9)APEnvironment.Engine).CommandLineManager.HasSwitch(s_CMDLINE_KEEP_REPOSITORIES);
                }
                return s_KeepRepositories.Value;
            }
        }

        /// <summary>
        /// Returns the bare token name that ExpandOneEnvironmentVariable maps to
        /// ResolveRepositoryLocation, so writing %REPOSITORY_LOCATION% in a path yields the
        /// resolved repository root.
        /// </summary>
        internal static String RepositoryLocation
        {
            get 
            { 
                return "REPOSITORY_LOCATION"; 
            }
        }

        /// <summary>
        /// Plain auto-properties with no logic of their own: they default to false and hold
        /// whatever the last caller set, shared by the whole process.
        /// </summary>
        internal static bool DuringPackageInstallation
        {
            get;
            set;
        }

        internal static bool DeferredPackageInstallation
        {
            get;
            set;
        }

        internal static IManagedLibraryRepository LibraryRepository
        {
            // Looked up again on each access from repository index 0 rather than cached.
            get { return APEnvironment.ManagedLibraryMgr.GetRepository(0); }
        }

        /// <summary>
        /// Strips the extension and then the '.profile' part, e.g. 'Std.profile.xml' gives
        /// 'Std.profile' and then 'Std'.
        /// </summary>
        public static String GetProfileName(String profilePath)
        {
            var result = LongPath.GetFileNameWithoutExtension(profilePath);
            // A name ending in 'profile' without a dot, such as 'Myprofile', also passes this
            // test, but it has no '.profile' to remove and comes back unchanged; Replace removes
            // '.profile' anywhere in the name, not only at the end.
            if (result.EndsWith("profile"))
            {
                // die abschliessende Erweiterung verarbeitet der Extension-mechanismus selbst.
                return result.Replace(".profile", "");
            }
            else
            {
                return result;
            }
        }


        /// <summary>
        /// Returns the exception instead of throwing it, so the caller decides when to throw. An
        /// OEM-supplied object is preferred; because it is fetched with 'as', a stored value of
        /// another type gives null.
        /// </summary>
        public static Exception AssertPackageManagerOutOfDate(Version currentVersion, Version requestedVersion)
        {
            if (((IEngine3)(APEnvironment.Engine)).OEMCustomization.HasValue("PackageManager", "PackageManagerOutOfDateException"))
            {
                return ((IEngine3)(APEnvironment.Engine)).OEMCustomization.GetValue("PackageManager", "PackageManagerOutOfDateException") as Exception;
            }
            else
            {
                return new PackageManagerOutOfDateException(currentVersion, requestedVersion);
            }
        }

        /// <summary>
        /// Returns the Executing Directory of the calling assembly.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        /// <returns>The path name of the directory that contains the assembly.</returns>
        public static string GetCurrentExecutingDirectory(this Assembly assembly)
        {
            // CodeBase is a file URI; LocalPath turns it into an ordinary path, and the directory
            // part of that path is the result.
            return LongPath.GetDirectoryName(new Uri(assembly.CodeBase).LocalPath);
        }

        /// <summary>
        /// A null or empty string gives false without parsing. Otherwise the Uri constructor
        /// decides, and a string that is neither an absolute URI nor a rooted path makes it throw,
        /// which reaches the caller.
        /// </summary>
        internal static bool IsLocalPath(String stUrl)
        {
            if (String.IsNullOrEmpty(stUrl))
            {
                return false;
            }
            Uri uri = new Uri(stUrl);
            return uri.IsFile;
        }

        /// <summary>
        /// Returns the first source flagged Internal in enumeration order, or null when no source
        /// is.
        /// </summary>
        internal static IRepositorySource GetSystemDeviceRepository(IRepositorySourceCollection sources)
        {
            foreach (IRepositorySource source in sources)
            {
                if (source.Internal)
                {
                    return source;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the whole file into memory in one go and returns its MD5 as dash-separated hex: 16
        /// bytes give 47 characters, such as 'A1-B2-…'. A null path, a missing file, or any read or
        /// hash failure gives null.
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA5351:DoNotUseBrokenCryptographicAlgorithms", Justification = "file contents and path names are not protected, they are redundant")]
        internal static String CalculateFileChecksum(String stFile)
        {
            if (stFile == null)
            {
                return null;
            }
            if (!LongPathFile.Exists(stFile))
            {
                return null;
            }

            try
            {
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                return BitConverter.ToString(md5.ComputeHash(LongPathFile.ReadAllBytes(stFile)));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Produces a text manifest rather than a single hash: one 'relative/path = checksum' line
        /// per file under the directory, in sorted key order, so equal trees give equal strings.
        /// Null or a missing directory gives null; an empty directory gives an empty string.
        /// </summary>
        internal static String CalculateDirectoryChecksum(String stDirectory)
        {
            if (stDirectory == null)
            {
                return null;
            }
            if (!LongPathDirectory.Exists(stDirectory))
            {
                return null;
            }

            // Keys are paths relative to the root and start with '/', e.g. '/a.txt' and
            // '/sub/b.txt'. Values are file checksums and are null for files that could not be
            // read.
            Dictionary<String, String> checksumParts = new Dictionary<String, String>();
            CalculateDirectoryChecksum(String.Empty, stDirectory, checksumParts);

            StringBuilder output = new StringBuilder();
            // Sorting the keys fixes the output order whatever order the file system listed
            // entries in; the default string comparer used here is culture-sensitive.
            List<String> keys = new List<String>(checksumParts.Keys);
            keys.Sort();
            foreach (String key in keys)
            {
                // A null checksum is formatted as empty, giving a line such as '/a.txt = '.
                output.AppendFormat("{0} = {1}", key, checksumParts[key]);
                output.AppendLine();
            }

            return output.ToString();
        }

        /// <summary>
        /// Recursive worker: stBaseDirectory is the key prefix for this level. It starts empty at
        /// the root, and each subdirectory adds '/name' to it.
        /// </summary>
        private static void CalculateDirectoryChecksum(String stBaseDirectory, String stDirectory, Dictionary<String, String> checksumParts)
        {
            if (stDirectory == null)
            {
                return;
            }
            if (!LongPathDirectory.Exists(stDirectory))
            {
                return;
            }
            System.Diagnostics.Debug.Assert(checksumParts != null);

            foreach (String stFile in LongPathDirectory.GetFiles(stDirectory, "*", System.IO.SearchOption.TopDirectoryOnly))
            {
                // Indexer assignment rather than Add, so a repeated key overwrites the earlier
                // value instead of throwing.
                checksumParts[stBaseDirectory + "/" + LongPath.GetFileName(stFile)] = CalculateFileChecksum(stFile);
            }
            foreach (String stSubdirectory in LongPathDirectory.GetDirectories(stDirectory, "*", System.IO.SearchOption.TopDirectoryOnly))
            {
                // Recursion depth follows the directory tree, and every level writes into the same
                // shared dictionary.
                CalculateDirectoryChecksum(stBaseDirectory + "/" + LongPath.GetFileName(stSubdirectory), stSubdirectory, checksumParts);
            }
        }

        /// <summary>
        /// Hashes the profile's entries rather than a file. The GUIDs are sorted, so entry order
        /// does not change the result, and each entry contributes its constraint's type name and
        /// hash code.
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA5351:DoNotUseBrokenCryptographicAlgorithms", Justification = "file contents and path names are not protected, they are redundant")]
        internal static String CalculateProfileChecksum(Profile profile)
        {
            if (profile == null)
            {
                return null;
            }

            List<Guid> entries = new List<Guid>(profile.GetEntries());
            entries.Sort();

            System.IO.MemoryStream buffer = new System.IO.MemoryStream();
            foreach (Guid guid in entries)
            {
                VersionConstraint constraint = profile.GetVersionConstraint(guid);
                System.Diagnostics.Debug.Assert(constraint != null);

                // Lines are written back to back with no separator, e.g. '<guid> = SomeConstraint
                // 12345' followed directly by the next one, so the result depends on each
                // constraint's GetHashCode.
                String stLine = String.Format("{0} = {1} {2}", guid.ToString(), constraint.GetType().Name, constraint.GetHashCode().ToString(CultureInfo.InvariantCulture));
                Byte[] aBuffer = Encoding.UTF8.GetBytes(stLine);
                buffer.Write(aBuffer, 0, aBuffer.Length);
            }
            // MemoryStream.ToArray still works after Close, so closing here does not lose the
            // bytes hashed below.
            buffer.Close();

            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            return BitConverter.ToString(md5.ComputeHash(buffer.ToArray()));
        }

        /// <summary>
        /// Both overloads format as 'kind: data'. The assert only fires in debug builds; in release
        /// builds a null argument reaches the member calls and throws there.
        /// </summary>
        internal static String GetDisplayText(IItem item)
        {
            System.Diagnostics.Debug.Assert(item != null);
            return String.Format("{0}: {1}", item.GetKindText(), item.GetDataText());
        }

        internal static String GetDisplayText(IPostInstallAction action)
        {
            System.Diagnostics.Debug.Assert(action != null);
            return String.Format("{0}: {1}", action.GetKindText(), action.GetDataText());
        }


        /// <summary>
        /// Replaces the first %NAME% token in path and reports whether path changed;
        /// ExpandEnvironmentVariables calls it until it reports false. Example: '%AP_ROOT%\Tools'
        /// with RootFolder 'C:\R' becomes 'C:\R\Tools' and the call returns true; the next call
        /// finds no '%' and returns false.
        /// </summary>
        private static bool ExpandOneEnvironmentVariable(ref String path, IPackage package)
        {
            System.Diagnostics.Debug.Assert(path != null);

            int iBeginIndex = path.IndexOf('%');
            // No '%' at all, or a single '%' as the last character, means there is no token to
            // expand.
            if (iBeginIndex < 0 || iBeginIndex + 1 >= path.Length)
            {
                return false;
            }
            // The closing '%' is the next one after the opening one, and the text between them is
            // the name, so '%%' yields an empty name that falls to the default branch.
            int iEndIndex = path.IndexOf('%', iBeginIndex + 1);
            if (iEndIndex < 0)
            {
                return false;
            }

            String variable = path.Substring(iBeginIndex + 1, iEndIndex - iBeginIndex - 1);
            String expanded;
            // Known names map to program folders, special folders, OEM settings, package data or
            // the repository root; any other name is looked up as a process environment variable.
            switch (variable)
            {
                case "AP_COMMON":
					expanded = ComponentManager.Singleton.CommonFolder;
                    break;
				case "AP_COMMON32":
					expanded = ComponentManager.Singleton.Common32Folder;
					break;
				case "AP_PLUGINS":
					// The additional folder takes precedence when set; the plain folder is only
					// the fallback.
					expanded = ComponentManager.Singleton.AdditionalPlugInsFolder ?? ComponentManager.Singleton.PlugInsFolder;
					break;
				case "AP_PROFILES":
					expanded = ComponentManager.Singleton.ProfilesFolder;
					break;
				case "AP_ROOT":
					expanded = ComponentManager.Singleton.RootFolder;
					break;
                case "DESKTOP":
                    expanded = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
                    break;
                case "DESKTOP_DIRECTORY":
                    expanded = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
                    break;
                case "APP_DATA_ELREVIA":
                    expanded = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                    // The per-user data folder and the machine-wide data folder both get the OEM
                    // product path component appended.
                    expanded = LongPath.Combine(expanded, ((IEngine3)APEnvironment.Engine).OEMCustomization.ProductPathComponent);
                    break;
                case "COMMON_APP_DATA_ELREVIA":
                    expanded = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                    expanded = LongPath.Combine(expanded, ((IEngine3)APEnvironment.Engine).OEMCustomization.ProductPathComponent);
                    break;
                case "GATEWAYPLC":
                    // Gateway folder: the INI entry first, then a 'GatewayPLC' folder beside the
                    // root folder. If the chosen folder does not exist, the token becomes an empty
                    // string, which counts as a change and removes the token.
                    expanded = GetPLCFolderFromIni();
                    if (string.IsNullOrEmpty(expanded))
                    {
                        expanded = LongPath.GetFullPath(LongPath.Combine(ComponentManager.Singleton.RootFolder, "..\\GatewayPLC"));
                    }
                    if (!LongPathDirectory.Exists(expanded))
                    {
                        expanded = (String.Empty);
                    }
                    break;
                case "GATEWAYPLC_CFG_CRTWIN":
                    // Each GATEWAYPLC_CFG_ name is passed on unchanged, so GetPlcFolderFromFile
                    // can pick the matching configuration file.
                    expanded = GetPlcFolderFromFile("GATEWAYPLC_CFG_CRTWIN");
                    break;
                case "GATEWAYPLC_CFG_GTW":
                    expanded = GetPlcFolderFromFile("GATEWAYPLC_CFG_GTW");
                    break;
                case "GATEWAYPLC_CFG_HMI":
                    expanded = GetPlcFolderFromFile("GATEWAYPLC_CFG_HMI");
                    break;
                case "GATEWAYPLC_CFG_SM":
                    expanded = GetPlcFolderFromFile("GATEWAYPLC_CFG_SM");
                    break;
                case "GATEWAYPLC_CFG_RTV":
                    expanded = GetPlcFolderFromFile("GATEWAYPLC_CFG_RTV");
                    break;
                case "PACKAGE_VERSION":
                    // The package tokens read from package and so need a non-null package; the
                    // other tokens never touch it.
                    expanded = package.Version.ToString();
                    break;
                case "PACKAGE_NAME":
                    expanded = package.Name.LocalizedString;
                    break;
                case "ACTIVE_PROFILE":
                    expanded = APEnvironment.ProfileName;
                    break;
                case "REPOSITORY_LOCATION":
                    expanded = ResolveRepositoryLocation();
                    break;
				case "GLOBAL_DEPENDENCIES":
					expanded = ComponentManager.Singleton.AdditionalProfilesFolder ?? ComponentManager.Singleton.ProfilesFolder;
					break;
                default:
                    // Ordinary environment variable, which is null when it is not set.
                    expanded = System.Environment.GetEnvironmentVariable(variable);
                    break;
            }

            // An unresolved name puts the original token text back, so path stays equal and the
            // method returns false. That ends the caller's loop, so any tokens after an unresolved
            // one are left as written.
            if (expanded == null)
            {
                expanded = path.Substring(iBeginIndex, iEndIndex - iBeginIndex + 1);
            }
            String old = path;
            // Builds prefix + value + suffix; the else branch covers a token at the very end of
            // the string, where there is no suffix.
            if (iEndIndex + 1 < old.Length)
            {
                path = old.Substring(0, iBeginIndex) + expanded + old.Substring(iEndIndex + 1);
            }
            else
            {
                path = old.Substring(0, iBeginIndex) + expanded;
            }

            // Compared by value, so a replacement identical to the token text also counts as no
            // change.
            return old != path;
        }

        /// <summary>
        /// The OEM-supplied product folder name, with a fixed default when the customization has no
        /// value; it is read again on every access.
        /// </summary>
        private static string ProductPathComponent {
            get
            {
                if(((IEngine3)APEnvironment.Engine).OEMCustomization.HasValue(null, "ProductPathComponent"))
                {
                    return ((IEngine3)APEnvironment.Engine).OEMCustomization.GetStringValue(null, "ProductPathComponent");
                }
                return "ELREVIA";
            }
        }

        /// <summary>
        /// Repository root, in order of precedence: the repositoryRoot command-line option, then
        /// the OEM RepositoryRoot value, then the PROGRAMDATA folder joined with
        /// ProductPathComponent. An empty option counts as not given.
        /// </summary>
        private static string ResolveRepositoryLocation()
        {
            string location = ((IEngine9)APEnvironment.Engine).CommandLineManager.GetOption(s_CMDLINE_OPTION_REPOROOT);
            if(!string.IsNullOrEmpty(location))
                return location;
            if(((IEngine3)APEnvironment.Engine).OEMCustomization.HasValue("PackageManager", "RepositoryRoot"))
            {
                return ((IEngine3)APEnvironment.Engine).OEMCustomization.GetStringValue("PackageManager", "RepositoryRoot");
            }
            string productPathComponent = ProductPathComponent;
            return LongPath.Combine(Environment.GetEnvironmentVariable("PROGRAMDATA"), productPathComponent);
        }

        /// <summary>
        /// Reads Settings\RepositoryLocations.ini under the root folder, takes the section named
        /// after the active profile or else 'Default', and returns its GatewayPLC entry. A relative
        /// entry is resolved against the root folder, e.g. '..\Gw' with root 'C:\P\R' gives
        /// 'C:\P\Gw'. A missing file, section or entry gives an empty string.
        /// </summary>
        private static string GetPLCFolderFromIni()
        {
            String folder = String.Empty;

            // Any failure while loading or reading is swallowed; the result is then whatever
            // folder held at that point.
            try
            {
                String stRepositoryLocations = LongPath.Combine(LongPath.Combine(ComponentManager.Singleton.RootFolder, "Settings"), "RepositoryLocations.ini");
                if (LongPathFile.Exists(stRepositoryLocations))
                {
                    IniFile iniFile = new IniFile();
                    iniFile.Load(stRepositoryLocations);
                    IniSection configuration = iniFile.ReadSection(APEnvironment.ProfileName);
                    if (configuration == null)
                    {
                        configuration = iniFile.ReadSection("Default");
                    }
                    if (configuration != null)
                    {
                        IniSectionEntry location = configuration.GetSectionEntry("GatewayPLC");
                        if (location != null)
                        {
                            folder = location.GetValue();
                            if (!LongPath.IsPathRooted(folder))
                            {
                                folder = LongPath.GetFullPath(LongPath.Combine(ComponentManager.Singleton.RootFolder, folder));
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return folder;
        }
        /// <summary>
        /// Resolves the gateway folder the same way as the GATEWAYPLC token, then looks for a
        /// working-directory line in the configuration file chosen by configtype. If the folder is
        /// missing, it shows an error and returns an empty string. If the file is missing, empty or
        /// has no such line, it falls back to the folder itself.
        /// </summary>
        private static string GetPlcFolderFromFile(string configtype)
        {
            string plcFolder = GetPLCFolderFromIni();
            if (string.IsNullOrEmpty(plcFolder))
            {
                plcFolder = LongPath.GetFullPath(LongPath.Combine(ComponentManager.Singleton.RootFolder, "..\\GatewayPLC"));
            }
            if (!LongPathDirectory.Exists(plcFolder))
            {
                APEnvironment.MessageService.Error(Properties.Resources.GateWayPlcFolderError, "GateWayPlcFolderError");
                return string.Empty;
            }

            // Starts out as the folder, so a configtype not listed below checks the folder path
            // itself as the file.
            string configpath = plcFolder;

            switch (configtype)
            {
                case "GATEWAYPLC_CFG_CRTWIN":
                    configpath = LongPath.Combine(plcFolder, "ELREVIAControl.cfg");
                    break;
                case "GATEWAYPLC_CFG_GTW":
                    configpath = LongPath.Combine(plcFolder, "Gateway.cfg");
                    break;
                case "GATEWAYPLC_CFG_HMI":
                    configpath = LongPath.Combine(plcFolder, "ELREVIAHMI.cfg");
                    break;
                case "GATEWAYPLC_CFG_SM":
                    configpath = LongPath.Combine(plcFolder, "ELREVIASoftMotion.cfg"); ;
                    break;
                case "GATEWAYPLC_CFG_RTV":
                    configpath = LongPath.Combine(plcFolder, "targetvisuremote.cfg"); ;
                    break;
            }

            if (!LongPathFile.Exists(configpath))
                return plcFolder;

            string[] lines = LongPathFile.ReadAllLines(configpath);
            if (lines == null || !lines.Any())
                return plcFolder;

            for (int i = 0; i < lines.Length; i++)
            {
                // The match ignores case and surrounding blanks, and the first match wins. The
                // result is the trimmed line, lowercased, with the key removed, e.g. '
                // Windows.WorkingDirectory=D:\Plc ' gives 'd:\plc'.
                if (lines[i].Trim().ToLower().StartsWith("windows.workingdirectory=") && (i + 1 <= lines.Length))
                {
                    return lines[i].Trim().ToLower().Replace("windows.workingdirectory=", "");
                }
            }

            return plcFolder;
        }



        /// <summary>
        /// Repeats single-token expansion until a pass changes nothing; a replacement that itself
        /// contains a token is expanded on a later pass.
        /// </summary>
        internal static String ExpandEnvironmentVariables(String stPath, IPackage package)
        {
            while (ExpandOneEnvironmentVariable(ref stPath, package))
            {
                continue;
            }
            return stPath;
        }


        /// <summary>
        /// Guesses local user names from the profile directories and caches the list for the
        /// process; later calls return the same array.
        /// </summary>
        internal static String[] EnumerateUsers()
        {
            // Assumption: every user owns an application data directory below its profile directory. When the OS changes its 
            // behavior, this heuristic may fail.

            if (s_stUsers == null)
            {
                List<String> users = new List<String>();
                String stApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).ToUpperInvariant();
                String stUserProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).ToUpperInvariant();
                String stCurrentUser = Environment.UserName.ToUpperInvariant();
                System.IO.DirectoryInfo userProfile = new System.IO.DirectoryInfo(stUserProfile);
                // The parent of the current profile, e.g. 'C:\USERS', is taken as the folder that
                // holds every user's profile.
                System.IO.DirectoryInfo usersRoot = userProfile.Parent;
                if (usersRoot == null)
                {
                    // occurs when the root is requested - and root is a logically impossible scenario
                    s_stUsers = new String[] { stCurrentUser };
                    return s_stUsers;
                }

                String stTrimmedApplicationData = String.Empty;
                try
                {
                    // Cuts the profile path's length off the front of the data path and strips
                    // leading separators, leaving the data folder relative to a profile:
                    // 'C:\USERS\U1\APPDATA\ROAMING' minus 'C:\USERS\U1' gives 'APPDATA\ROAMING'.
                    // Remove throws when the data path is shorter than the profile path, and the
                    // catch turns that into a one-user list.
                    stTrimmedApplicationData = stApplicationData.Remove(0, stUserProfile.Length).TrimStart(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                }
                catch
                {
                    // this occurs when the used directory is virtualized
                    s_stUsers = new String[] { stCurrentUser };
                    return s_stUsers;
                }

                // A subdirectory counts as a user when the same relative data folder exists inside
                // it. Its name is added with the case it has on disk, while the fallback lists
                // hold the upper-cased current user name.
                foreach (System.IO.DirectoryInfo directory in usersRoot.GetDirectories())
                {
                    String stUser = directory.Name;
                    String stProfile = LongPath.Combine(directory.FullName, stTrimmedApplicationData);
                    if (LongPathDirectory.Exists(stProfile))
                    {
                        users.Add(stUser);
                    }
                }
                s_stUsers = users.ToArray();
            }
            return s_stUsers;
        }

        /// <summary>
        /// Both wrappers ask CheckAccess for one kind of right: Write for writing, ReadAndExecute
        /// for executing.
        /// </summary>
        internal static Boolean WriteAccess(String path)
        {
            return CheckAccess(path, true, false);
        }

        internal static Boolean ExecuteAccess(String path)
        {
            return CheckAccess(path, false, true);
        }

        /// <summary>
        /// Decides from the access rules on path, both explicit and inherited, resolved to SIDs. A
        /// path that is neither a file nor a directory is judged by its nearest existing parent: a
        /// not-yet-created 'C:\A\new.txt' is judged by 'C:\A'. When no parent is left, the answer
        /// is false.
        /// </summary>
        private static Boolean CheckAccess(String path, Boolean write, Boolean execute)
        {
            AuthorizationRuleCollection authorizationRules;
            if (LongPathFile.Exists(path))
            {
                authorizationRules = AuthFile.GetAccessControl(path).GetAccessRules(true, true, typeof(SecurityIdentifier));
            }
            else if (LongPathDirectory.Exists(path))
            {
                authorizationRules = System.IO.Directory.GetAccessControl(path).GetAccessRules(true, true, typeof(SecurityIdentifier));
            }
            else
            {
                authorizationRules = null;
            }

            if (authorizationRules != null)
            {
                // A rule applies when its SID is the current user or one of the user's groups.
                IdentityReferenceCollection currentGroups = WindowsIdentity.GetCurrent().Groups;
                String currentUser = WindowsIdentity.GetCurrent().User.Value;
                FileSystemRights rights = 0;
                if (write)
                {
                    rights |= FileSystemRights.Write;
                }
                if (execute)
                {
                    rights |= FileSystemRights.ReadAndExecute;
                }

                // Deny rules are checked first: a matching deny rule that covers every requested
                // right makes the result false, even when an allow rule exists. A deny rule
                // covering only some of the rights does not count here.
                if (authorizationRules.OfType<FileSystemAccessRule>().Any(delegate(FileSystemAccessRule rule)
                {
                    if (currentGroups.Contains(rule.IdentityReference) || rule.IdentityReference.Value == currentUser)
                    {
                        if (rule.AccessControlType == AccessControlType.Deny) //AccessControlType.Deny = 1: Access deny gesetzt
                        {
                            return (rule.FileSystemRights & rights) == rights;
                        }
                    }
                    return false;
                }))
                {
                    return false;
                }

                // Next, an allow rule is needed that on its own covers all requested rights;
                // rights split over several allow rules are not added together.
                if (!authorizationRules.OfType<FileSystemAccessRule>().Any(delegate(FileSystemAccessRule rule)
                {
                    if ((currentGroups.Contains(rule.IdentityReference) || rule.IdentityReference.Value == currentUser) && rule.AccessControlType == AccessControlType.Allow)
                    {
                        return (rule.FileSystemRights & rights) == rights;
                    }
                    return false;
                }))
                {
                    return false;
                }
                return true;
            }

            String stDirectory = LongPath.GetDirectoryName(path);
            // Walks up one level per call until an existing path is found or GetDirectoryName
            // gives null or empty at the root.
            return !String.IsNullOrEmpty(stDirectory) && CheckAccess(stDirectory, write, execute);
        }

        /// <summary>
        /// Reads the child elements IDEExecutable, StartMenuFolder, IconFile and IconIndex of
        /// SetupInfo.xml in the common folder. It returns true once the file is parsed, even when
        /// some elements are missing; those come back null. A missing file or any failure sets all
        /// four outputs to null and returns false.
        /// </summary>
        internal static bool GetSetupInfo(out String ideExecutable, out String startMenuFolder, out String iconFile, out Int32? iconIndex)
        {
            try
            {
                String stSetupInfo = LongPath.Combine(ComponentManager.Singleton.CommonFolder, "SetupInfo.xml");
                if (!LongPathFile.Exists(stSetupInfo))
                {
                    ideExecutable = null;
                    startMenuFolder = null;
                    iconFile = null;
                    iconIndex = null;
                    return false;
                }

                XmlDocument document = new XmlDocument();
                // Opened read-only with shared reading, so other readers can hold the file at the
                // same time; the stream is closed before the elements are read.
                using (Stream s = LongPathFile.Open(stSetupInfo, FileMode.Open, FileAccess.Read, FileShare.Read, 1024, FileOptions.None))
                {
                    document.Load(s);
                }

                if (document.DocumentElement["IDEExecutable"] != null)
                {
                    ideExecutable = document.DocumentElement["IDEExecutable"].InnerText;
                }
                else
                {
                    ideExecutable = null;
                }

                if (document.DocumentElement["StartMenuFolder"] != null)
                {
                    startMenuFolder = document.DocumentElement["StartMenuFolder"].InnerText;
                }
                else
                {
                    startMenuFolder = null;
                }

                if (document.DocumentElement["IconFile"] != null)
                {
                    iconFile = document.DocumentElement["IconFile"].InnerText;
                }
                else
                {
                    iconFile = null;
                }

                if (document.DocumentElement["IconIndex"] != null)
                {
                    Int32 iIconIndex;
                    // A non-numeric IconIndex gives null rather than failing the whole read.
                    if (Int32.TryParse(document.DocumentElement["IconIndex"].InnerText, out iIconIndex))
                    {
                        iconIndex = iIconIndex;
                    }
                    else
                    {
                        iconIndex = null;
                    }
                }
                else
                {
                    iconIndex = null;
                }

                return true;
            }
            catch 
            {
                ideExecutable = null;
                startMenuFolder = null;
                iconFile = null;
                iconIndex = null;
                return false;
            }
        }

        /// <summary>
        /// Runs action up to ten times and sleeps 200 ms after each failed try except the last. An
        /// action that keeps failing therefore costs about 1.8 s of sleep before the tenth
        /// exception is rethrown. Success on any try stops the loop at once.
        /// </summary>
        internal static void ExecuteHaveMercy(Action action)
        {
            for (int cTries = 0; cTries < 10; cTries++)
            {
                try
                {
                    action();
                    break;
                }
                catch (Exception exception)
                {
                    if (cTries == 9)
                    {
                        throw exception;
                    }
                    System.Threading.Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Checks in order: an OEM installation callback that can veto by returning an exception,
        /// then an OEM InstallOlderPackage value, then the installed versions. The first veto sets
        /// ex and returns false; a true result leaves ex null.
        /// </summary>
        internal static bool CanInstallPackage(IPackage package, out Exception ex)
        {
            ex = null;

            //check if we hve a rule defined from OEM-CUSTOMIZATION:
            
            if (((IEngine3)APEnvironment.Engine).OEMCustomization.HasValue("PackageManager", "InstallationCallback"))
            {
                 Func<Guid, Version, Exception> installtionCallback = ((IEngine3)APEnvironment.Engine).OEMCustomization.GetValue("PackageManager", "InstallationCallback") as Func<Guid, Version, Exception>;
                 if (installtionCallback != null){
                     ex = installtionCallback(package.Id, package.Version);
                    if (ex != null)
                    {
                        return false;
                    }
                 }
            }

            bool bInstallOlder = false;

            if (((IEngine3)APEnvironment.Engine).OEMCustomization.HasValue("PackageManager", "InstallOlderPackage"))
            {
                Func<Guid, Version, Exception> installtionCallback = ((IEngine3)APEnvironment.Engine).OEMCustomization.GetValue("PackageManager", "InstallOlderPackage") as Func<Guid, Version, Exception>;
                if (installtionCallback != null)
                {
                    ex = installtionCallback(package.Id, package.Version);
                    if (ex != null)
                    {
                        return false;
                    }
                }
                // If the InstallOlderPackage value exists at all, the newer-version check below is
                // skipped, even when the value is not such a callback; only a callback that
                // returns an exception stops the install here.
                bInstallOlder = true;
            }

            if (!bInstallOlder)
            {
                using (AbstractPackageDatabase packageDatabase = new EffectivePackageDatabase())
                {
                    IEnumerable<Version> versions = packageDatabase.GetInstalledVersions(package.Id);
                    // With nothing installed, Max yields null, which never compares greater than a
                    // version, so the check passes. Example: with 2.0 and 3.1 installed and
                    // package 3.0, 3.1 > 3.0, so the compatibility info of the 3.1 installation
                    // decides.
                    if (versions.Max() > package.Version)
                    {
                        Tuple<String[], String[], String[], String[]> compatibilityInfo =
                            packageDatabase.GetCompatibilityInfo(
                                packageDatabase.GetInstallationKey(package.Id, versions.Max()));
                        // Missing compatibility info, or a missing first list, is treated as an
                        // empty list, so installing the older version is refused.
                        if (!(compatibilityInfo?.Item1 ?? new string[]{}).Contains("AllowOlderVersions"))
                        {
                            ex =
                                new InvalidOperationException(
                                    Properties.Resources.PackageAlreadyInstalledInNewerVersion);
                            return false;
                        }
                    }
                }
            }

            return true;
        }
    }
}
