// Stand-in for the IDE host framework: a profile, read from "<name>.profile" in the profiles folder.
// Each line that is not empty and does not start with '#' names a plug-in assembly of the profile.
using System;
using System.IO;
using System.Linq;

namespace PELTELOR.ElreVia.Core.Components
{
    public class Profile
    {
        public string Name { get; private set; }
        public string[] PlugIns { get; private set; }

        /// <summary>The GUIDs of the profile's plug-ins that are in the plug-in cache.</summary>
        public Guid[] GetEntries() => (ComponentManager.Singleton?.PlugInCache?.PlugIns ?? Enumerable.Empty<PlugInInformation>())
            .Where(p => p.Name != null && PlugIns.Contains(p.Assembly.GetName().Name, StringComparer.OrdinalIgnoreCase)).Select(p => p.Name.Guid).ToArray();

        /// <summary>The exact version of the active plug-in with that GUID when the profile holds it, otherwise null.</summary>
        public VersionConstraint GetVersionConstraint(Guid plugInGuid)
        {
            var plugIn = ComponentManager.Singleton?.PlugInCache?.PlugIns.FirstOrDefault(p => p.Name?.Guid == plugInGuid);
            return plugIn != null && PlugIns.Contains(plugIn.Assembly.GetName().Name, StringComparer.OrdinalIgnoreCase) ? new ExactVersionConstraint(plugIn.Name.Version) : null;
        }

        internal static Profile Load(string stFolder, string stName)
        {
            var stFile = Path.Combine(stFolder, stName + ".profile");
            if (string.IsNullOrEmpty(stName) || stName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !File.Exists(stFile))
                throw new FileNotFoundException("Profile not found.", stFile);
            return new Profile
            {
                Name = stName,
                PlugIns = File.ReadAllLines(stFile).Select(l => l.Trim()).Where(l => l.Length != 0 && !l.StartsWith("#")).ToArray()
            };
        }
    }
}
