/*
 * Shared helpers for the archive plug-in. They provide lazily drawn check-box images, a count for
 * untyped sequences, and a table that keeps one instance per stateful category type, keyed by type
 * GUID. Disposable scopes name the current category on an IExtractProjectArchiveNotifyHandler2 and
 * clear it on Dispose, so a using block brackets each category's extraction. Handlers that
 * implement only the base interface are ignored by these scopes.
 */
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.ProjectArchive
{
	internal static class Common
	{
		/// <summary>
		/// Each image is created on the first read of its property and returned from then on.
		/// </summary>
		private static Image s_checked, s_unchecked;

		internal static Image IMAGE_CHECKED => s_checked ?? (s_checked = MakeCheckImage(ButtonState.Checked));
		internal static Image IMAGE_UNCHECKED => s_unchecked ?? (s_unchecked = MakeCheckImage(ButtonState.Normal));

		/// <summary>The number of elements; 0 for null.</summary>
		internal static int EnumerableCount(IEnumerable enumerable)
		{
			// Walks the whole sequence, so a sequence that can be read only once is used up.
			int nCount = 0;
			if (enumerable != null)
				foreach (object o in enumerable)
					nCount++;
			return nCount;
		}

		private static Image MakeCheckImage(ButtonState state)
		{
			// A 16×16 bitmap with a 14×14 box drawn at offset 1 leaves a one-pixel margin on each
			// side. Flat draws the box without a 3D border.
			Bitmap bitmap = new Bitmap(16, 16);
			using (Graphics g = Graphics.FromImage(bitmap))
				ControlPaint.DrawCheckBox(g, 1, 1, 14, 14, state | ButtonState.Flat);
			return bitmap;
		}
	}

	/// <summary>Keeps one instance per stateful category type for the whole extraction.</summary>
	internal class StatefulCategoryManager
	{
		/// <summary>
		/// Keyed by category type GUID, so every item of one stateful type shares one instance.
		/// </summary>
		private readonly Utilities.LDictionary<System.Guid, IProjectArchiveCategory> _categories = new Utilities.LDictionary<System.Guid, IProjectArchiveCategory>();

		internal bool TryGet(System.Guid typeGuid, out IProjectArchiveCategory category) => _categories.TryGetValue(typeGuid, out category);

		/// <summary>
		/// Use after TryGet fails, so each type GUID is added once.
		/// </summary>
		internal void Add(System.Guid typeGuid, IProjectArchiveCategory category) => _categories.Add(typeGuid, category);
	}

	/// <summary>Names a category as the handler's current one while the object lives.</summary>
	internal class NotifyHandlerSetCurrentCategory : System.IDisposable
	{
		private readonly IExtractProjectArchiveNotifyHandler2 _handler;

		internal NotifyHandlerSetCurrentCategory(IExtractProjectArchiveNotifyHandler handler, IProjectArchiveCategory category)
			: this(handler, category.Name) { }

		/// <summary>
		/// Protected so that subclasses can pass a fixed category name instead of a category
		/// object.
		/// </summary>
		protected NotifyHandlerSetCurrentCategory(IExtractProjectArchiveNotifyHandler handler, string stCategoryName)
		{
			// A handler without IExtractProjectArchiveNotifyHandler2 gives null here, and then
			// every call does nothing.
			_handler = handler as IExtractProjectArchiveNotifyHandler2;
			_handler?.SetCurrentCategory(stCategoryName);
		}

		/// <summary>
		/// Clears the current category, ending the scope started in the constructor.
		/// </summary>
		public void Dispose() => _handler?.SetCurrentCategory(null);
	}

	internal class NotifyHandlerSetProjectAsCurrentCategory : NotifyHandlerSetCurrentCategory
	{
		/// <summary>
		/// Names the project file's extraction with the fixed project category label.
		/// </summary>
		internal NotifyHandlerSetProjectAsCurrentCategory(IExtractProjectArchiveNotifyHandler handler)
			: base(handler, Properties.Resources.ProjectCategoryName) { }
	}

	internal class NotifyHandlerSetAdditionalFilesAsCurrentCategory : NotifyHandlerSetCurrentCategory
	{
		/// <summary>
		/// Same scope, using the fixed label for additional files.
		/// </summary>
		internal NotifyHandlerSetAdditionalFilesAsCurrentCategory(IExtractProjectArchiveNotifyHandler handler)
			: base(handler, Properties.Resources.AdditionalFilesCategoryName) { }
	}
}
