using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.ObjectManager
{
	/// <summary>
	/// Base of the actions that keep objects for undo; each optimization step swaps one kept object
	/// out to a temporary file.
	/// </summary>
	internal abstract class AbstractMemoryOptimizableUndoableAction : IMemoryOptimizableUndoableAction
	{
		public abstract string Description { get; }

		public object Undo()
		{
			return DoUndo();
		}

		public object Redo()
		{
			return DoRedo();
		}

		public bool Merge(IUndoableAction action)
		{
			return DoMerge(action);
		}

		public bool IsMemoryOptimized
		{
			get
			{
				foreach (SwappedObject so in GetSwappedObjects())
				{
					if (!so.IsMemoryOptimized)
						return false;
				}
				return true;
			}
		}

		public void OptimizeMemoryOneStep()
		{
			foreach (SwappedObject so in GetSwappedObjects())
			{
				if (!so.IsMemoryOptimized)
				{
					so.OptimizeMemory();
					return;
				}
			}
		}

		public abstract void Dispose();

		protected abstract object DoUndo();

		protected abstract object DoRedo();

		protected abstract bool DoMerge(IUndoableAction action);

		protected abstract IEnumerable<SwappedObject> GetSwappedObjects();
	}
}
