// Stand-in for the IDE host framework: the project namespace, which 021 imports without using a type of it;
// this marker only makes the namespace exist.
namespace PELTELOR.ElreVia.Core.Project
{
    public interface IProjectNamespaceMarker { }
}
