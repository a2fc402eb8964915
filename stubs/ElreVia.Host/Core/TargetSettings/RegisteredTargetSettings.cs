// Stand-in for the IDE host framework: the registered target settings and their provider. This host has
// no device descriptions, so no setting is registered and GetSetting finds none.
using System.Collections.Generic;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.Core.TargetSettings
{
    /// <summary>A plug-in class that reads target settings.</summary>
    public interface ITargetSettingsUser { }

    public interface IRegisteredTargetSetting
    {
        string Path { get; }
    }

    public interface ITargetSettingsProvider
    {
        /// <summary>The registered setting of that path ("section\\name"); null when none is registered.</summary>
        IRegisteredTargetSetting GetSetting(string stPath);
    }

    [TypeGuid("{2C4E6A8B-0D1F-4A3C-9E5B-7D9F1B3D5E72}")]
    [SystemInterface("PELTELOR.ElreVia.Core.TargetSettings.ITargetSettingsProvider")]
    class HostTargetSettingsProvider : ITargetSettingsProvider
    {
        readonly Dictionary<string, IRegisteredTargetSetting> _settings = new Dictionary<string, IRegisteredTargetSetting>();
        public IRegisteredTargetSetting GetSetting(string stPath) => _settings.TryGetValue(stPath, out var s) ? s : null;
    }
}
