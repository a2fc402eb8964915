using System;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.ObjectManager
{
	/// <summary>
	/// The folder an object sits in, per structured view.
	/// </summary>
	[TypeGuid("{7D3A1B6C-9E2F-4C5D-8A0B-6F1E2D3C4B59}")]
	[StorageVersion("3.3.0.0")]
	internal class SVFoldersProperty : GenericObject2, ISVFoldersProperty
	{
		internal static readonly Guid TypeGuid = TypeGuidAttribute.FromType(typeof(SVFoldersProperty)).Guid;

		[DefaultSerialization("StructuredViews")]
		[StorageVersion("3.3.0.0")]
		[DefaultDuplication(DuplicationMethod.Clone)]
		private Guid[] _structuredViews = new Guid[0];

		[DefaultSerialization("Folders")]
		[StorageVersion("3.3.0.0")]
		[DefaultDuplication(DuplicationMethod.Clone)]
		private Guid[] _folders = new Guid[0];

		/// <summary>
		/// Sets the folder of one view; Guid.Empty removes it. Returns false when no folder is left,
		/// so the caller can drop the property.
		/// </summary>
		public bool SetParentObject(Guid structuredViewGuid, Guid parentObjectGuid)
		{
			int n = Array.IndexOf(_structuredViews, structuredViewGuid);
			if (n >= 0)
			{
				_structuredViews = Remove(_structuredViews, n);
				_folders = Remove(_folders, n);
			}
			if (parentObjectGuid != Guid.Empty)
			{
				_structuredViews = Append(_structuredViews, structuredViewGuid);
				_folders = Append(_folders, parentObjectGuid);
			}
			return _folders.Length > 0;
		}

		public Guid GetParentObject(Guid structuredViewGuid)
		{
			int n = Array.IndexOf(_structuredViews, structuredViewGuid);
			return n >= 0 ? _folders[n] : Guid.Empty;
		}

		private static Guid[] Remove(Guid[] a, int n)
		{
			Guid[] r = new Guid[a.Length - 1];
			Array.Copy(a, 0, r, 0, n);
			Array.Copy(a, n + 1, r, n, a.Length - n - 1);
			return r;
		}

		private static Guid[] Append(Guid[] a, Guid g)
		{
			Guid[] r = new Guid[a.Length + 1];
			a.CopyTo(r, 0);
			r[a.Length] = g;
			return r;
		}
	}
}
