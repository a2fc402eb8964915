/*
 * Per-transaction object state: store by Guid, then restore all or commit all.
 */
using System;
using Core = PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ObjectManager
{
    internal interface ITransactionObjectData
    {
        void Store(Guid objectGuid);
        void RestoreAll();
        void CommitAll();
    }
}
