// Stand-in for the IDE host framework: the unique id generator of an object (ids 1, 2, ... not yet used).
using System.Collections.Generic;
using System.Linq;

namespace PELTELOR.ElreVia.Core.Objects
{
    public class DefaultUniqueIdGenerator : IUniqueIdGenerator
    {
        readonly SortedSet<long> _used = new SortedSet<long>();

        public void Reset() => _used.Clear();

        public long GetNext(bool bMarkAsUsed)
        {
            long nId = 1;
            while (_used.Contains(nId)) nId++;
            if (bMarkAsUsed) _used.Add(nId);
            return nId;
        }

        public void Use(long nId) => _used.Add(nId);

        public bool IsUsed(long nId) => _used.Contains(nId);

        public void RestoreFromString(string st)
        {
            _used.Clear();
            foreach (var stId in (st ?? string.Empty).Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                _used.Add(long.Parse(stId));
        }

        public string StoreToString() => string.Join(",", _used.Select(n => n.ToString()));
    }
}
