/*
 * Presents archive items as leaf rows of a tree-table under an ArchiveCategoryNode, with one
 * column showing a checked or unchecked icon beside a name looked up from the parent's category.
 * The tooltip text comes from the category when it supports IProjectArchiveCategory4, and the
 * shared renderer switches the text colour of any row whose tooltip text is not blank.
 * ProjectArchiveItem only pairs a category with an item id.
 */
using PELTELOR.ElreVia.Controls.Controls;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.ProjectArchive
{
	class ArchiveItemNode : ITreeTableNode2
	{
		private ArchiveCategoryNode _parentNode;
		private string _stId;
		/// <summary>
		/// Chooses the icon in GetValue and is passed to the tooltip lookup, so changing it changes
		/// both.
		/// </summary>
		private bool _bChecked;

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="parentNode"></param>
		/// <param name="stId"></param>
		internal ArchiveItemNode(ArchiveCategoryNode parentNode, string stId)
		{
			Debug.Assert(parentNode != null); 
			Debug.Assert(stId != null); 
			_parentNode = parentNode;
			_stId = stId;
		}
	
		/// <summary>
		/// Property Checked
		/// </summary>
		internal bool Checked
		{
			set { _bChecked = value; }
			get { return _bChecked; }
		}
		
		/// <summary>
		/// Property Id
		/// </summary>
		internal string Id
		{
			get { return _stId; }
		}

		#region ITreeTableNode Member

		/// <summary>
		/// A leaf node: with no children, GetChild throws for any index and GetIndex always returns
		/// -1.
		/// </summary>
		public int ChildCount
		{
			get { return 0; }
		}

		public ITreeTableNode GetChild(int nIndex)
		{
			throw new ArgumentOutOfRangeException("nIndex");
		}

		public int GetIndex(ITreeTableNode node)
		{
			return -1;
		}

		public object GetValue(int nColumnIndex)
		{
			// Only column 0 exists; any other index throws.
			if (nColumnIndex == 0)
			{
				// The name is fetched from the category on every call, not cached.
				string stDisplayName = _parentNode.Category.GetArchiveItemDisplayName(_stId);
				return new IconLabelTreeTableViewCellData(_bChecked ? Common.IMAGE_CHECKED : Common.IMAGE_UNCHECKED, stDisplayName);
			}
			throw new ArgumentOutOfRangeException("nColumnIndex");
		}

		public bool HasChildren
		{
			get { return false; }
		}

		public bool IsEditable(int nColumnIndex)
		{
			return false;
		}

		public ITreeTableNode Parent
		{
			get { return _parentNode; }
		}

		public void SetValue(int nColumnIndex, object value)
		{
			throw new InvalidOperationException("This node is read-only.");
		}

		public void SwapChildren(int nIndex1, int nIndex2)
		{
			throw new ArgumentOutOfRangeException("nIndex1");
		}

        public string GetToolTipText(int nColumnIndex)
        {
            // Categories without IProjectArchiveCategory4 yield no tooltip, which also leaves the
            // renderer's default colour in place.
            var category = _parentNode.Category as IProjectArchiveCategory4;

            if (category == null)
                return null;

            // The result depends on the current checked state and the parent's SaveArchive value.
            return category.GetRequiredUserAttention(_stId, _bChecked, _parentNode.SaveArchive);
        }
		#endregion
	}

	class ProjectArchiveItem : IProjectArchiveItem
	{
		private IProjectArchiveCategory _category;
		private string _stId;

		internal ProjectArchiveItem(IProjectArchiveCategory category, string stId)
		{
			_category = category;
			_stId = stId;
		}
		/// <summary>
		/// get ProjectArchiveCategory object
		/// </summary>
		public IProjectArchiveCategory Category
		{
			get { return _category; }
		}

		/// <summary>
		/// get ProjectArchiveItem id
		/// </summary>
		public string Id
		{
			get { return _stId; }
		}
	} //end of class ProjectArchiveItem

    class ArchiveTreeTableViewRenderer : IconLabelTreeTableViewRenderer
	{
        /// <summary>
        /// The constructor is private, so this is the only instance.
        /// </summary>
        public static readonly ArchiveTreeTableViewRenderer Instance = new ArchiveTreeTableViewRenderer();

		// Hide the default constructor.
        private ArchiveTreeTableViewRenderer()
            : base(false)
		{}

        protected override Brush GetForeColorBrush(TreeTableViewNode node, int nColumnIndex)
        {
            var modelNode = node.View.GetModelNode(node) as ITreeTableNode2;

            // A null model node or blank tooltip text falls through to the base colour.
            if (!string.IsNullOrWhiteSpace(modelNode?.GetToolTipText(nColumnIndex)))
            {
                return new SolidBrush(Color.FromArgb(169, 68, 66));
            }

            return base.GetForeColorBrush(node, nColumnIndex);
        }
    }
}
