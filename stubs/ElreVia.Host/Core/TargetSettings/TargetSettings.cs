// Stand-in for the IDE host framework: the target settings of device descriptions.
using System.Collections;
using PELTELOR.ElreVia.Core.Device;

namespace PELTELOR.ElreVia.Core.TargetSettings
{
    public interface ITargetSetting { string Name { get; } object DefaultValue { get; } }
    public interface ITargetSectionCollection { ITargetSection this[string stName] { get; } }
    public interface ITargetSection { ITargetSectionCollection SubSections { get; } IEnumerable Settings { get; } }
    public interface ITargetSettingsSet { ITargetSectionCollection Sections { get; } }
    public interface ITargetSettings { ITargetSettingsSet GetTargetSettingsById(IDeviceIdentification deviceId); }
    public interface ITargetSettingsManager { ITargetSettings Settings { get; } }
}
