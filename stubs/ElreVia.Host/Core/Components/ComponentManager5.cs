// Stand-in for the IDE host framework: the component manager version the program creates.
namespace PELTELOR.ElreVia.Core.Components
{
    public class ComponentManager5 : ComponentManager
    {
    }
}
