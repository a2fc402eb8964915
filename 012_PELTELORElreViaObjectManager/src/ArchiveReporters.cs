using System;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ObjectManager
{
	/// <summary>
	/// Collects what went wrong while an object was loaded.
	/// </summary>
	internal class LoadArchiveReporter : IArchiveReporter
	{
		internal IIncompleteDeserializationInfo IncompleteDeserializationInfo { get; private set; }

		public void Warn(string stMessage)
		{
			if (IncompleteDeserializationInfo == null)
				IncompleteDeserializationInfo = global::PELTELOR.ElreVia.ObjectManager.IncompleteDeserializationInfo.Warn(stMessage);
		}
	}

	/// <summary>
	/// Collects warnings while objects are saved; a loss of data is reported once per object.
	/// </summary>
	internal class SaveArchiveReporter : IArchiveReporter
	{
		private readonly LDictionary<Guid, object> _alreadyReported;
		private int _nProjectHandle;
		private Guid _objectGuid;

		internal SaveArchiveReporter(LDictionary<Guid, object> alreadyReported)
		{
			_alreadyReported = alreadyReported ?? new LDictionary<Guid, object>();
		}

		internal void SetCurrentObject(int nProjectHandle, Guid objectGuid)
		{
			_nProjectHandle = nProjectHandle;
			_objectGuid = objectGuid;
		}

		internal bool Warning { get; private set; }

		internal bool CancellationRequested { get; private set; }

		public void Warn(string stMessage)
		{
			if (!_alreadyReported.ContainsKey(_objectGuid))
				Warning = true;
		}

		internal void Cancel()
		{
			CancellationRequested = true;
		}

		/// <summary>
		/// Clears the warning; true remembers the object as reported, so it does not warn again.
		/// </summary>
		internal void ResetWarning(bool bRemember)
		{
			Warning = false;
			if (bRemember)
				_alreadyReported[_objectGuid] = null;
		}

		internal void ResetCancellationRequested()
		{
			CancellationRequested = false;
		}
	}
}
