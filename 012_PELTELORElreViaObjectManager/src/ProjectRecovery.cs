using System;
using System.IO;

namespace PELTELOR.ElreVia.ObjectManager
{
	/// <summary>
	/// The working folder of a project that was not closed properly: its meta, object and auxiliary
	/// files are newer than the project file, and its ".deleted" files mark removed objects.
	/// </summary>
	internal class ProjectRecovery
	{
		private readonly string _stFolder;

		internal ProjectRecovery(string stFolder)
		{
			if (stFolder == null)
				throw new ArgumentNullException("stFolder");
			_stFolder = stFolder;
		}

		internal bool IsDeletedObject(Guid objectGuid)
		{
			return File.Exists(Path.Combine(_stFolder, objectGuid + "." + Project.EXT_DELETED));
		}

		internal bool IsDeletedObject(string stEntryName)
		{
			return File.Exists(Path.Combine(_stFolder, Path.GetFileNameWithoutExtension(stEntryName) + "." + Project.EXT_DELETED));
		}

		internal bool ExistsAuxiliary(string stEntryName)
		{
			return File.Exists(Path.Combine(_stFolder, Path.GetFileName(stEntryName)));
		}

		internal Stream GetStream(string stFileName)
		{
			return File.OpenRead(Path.Combine(_stFolder, Path.GetFileName(stFileName)));
		}

		internal Stream GetStreamSharedStorageString()
		{
			return GetStream("__shared_data_storage_string_table__." + Project.EXT_AUXILIARY);
		}

		internal Stream GetStreamSharedStorageSchema()
		{
			return GetStream("__shared_data_storage_schema_table__." + Project.EXT_AUXILIARY);
		}

		/// <summary>
		/// Calls the action with the name of every meta, object and auxiliary file in the folder.
		/// </summary>
		internal void IterateWorkingFolder(Action<string> action)
		{
			foreach (string stFile in Directory.GetFiles(_stFolder))
			{
				string stExtension = Path.GetExtension(stFile).TrimStart('.');
				if (stExtension == Project.EXT_META || stExtension == Project.EXT_OBJECT || stExtension == Project.EXT_AUXILIARY)
					action(Path.GetFileName(stFile));
			}
		}
	}
}
