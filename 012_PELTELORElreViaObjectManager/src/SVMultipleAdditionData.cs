/*
 * Carries one virtual node through a multiple object addition. The adding code asks it for the
 * parent info, object data and pasted object, then reports back through its callbacks. Its parent
 * is either a real node or an earlier entry of the same addition. The parent entry's NewGuid must
 * be set before this entry's GetParentInfo is called. Progress callbacks pass the virtual node,
 * the parent guid and the new guid to the optional progress handler.
 */
using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ObjectManager
{
	/// <summary>
	/// One virtual node to add in a multiple addition, below a real node or below another virtual
	/// node of the same addition (which is added first, as it sits one level higher).
	/// </summary>
	internal class SVMultipleAdditionData<TVirtualPSNode> : IMultipleAdditionData
	{
		private readonly IVirtualPSNode _virtualNode;
		private readonly SVMultipleAdditionData<TVirtualPSNode> _parentData;
		private readonly IPSNode _parentNode;
		private readonly ObjectAdditionProgressHandler<TVirtualPSNode> _progressHandler;
		private readonly IPastedObject _pastedObject;
		private readonly int _nProjectHandle;

		internal SVMultipleAdditionData(int nProjectHandle, SVMultipleAdditionData<TVirtualPSNode> parentData, IPSNode parentNode, TVirtualPSNode virtualNode,
			ObjectAdditionProgressHandler<TVirtualPSNode> progressHandler, bool bSetPastedObject)
		{
			_nProjectHandle = nProjectHandle;
			_parentData = parentData;
			_parentNode = parentNode;
			CallerContext = virtualNode;
			// The cast throws InvalidCastException if the caller's node type does not implement
			// IVirtualPSNode.
			_virtualNode = (IVirtualPSNode)virtualNode;
			_progressHandler = progressHandler;
			// A node below a real node at level 2 gets level 3, and an entry below that one gets
			// 4. With no parent of either kind, the level is 0.
			Level = parentData != null ? parentData.Level + 1 : parentNode != null ? parentNode.GetLevel() + 1 : 0;
			if (bSetPastedObject)
				_pastedObject = new PastedObject(_virtualNode.Name, _virtualNode.GetObject(), _virtualNode.GetProperties());
		}

		internal TVirtualPSNode CallerContext { get; private set; }
		internal int Level { get; private set; }
		internal Guid NewGuid { get; private set; }
		internal Exception AdditionException { get; private set; }
		internal ICollection<Exception> EventExceptions { get; } = new LList<Exception>();

		internal bool HasSameParentAs(SVMultipleAdditionData<TVirtualPSNode> other)
		{
			// Parent entries are compared by reference and real nodes through Equals. Two entries
			// that both lack a parent count as siblings.
			return _parentData == other._parentData && Equals(_parentNode, other._parentNode);
		}

		/// <summary>
		/// Read on each use, so for a nested entry it stays Guid.Empty until the parent entry has
		/// been added or merged.
		/// </summary>
		private Guid ParentGuid => _parentData != null ? _parentData.NewGuid : _parentNode != null ? _parentNode.ObjectGuid : Guid.Empty;

		public ParentInfo GetParentInfo()
		{
			if (_parentData != null && _parentData.NewGuid == Guid.Empty)
				throw new InvalidOperationException("The parent object was not added.");
			return APEnvironment.ObjectMgr.CreateParentInfoForChildOf(_nProjectHandle, ParentGuid);
		}

		public Guid ExpectedGuid => _virtualNode.ObjectGuid;
		public string Name => _virtualNode.Name;
		public Type ObjectType => _virtualNode.ObjectType;
		public IObject GetObject() => _virtualNode.GetObject();
		public IObjectProperty[] GetProperties() => _virtualNode.GetProperties();
		public IPastedObject PastedObject => _pastedObject;
		public int Index => -1;

		public void WasAdded(Guid actualGuid)
		{
			NewGuid = actualGuid;
			_progressHandler?.Invoke(CallerContext, ParentGuid, actualGuid, ObjectAdditionProgressType.ObjectAddedToPstructure);
		}

		public void WasMerged(Guid mergeTarget)
		{
			// After a merge, NewGuid is the merge target, so child entries are placed below the
			// object merged into.
			NewGuid = mergeTarget;
			_progressHandler?.Invoke(CallerContext, ParentGuid, mergeTarget, ObjectAdditionProgressType.ObjectAddedToPstructure);
		}

		public void ChildrenAdded()
		{
			_progressHandler?.Invoke(CallerContext, ParentGuid, NewGuid, ObjectAdditionProgressType.ChildrenAdded);
		}

		/// <summary>
		/// Loading reports no progress.
		/// </summary>
		public void Loaded()
		{
		}

		public void EventsCalled()
		{
			_progressHandler?.Invoke(CallerContext, ParentGuid, NewGuid, ObjectAdditionProgressType.EventsCalled);
		}

		public void ExceptionDuringAddition(Exception ex)
		{
			// Only the latest addition exception is kept, while every event exception is
			// collected.
			AdditionException = ex;
		}

		public void ExceptionDuringEvent(Exception ex)
		{
			EventExceptions.Add(ex);
		}
	}
}
