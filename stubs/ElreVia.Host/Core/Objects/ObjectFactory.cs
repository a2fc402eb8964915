// Stand-in for the IDE host framework: object factories, created by their type GUID.
using System;

namespace PELTELOR.ElreVia.Core.Objects
{
    public interface IObjectFactory
    {
        IObject Create();
    }

    /// <summary>A factory whose objects can also be made from batch arguments, under the parents it accepts.</summary>
    public interface IObjectFactory2 : IObjectFactory
    {
        IObject Create(string[] batchArguments);
        bool AcceptsParentObject(IObject parentObject);
    }

    public interface IObjectFactoryManager
    {
        IObjectFactory GetFactory(Guid factoryGuid);
    }
}
