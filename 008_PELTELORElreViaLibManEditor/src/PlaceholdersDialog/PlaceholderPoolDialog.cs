using System.Windows.Forms;
using PELTELOR.ElreVia.Controls;
using PELTELOR.ElreVia.LibManEditor.Placeholder.RequiredLibraries;
using PELTELOR.ElreVia.LibManObject;

namespace PELTELOR.ElreVia.LibManEditor.PlaceholdersDialog
{
	/// <summary>
	/// Defines in which editor the placeholder view called.
	/// </summary>
	public enum EEditorPosition
	{
		/// <summary>
		/// Default value of the enum, so an unset position reads as Undefined rather than Update.
		/// </summary>
		Undefined,
		/// <summary>
		/// The view is hosted inside the update editor.
		/// </summary>
		Update
	}
	
	#region IPlaceholderModelListener

	/// <summary>
	/// Callbacks from the placeholder model to its view. The model pushes its table model and
	/// enabled state here rather than the view pulling them.
	/// </summary>
	internal interface IPlaceholderModelListener
	{
		#region Methods

		/// <summary>
		/// Sets the model.
		/// </summary>
		void SetTableModel(PlaceholderModel2 tableModel);

		/// <summary>
		/// Enables / Disables the PlaceholderView when the two <see cref="IRequiredLibrariesModelListener"/>s are active.
		/// </summary>
		void SetEnabled(EEditorPosition eEditorPosition, bool bEnable);
		#endregion
	}

	#endregion

	#region IPlaceholderViewListener

	/// <summary>
	/// Requests from the placeholder view to its controller. Initialize receives the library object
	/// and the dialog consumer before the other calls need them, and ApplyChanges reports the
	/// dialog outcome through its out parameter.
	/// </summary>
	internal interface IPlaceholderViewListener
	{
		#region Methods

		/// <summary>
		/// Initializes.
		/// </summary>
		void Initialize(ILibManObject5 lmo, IPlaceholderDialogConsumer placeholderDialogConsumer);
		
		/// <summary>
		/// Updates the unresolved and unbound placeholder in case there are any update in
		/// the required libraries model.
		/// </summary>
		void UpdateUnresolvedUnboundPlaceholder();
		
		/// <summary>
		/// Applies changes and generates placeholder configuration file.
		/// </summary>
		void ApplyChanges(out DialogResult dialogResult);
		#endregion
	}

	#endregion
}
