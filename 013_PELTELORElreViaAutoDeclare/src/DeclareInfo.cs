using System;
using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.AutoDeclare
{
    /// <summary>One place where a variable can be declared: the kind, the object and its name and POU kind.</summary>
    internal class DeclareInfo
    {
        internal DeclareInfo(EDeclareInfo eDeclareInfo, Guid gdObjectToDeclare, string stName, Operator pouType)
        {
            EDeclareInfo = eDeclareInfo;
            ObjectGuid = gdObjectToDeclare;
            Name = stName;
            POUType = pouType;
        }

        internal EDeclareInfo EDeclareInfo { get; }
        internal Guid ObjectGuid { get; }
        internal string Name { get; }
        internal Operator POUType { get; }
        internal bool InParentObject => (EDeclareInfo & EDeclareInfo.DeclareInParentObject) != 0;
    }
}
