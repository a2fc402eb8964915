/*
 * Compares two object GUIDs by the Index of their meta object stubs in one project, negating the
 * result for descending order.
 */
using System;
using System.Collections.Generic;

namespace PELTELOR.ElreVia.ObjectManager
{
	/// <summary>
	/// Orders object GUIDs by the objects' index below their parent.
	/// </summary>
	internal class IndexComparerForObjectGuids : IComparer<Guid>
	{
		private readonly ObjectManager _objectMgr;
		private readonly int _nProjectHandle;
		private readonly bool _bAscending;

		internal IndexComparerForObjectGuids(ObjectManager objectMgr, int nProjectHandle, bool bAscending)
		{
			_objectMgr = objectMgr;
			_nProjectHandle = nProjectHandle;
			_bAscending = bAscending;
		}

		public int Compare(Guid x, Guid y)
		{
			// Both stubs are fetched on every comparison, and an unknown project handle throws
			// through GetProject.
			int n = _objectMgr.GetMetaObjectStub(_nProjectHandle, x).Index.CompareTo(_objectMgr.GetMetaObjectStub(_nProjectHandle, y).Index);
			return _bAscending ? n : -n;
		}
	}
}
