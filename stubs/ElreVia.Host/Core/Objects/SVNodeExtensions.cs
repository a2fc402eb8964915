// Stand-in for the IDE host framework: the meta object stub of a structured view node's object.
namespace PELTELOR.ElreVia.Core.Objects
{
    public static class SVNodeExtensions
    {
        public static IMetaObjectStub GetMetaObjectStub(this ISVNode node) =>
            SystemInstances.ObjectManager.GetMetaObjectStub(node.ProjectHandle, node.ObjectGuid);
    }
}
