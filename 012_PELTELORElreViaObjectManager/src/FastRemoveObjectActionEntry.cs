/*
 * Holds what FastRemoveObjectAction keeps about one removed object: its GUID, its parent
 * information, which must not be null, and its name; the setters are private, so the values are
 * set only in the constructor.
 */
using System;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.Core;
using System.Security.Principal;
using System.Security.AccessControl;

namespace PELTELOR.ElreVia.ObjectManager
{
	internal class FastRemoveObjectActionEntry
	{
		public Guid ObjectGuid { get; private set; }
		public ParentInfo ParentInfo { get; private set; }
		public string Name { get; private set; }

		public FastRemoveObjectActionEntry(Guid objectGuid, ParentInfo parentInfo, string name)
		{
			if(parentInfo == null)
				throw new ArgumentNullException("parentInfo");
			this.ObjectGuid = objectGuid;
			this.ParentInfo = parentInfo;
			this.Name = name;
		}
	}

}
