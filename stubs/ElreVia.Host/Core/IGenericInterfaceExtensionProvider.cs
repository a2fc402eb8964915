// Stand-in for the IDE host framework: extensions of generic interfaces (none are provided by this host).
namespace PELTELOR.ElreVia.Core
{
    public interface IGenericInterfaceExtensionProvider
    {
    }
}
