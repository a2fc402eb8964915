// Stand-in for the IDE host framework: the component manager. It finds the plug-ins beside the
// program, activates a profile (with the host's licence checks) and creates instances by type GUID
// and the system instances by [SystemInterface].
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core.Licensing;

namespace PELTELOR.ElreVia.Core.Components
{
    public class ComponentManager
    {
        static string s_stAdditionalRootFolder;
        ILicensingInitializationReporter _licReporter;
        Profile _profile;

        public static ComponentManager Singleton { get; private set; }

        /// <summary>This host loads the plug-ins without shadow copies, so the setting has no effect.</summary>
        public static void SetSetShadowCopyFiles(bool bShadowCopy) { }

        public static void SetAdditionalRootFolder(string stFolder) => s_stAdditionalRootFolder = stFolder;

        protected ComponentManager()
        {
            Singleton = this;
            // The program's folder (also when the host runs inside another process, e.g. a test runner).
            RootFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        }

        public string RootFolder { get; }
        /// <summary>The folder of the program and its helper programs.</summary>
        public string CommonFolder => RootFolder;
        public string ProfilesFolder => Path.Combine(RootFolder, "Profiles");
        public string Common32Folder => RootFolder;
        public string PlugInsFolder => RootFolder;
        /// <summary>The plug-ins and profiles of the additional root folder; null when none is set.</summary>
        public string AdditionalPlugInsFolder => s_stAdditionalRootFolder;
        public string AdditionalProfilesFolder => s_stAdditionalRootFolder == null ? null : Path.Combine(s_stAdditionalRootFolder, "Profiles");
        public string DeferredInstallFolder => Path.Combine(RootFolder, "DeferredInstall");

        public PlugInCache PlugInCache { get; private set; }

        public CultureInfo CultureOverride { get; set; }
        public bool SameStartupCultureAsOS { get; set; } = true;
        public CultureInfo SpecificStartupCulture { get; set; } = CultureInfo.CurrentUICulture;

        public void InitializePlugInCache(string stPlugInFolder, ILicensingInitializationReporter licReporter, out bool bRestartProcessRequired)
        {
            _licReporter = licReporter;
            PlugInCache = new PlugInCache(new[] { stPlugInFolder ?? RootFolder, s_stAdditionalRootFolder }.Where(f => !string.IsNullOrEmpty(f)));
            bRestartProcessRequired = false;
        }

        public Profile ActiveProfile => _profile;

        /// <summary>Activates the named profile: its plug-ins are checked for licences and become active.
        /// An unknown profile throws.</summary>
        public string ActiveProfileName
        {
            get { return _profile?.Name; }
            set
            {
                var profile = Profile.Load(ProfilesFolder, value);
                var plugIns = PlugInCache.PlugIns.Where(p => p.Name != null && profile.PlugIns.Contains(p.Assembly.GetName().Name, StringComparer.OrdinalIgnoreCase)).ToList();
                for (int i = 0; i < plugIns.Count; i++)
                {
                    PlugInCache.OnLicenseCheckProgressChanged(new LicenseProgressEventArgs(plugIns[i].Title, i, plugIns.Count));
                    plugIns[i].Active = LicenseProtectionAttribute.IsLicensed(plugIns[i].Assembly);
                    if (!plugIns[i].Active && _licReporter?.ContinueWithoutLicense(plugIns[i].Title) == false)
                        Environment.Exit(1);
                }
                _profile = profile;
            }
        }

        internal IEnumerable<Type> ActiveTypes => PlugInCache.ActivePlugIns.SelectMany(p => p.Types);

        public void CreateSystemInstances(Action<PlugInName, Guid, int, int> callback)
        {
            var types = (from p in PlugInCache.ActivePlugIns
                         from t in p.Types
                         let itf = (SystemInterfaceAttribute)Attribute.GetCustomAttribute(t, typeof(SystemInterfaceAttribute), false)
                         where itf != null
                         select new { p.Name, Type = t, itf.Interface }).ToList();
            for (int i = 0; i < types.Count; i++)
            {
                callback?.Invoke(types[i].Name, TypeGuidAttribute.FromType(types[i].Type)?.Guid ?? Guid.Empty, i, types.Count);
                SystemInstances.Register(types[i].Interface, Activator.CreateInstance(types[i].Type, true));
            }
            foreach (var instance in types.Select(t => SystemInstances.Get(t.Interface)).OfType<ISystemInstanceRequiresInitialization>().Distinct().ToList())
                instance.OnAllSystemInstancesAvailable();
        }

        public object CreateInstance(Guid typeGuid)
        {
            var type = GetType(typeGuid);
            if (type == null)
                throw new ArgumentException($"No type with the GUID {typeGuid} in the active profile.");
            return Activator.CreateInstance(type, true);
        }

        public T CreateInstance<T>(Guid typeGuid) => (T)CreateInstance(typeGuid);

        /// <summary>New instances of all active classes that implement T.</summary>
        public IEnumerable<T> CreateInstances<T>() => PlugInCache.GetTypes(typeof(T).FullName).Select(CreateInstance<T>);

        /// <summary>The active type with that type GUID, or null.</summary>
        public Type GetType(Guid typeGuid) => ActiveTypes.FirstOrDefault(t => TypeGuidAttribute.FromType(t)?.Guid == typeGuid);

        public void NotifyUnhandledException(UnhandledExceptionEventArgs e) => Console.Error.WriteLine(e.ExceptionObject);
    }
}
