// Stand-in for the IDE host framework: the attributes a project is created with.
namespace PELTELOR.ElreVia.Core
{
    public enum ProjectAttributes { Primary, ProvidesLanguageModel, ReadOnly }
}
