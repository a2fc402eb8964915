// Stand-in for the IDE host framework: a later version of the object manager's interface.
namespace PELTELOR.ElreVia.Core.Objects
{
    public interface IObjectManager6 : IObjectManager
    {
    }
}
