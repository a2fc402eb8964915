/*
 * Pastes the entries of an object stream below a structured view node, or at the view's top when
 * no node is given. Root entries that clash with an existing sibling go to the conflict handler
 * first, then all objects are added inside one compound undo action, so they can be undone
 * together. Entries are added in stream order, and a non-root entry goes below the new object of
 * its parent entry. A child that comes before its parent, or whose parent was not added, is
 * skipped and reported once at the end.
 */
using System;
using System.Linq;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ObjectManager
{
	/// <summary>
	/// Pastes the objects of a stream below a node of a structured view (or at its top) as one undo
	/// step. A root whose name and type match an existing sibling is a conflict: the conflict handler
	/// decides to overwrite it or to cancel; without overwrite the pasted object gets a unique name.
	/// Children follow their copied parents; a child whose parent was not pasted is skipped.
	/// </summary>
	internal class PasteOperation
	{
		private readonly StructuredView _view;
		private readonly ObjectStream _stream;
		private readonly ISVNode _parentNode;
		private readonly StructuredViewPasteNodeEventHandler _nodeHandler;
		private readonly StructuredViewPasteConflictEventHandler _conflictHandler;
		private readonly StructuredViewPasteSkipEventHandler _skipHandler;

		internal PasteOperation(StructuredView view, ObjectStream stream, ISVNode parentNode, StructuredViewPasteNodeEventHandler nodeHandler,
			StructuredViewPasteConflictEventHandler conflictHandler, StructuredViewPasteSkipEventHandler skipHandler, PasteFolderHandling folderHandling)
		{
			_view = view;
			_stream = stream;
			_parentNode = parentNode;
			_nodeHandler = nodeHandler;
			_conflictHandler = conflictHandler;
			_skipHandler = skipHandler;
		}

		internal void Execute()
		{
			ObjectManager om = APEnvironment.ObjectMgr;
			int nProjectHandle = _view.ProjectHandle;
			// Guid.Empty stands for the view's top level: it is used for the parent info of root
			// entries and reported to the node handler as their parent.
			Guid targetGuid = _parentNode != null ? _parentNode.ObjectGuid : Guid.Empty;
			ISVNode[] siblings = _parentNode != null ? _parentNode.Children : _view.Children;

			// The entries are copied into a list so they can be walked twice: once to find
			// conflicts, once to add them.
			LList<ObjectStreamEntry> entries = new LList<ObjectStreamEntry>();
			for (int i = 0; i < _stream.EntryCount; i++)
				entries.Add(_stream._GetEntry(i));

			LList<PasteConflict> conflicts = new LList<PasteConflict>();
			foreach (ObjectStreamEntry entry in entries.Where(e => e.IsRoot))
			{
				// A conflict needs a case-insensitive name match and the exact same runtime type.
				// A pasted "main" of another type than an existing "Main" is not a conflict, but
				// it is still renamed below.
				ISVNode existing = siblings.FirstOrDefault(n => string.Equals(n.Name, entry.Name, StringComparison.OrdinalIgnoreCase) && n.ObjectType == entry.Object.GetType());
				if (existing != null)
					conflicts.Add(new PasteConflict(entry.Name, existing.ObjectGuid, targetGuid, entry.ObjectGuid, entry.Object, entry.Properties, entry));
			}
			LDictionary<Guid, Guid> overwritten = new LDictionary<Guid, Guid>();
			// With no conflict handler, nothing is overwritten and every clashing root is renamed.
			if (conflicts.Count > 0 && _conflictHandler != null)
			{
				StructuredViewPasteConflictEventArgs e = new StructuredViewPasteConflictEventArgs(conflicts.ToArray());
				_conflictHandler(this, e);
				// Cancelling returns before the undo action begins, so the project is left
				// unchanged.
				if (e.Cancel)
					return;
				for (int i = 0; i < conflicts.Count; i++)
				{
					// Overwrite flags are read by index, in the same order as the conflicts passed
					// in the event args.
					if (e.GetOverwriteFlag(i))
						overwritten[conflicts[i].NewObjectGuid] = conflicts[i].ExistingObjectGuid;
				}
			}

			IUndoManager undoMgr = om.GetUndoManager(nProjectHandle);
			undoMgr.BeginCompoundAction(string.Empty);
			try
			{
				// Overwritten siblings are removed before any addition, so a root that replaces
				// one keeps its own name.
				foreach (Guid existingGuid in overwritten.Values)
					om.RemoveObject(nProjectHandle, existingGuid, false);

				LDictionary<Guid, Guid> newGuids = new LDictionary<Guid, Guid>();
				LList<string> skipped = new LList<string>();
				foreach (ObjectStreamEntry entry in entries)
				{
					ParentInfo parentInfo;
					Guid svParentGuid = targetGuid;
					string stName = entry.Name;
					if (entry.IsRoot)
					{
						parentInfo = om.CreateParentInfoForChildOf(nProjectHandle, targetGuid);
						// Only roots that do not overwrite are renamed, and only a name match is
						// checked, whatever the type.
						if (!overwritten.ContainsKey(entry.ObjectGuid) && siblings.Any(n => string.Equals(n.Name, stName, StringComparison.OrdinalIgnoreCase)))
							stName = GetUniqueSiblingName(siblings, stName);
					}
					else if (newGuids.ContainsKey(entry.ParentGuid))
					{
						// The stream guid of the parent is mapped to the guid that parent actually
						// got in this paste.
						svParentGuid = newGuids[entry.ParentGuid];
						parentInfo = new ParentInfo(svParentGuid);
					}
					else
					{
						skipped.Add(entry.Name);
						continue;
					}

					Guid newGuid = Guid.NewGuid();
					// Folder properties are dropped, so the pasted object does not take over the
					// source's folder positions.
					IObjectProperty[] properties = entry.Properties.Where(p => !(p is ISVFoldersProperty)).ToArray();
					try
					{
						newGuid = om.AddObject(nProjectHandle, parentInfo, newGuid, (IObject)entry.Object.Clone(), stName, -1, false, new PastedObject(stName, entry.Object, properties));
						// The guid returned by AddObject is recorded, because it may differ from
						// the proposed one and children look it up.
						newGuids[entry.ObjectGuid] = newGuid;
						_nodeHandler?.Invoke(this, new StructuredViewPasteNodeEventArgs(stName, svParentGuid, newGuid, entry.Object, properties, null));
					}
					catch (Exception ex)
					{
						// The node handler sees the failure before it is rethrown; the finally
						// block still closes the compound action.
						_nodeHandler?.Invoke(this, new StructuredViewPasteNodeEventArgs(stName, svParentGuid, newGuid, entry.Object, properties, ex));
						throw;
					}
				}
				if (skipped.Count > 0)
					_skipHandler?.Invoke(this, new StructuredViewPasteSkipEventArgs(skipped));
			}
			finally
			{
				undoMgr.EndCompoundAction();
			}
		}

		/// <summary>
		/// Tries the suffixes _1, _2 and so on until no sibling matches case-insensitively. With
		/// siblings "Pump" and "pump_1", the base "Pump" yields "Pump_2".
		/// </summary>
		private static string GetUniqueSiblingName(ISVNode[] siblings, string stBaseName)
		{
			for (int n = 1; ; n++)
			{
				string stName = string.Format("{0}_{1}", stBaseName, n);
				if (!siblings.Any(s => string.Equals(s.Name, stName, StringComparison.OrdinalIgnoreCase)))
					return stName;
			}
		}
	}
}
