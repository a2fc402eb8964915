// Stand-in for the IDE host framework: object factories, created by their type GUID.
using System;

namespace PELTELOR.ElreVia.Core.Objects
{
    public interface IObjectFactory
    {
        IObject Create();
    }

    public interface IObjectFactoryManager
    {
        IObjectFactory GetFactory(Guid factoryGuid);
    }
}
