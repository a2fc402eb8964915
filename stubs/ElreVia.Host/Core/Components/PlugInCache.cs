// Stand-in for the IDE host framework: the cache of the plug-in assemblies found beside the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PELTELOR.ElreVia.Core.Licensing;

namespace PELTELOR.ElreVia.Core.Components
{
    public class PlugInInformation
    {
        public PlugInName Name { get; internal set; }
        public string Title { get; internal set; }
        public Assembly Assembly { get; internal set; }
        internal bool Active { get; set; }

        /// <summary>The plug-in's classes that have a type GUID.</summary>
        public TypeInformation[] TypeInfosFast =>
            Types.Select(t => new { t, g = TypeGuidAttribute.FromType(t) }).Where(x => x.g != null).Select(x => new TypeInformation(x.t, x.g.Guid, new OwningPlugInComponent(this))).ToArray();

        internal IEnumerable<Type> Types
        {
            get
            {
                try { return Assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
            }
        }
    }

    public class PlugInCache
    {
        readonly List<PlugInInformation> _plugIns = new List<PlugInInformation>();

        public event EventHandler<LicenseProgressEventArgs> LicenseCheckProgressChanged;

        // The host itself comes first and is always active: it carries the engine and the frame.
        internal PlugInCache(IEnumerable<string> folders)
        {
            _plugIns.Add(new PlugInInformation { Assembly = typeof(PlugInCache).Assembly, Title = "ElreVia", Active = true });
            foreach (var stFile in folders.Where(Directory.Exists).SelectMany(f => Directory.GetFiles(f, "*.dll")))
            {
                Assembly assembly;
                try { assembly = Assembly.LoadFrom(stFile); }
                catch (BadImageFormatException) { continue; }
                var guid = PlugInGuidAttribute.FromAssembly(assembly);
                if (guid == null || _plugIns.Any(p => p.Assembly == assembly)) continue;
                var title = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
                _plugIns.Add(new PlugInInformation
                {
                    Assembly = assembly,
                    Name = new PlugInName(guid.Guid, assembly.GetName().Version),
                    Title = string.IsNullOrEmpty(title) ? assembly.GetName().Name : title
                });
            }
        }

        internal IEnumerable<PlugInInformation> PlugIns => _plugIns;

        internal IEnumerable<PlugInInformation> ActivePlugIns => _plugIns.Where(p => p.Active);

        /// <summary>The versions of the plug-ins with that GUID in the cache.</summary>
        public Version[] GetPlugInVersionsFast(Guid plugInGuid) => _plugIns.Where(p => p.Name?.Guid == plugInGuid).Select(p => p.Name.Version).ToArray();

        /// <summary>The type information of the active type with that type GUID, or null.</summary>
        public TypeInformation TryGetTypeInformation(Guid typeGuid) => ActivePlugIns.SelectMany(p => p.TypeInfosFast).FirstOrDefault(t => t.TypeGuid == typeGuid);

        public PlugInInformation GetPlugInInformation(PlugInName name) => _plugIns.FirstOrDefault(p => Equals(p.Name, name));

        /// <summary>Type GUIDs of the active classes that implement the interface of that full name.</summary>
        public Guid[] GetTypes(string stInterface) =>
            (from p in ActivePlugIns
             from t in p.Types
             where t.IsClass && !t.IsAbstract && t.GetInterfaces().Any(i => i.FullName == stInterface)
             let g = TypeGuidAttribute.FromType(t)
             where g != null
             select g.Guid).ToArray();

        internal void OnLicenseCheckProgressChanged(LicenseProgressEventArgs e) => LicenseCheckProgressChanged?.Invoke(this, e);
    }
}
