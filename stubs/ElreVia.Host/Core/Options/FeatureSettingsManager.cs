// Stand-in for the IDE host framework: the feature settings (none are provided by this host).
namespace PELTELOR.ElreVia.Core.Options
{
    public interface IFeatureSettingsManager
    {
    }
}
