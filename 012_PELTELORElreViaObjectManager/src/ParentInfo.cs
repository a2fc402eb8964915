using System;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ObjectManager
{
	/// <summary>
	/// Where an object sits: its parent object and, per structured view, the folder it is in.
	/// </summary>
	internal class ParentInfo
	{
		private readonly LDictionary<Guid, Guid> _folders = new LDictionary<Guid, Guid>();

		internal ParentInfo(Guid parentObjectGuid)
		{
			ObjectGuid = parentObjectGuid;
		}

		internal Guid ObjectGuid { get; private set; }

		internal Guid[] StructuredViews
		{
			get { return new LList<Guid>(_folders.Keys).ToArray(); }
		}

		internal void SetFolderObjectGuid(Guid structuredViewGuid, Guid folderObjectGuid)
		{
			_folders[structuredViewGuid] = folderObjectGuid;
		}

		internal Guid GetFolderObjectGuid(Guid structuredViewGuid)
		{
			Guid folderObjectGuid;
			_folders.TryGetValue(structuredViewGuid, out folderObjectGuid);
			return folderObjectGuid;
		}
	}
}
