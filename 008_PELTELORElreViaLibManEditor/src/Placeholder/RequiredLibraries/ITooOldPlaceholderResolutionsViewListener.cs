using System.Collections.Generic;

namespace PELTELOR.ElreVia.LibManEditor.Placeholder.RequiredLibraries
{
	/// <summary>
	/// Contract the too-old-resolutions view calls back into. The view only raises requests;
	/// loading, saving and version lookup happen behind this interface.
	/// </summary>
	internal interface ITooOldPlaceholderResolutionsViewListener
	{
		#region Methods

		/// <summary>
		/// Return true if the version of the controller library is available on the server.
		/// Return false if the configuration file has problems
		/// </summary>
		bool NewVersionAvailable(bool bAutomaticUpdate);

		/// <summary>
		/// Called by view. After the view is initialized, an event is generated to fill the
		/// data model. 
		/// </summary>
		void Initialize();

		/// <summary>
		/// Write the controller- and the placeholder-globalID from the UI to the repository.
		/// </summary>
		void Save();

		/// <summary>
		/// Set all items to the versions that are found on the server.
		/// </summary>
		/// <returns>A dictionary, where placeholder names and the corresponding version values are stored.</returns>
		Dictionary<string, string> SetAllItemsToNewestVersion();
		#endregion
	}
}
