// Stand-in for the IDE host framework: the collection of the device repository's sources.
using System.Collections.Generic;

namespace PELTELOR.ElreVia.Core.Device
{
    public interface IRepositorySourceCollection : IEnumerable<IRepositorySource>
    {
    }
}
