/*
 * Declares the contract for paste-conflict tracking, keyed by object Guid. It covers querying
 * conflicts, recording root and child conflicts, and choosing which conflicts to overwrite, with a
 * cancel flag returned through an out parameter. It also covers redirecting one Guid to another
 * and tracking skipped pasted objects by name.
 */
using System;
using System.Collections.Generic;
using Core = PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.ObjectManager
{
    internal interface IConflictTracker
    {
        bool HandleConflicts {get;}

        bool IsConflicted(Guid objectGuid);
        
        void AddRootConflict(PasteConflict conflict);
        void AddChildConflict(Guid objectGuid);

        IEnumerable<PasteConflict> GetConflictsToOverwrite(out bool cancel);
        void Redirect(Guid originalObjectGuid, Guid newObjectGuid);
        void AddSkipped(PastedObject pastedObject);
        bool IsSkipped(Guid objectGuid);
        IEnumerable<string> GetSkippedObjectNames();
    }
}
