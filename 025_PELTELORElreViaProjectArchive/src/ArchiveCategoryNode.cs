/*
 * One category row in the archive tree, with one ArchiveItemNode per item ID, all created with the
 * same check state. The archive dialogs read Items to build their TreeView nodes and CheckedItems
 * to turn the still-checked nodes into ProjectArchiveItem values. As an ITreeTableNode2 it is a
 * read-only root node with a single column. That column shows the category name and a checked
 * image when every item is checked.
 */
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Utilities;
using System;
using System.Collections.Generic;

namespace PELTELOR.ElreVia.ProjectArchive
{
	/// <summary>Category entry of the archive tree; its children are the category's items.</summary>
	class ArchiveCategoryNode : ITreeTableNode2
	{
		/// <summary>
		/// Children in the order the item IDs were given to the constructor.
		/// </summary>
		private readonly LList<ArchiveItemNode> _children = new LList<ArchiveItemNode>();

		internal ArchiveCategoryNode(IProjectArchiveCategory category, bool bSaveArchive, IEnumerable<string> ids, bool bChecked)
		{
			Category = category;
			SaveArchive = bSaveArchive;
			// The item IDs are enumerated once, here. An empty sequence gives a category with no
			// children.
			foreach (string stId in ids)
				_children.Add(new ArchiveItemNode(this, stId) { Checked = bChecked });
		}

		internal IProjectArchiveCategory Category { get; }

		/// <summary>True in the save dialog, false in the extract dialog.</summary>
		internal bool SaveArchive { get; }

		/// <summary>
		/// Returns the list itself, not a copy.
		/// </summary>
		internal IList<ArchiveItemNode> Items => _children;

		/// <summary>The checked items as archive items.</summary>
		internal IEnumerable<IProjectArchiveItem> CheckedItems
		{
			// A lazy iterator: check states are read only when it is enumerated.
			// ProjectArchiveDialogBase.CheckedItems fixes them with ToList when read.
			get
			{
				foreach (ArchiveItemNode node in _children)
					if (node.Checked)
						yield return new ProjectArchiveItem(Category, node.Id);
			}
		}

		public int ChildCount => _children.Count;
		public bool HasChildren => _children.Count > 0;
		/// <summary>
		/// Category rows are top-level, so they have no parent.
		/// </summary>
		public ITreeTableNode Parent => null;
		public ITreeTableNode GetChild(int nIndex) => _children[nIndex];
		/// <summary>
		/// A node of any other type is cast to null before the lookup.
		/// </summary>
		public int GetIndex(ITreeTableNode node) => _children.IndexOf(node as ArchiveItemNode);

		public object GetValue(int nColumnIndex)
		{
			// Only column 0 exists.
			if (nColumnIndex != 0)
				throw new ArgumentOutOfRangeException("nColumnIndex");
			// Drives the check image: it is checked only when all items are checked.
			bool bAllChecked = _children.TrueForAll(n => n.Checked);
			return new IconLabelTreeTableViewCellData(bAllChecked ? Common.IMAGE_CHECKED : Common.IMAGE_UNCHECKED, Category.Name);
		}

		public bool IsEditable(int nColumnIndex) => false;
		/// <summary>
		/// Values come only from the category and its items, so nothing can be set through the
		/// table interface.
		/// </summary>
		public void SetValue(int nColumnIndex, object value) => throw new InvalidOperationException("This node is read-only.");
		public void SwapChildren(int nIndex1, int nIndex2) => throw new InvalidOperationException("This node is read-only.");
		public string GetToolTipText(int nColumnIndex) => Category.Description;
	}
}
