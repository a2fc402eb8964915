/*
 * Contracts for project archives. A category lists item IDs for a project, writes one item into a
 * stream when saving, and reads one back when extracting, then gets one finishing call for its
 * items. Higher-numbered interfaces extend lower ones: version 2 adds repository paths and version
 * 4 adds user-attention text. The service covers saving (choose contents, then create the archive)
 * and extracting (load, choose contents, then extract). Later service versions add repository
 * paths, compact archives for one PLC, reading one item's content, and passing the archive path to
 * the dialog. Extraction reports overwrite and error decisions through the notify handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.ProjectArchive
{
	/// <summary>A kind of project-related content (e.g. device descriptions) that can be stored in a project archive.</summary>
	public interface IProjectArchiveCategory
	{
		/// <summary>
		/// Used as the tree label and as the current-category name during extraction.
		/// </summary>
		string Name { get; }
		/// <summary>
		/// Shown as the category's tooltip in the dialogs.
		/// </summary>
		string Description { get; }
		/// <summary>
		/// Sets whether the category's items start checked in the save dialog.
		/// </summary>
		bool SelectByDefault { get; }
		/// <summary>
		/// Each ID becomes one checkable child row in the save dialog.
		/// </summary>
		IEnumerable<string> GetArchiveItemIds(int nProjectHandle);
		string GetArchiveItemDisplayName(string stArchiveItemId);
		void SaveArchiveItem(int nProjectHandle, string stArchiveItemId, Stream stream);
		/// <summary>
		/// Receives the notify handler so it can ask about overwrites and errors during extraction.
		/// </summary>
		bool ExtractArchiveItem(string stProjectFilePath, string stArchiveItemId, Stream stream, IExtractProjectArchiveNotifyHandler notifyHandler);
		void FinishArchiveItems(string stProjectFilePath, string[] stArchiveItemIds);
	}

	public interface IProjectArchiveCategory2 : IProjectArchiveCategory
	{
		/// <summary>
		/// The repository paths may be null when the dialog's fields are left blank.
		/// </summary>
		bool ExtractArchiveItem(string stProjectFilePath, string stDeviceRepositoryPath, string stLibraryRepositoryPath, string stArchiveItemId, Stream stream, IExtractProjectArchiveNotifyHandler notifyHandler);
		void FinishArchiveItems(string stProjectFilePath, string stDeviceRepositoryPath, string stLibraryRepositoryPath, string[] stArchiveItemIds);
	}

	public interface IProjectArchiveCategory4 : IProjectArchiveCategory2
	{
		/// <summary>A text when the item needs the user's attention in this state, otherwise null.</summary>
		string GetRequiredUserAttention(string stArchiveItemId, bool bChecked, bool bSaveArchive);
	}

	/// <summary>A category whose one instance sees all items of an extraction.</summary>
	public interface IProjectArchiveCategoryStateful : IProjectArchiveCategory
	{
	}

	/// <summary>
	/// Pairs a category instance with one item ID. The dialogs create these from checked rows.
	/// </summary>
	public interface IProjectArchiveItem
	{
		IProjectArchiveCategory Category { get; }
		string Id { get; }
	}

	public enum PromptOverwriteResult { Overwrite, DontOverwrite, CancelAction }

	public enum PromptErrorResult { Continue, Cancel }

	public interface IExtractProjectArchiveNotifyHandler
	{
		PromptOverwriteResult PromptOverwrite(string stFileName, string stDetails);
		PromptErrorResult PromptError(string stFileName, string stMessage);
	}

	public interface IExtractProjectArchiveNotifyHandler2 : IExtractProjectArchiveNotifyHandler
	{
		/// <summary>Names the category whose entries are extracted now; null when none is.</summary>
		void SetCurrentCategory(string stCategoryName);
		void Finish();
	}

	public interface IProjectArchiveService
	{
		/// <summary>
		/// The out values match SaveProjectArchiveDialog's results: include project file, checked
		/// items, additional files, comment, archive file name and send mail.
		/// </summary>
		DialogResult SelectArchiveContentsToSave(IWin32Window owner, int nProjectHandle, Guid persistenceGuid, out bool bIncludeProjectFile, out IEnumerable<IProjectArchiveItem> items, out IEnumerable<string> additionalFiles, out string stComment, out string stArchiveFileName, out bool bSendMail);
		bool CreateArchiveFile(int nProjectHandle, bool bIncludeProjectFile, IEnumerable<IProjectArchiveItem> items, IEnumerable<string> additionalFiles, string stComment, Stream archiveStream);
		void LoadArchiveFile(Stream archiveStream, out string stProjectName, out IEnumerable<IProjectArchiveItem> items, out IEnumerable<string> additionalFiles, out string stComment);
		DialogResult SelectArchiveContentsToExtract(IWin32Window owner, string stProjectName, IEnumerable<IProjectArchiveItem> items, IEnumerable<string> additionalFiles, string stComment, out string stProjectFilePathToExtract, out IEnumerable<IProjectArchiveItem> itemsToExtract, out IDictionary<string, string> additionalFilesToExtract);
		/// <summary>
		/// additionalFiles maps each file name in the archive to the target path chosen in the
		/// extract dialog.
		/// </summary>
		bool ExtractArchiveFile(Stream archiveStream, string stProjectFilePath, IEnumerable<IProjectArchiveItem> items, IDictionary<string, string> additionalFiles, IExtractProjectArchiveNotifyHandler notifyHandler);
	}

	public interface IProjectArchiveService2 : IProjectArchiveService
	{
		/// <summary>
		/// Adds the device and library repository paths, which come back null when left blank.
		/// </summary>
		DialogResult SelectArchiveContentsToExtract(IWin32Window owner, string stProjectName, IEnumerable<IProjectArchiveItem> items, IEnumerable<string> additionalFiles, string stComment, out string stProjectFilePathToExtract, out string stDeviceRepositoryPath, out string stLibraryRepositoryPath, out IEnumerable<IProjectArchiveItem> itemsToExtract, out IDictionary<string, string> additionalFilesToExtract);
		bool ExtractArchiveFile(Stream archiveStream, string stProjectFilePath, string stDeviceRepositoryPath, string stLibraryRepositoryPath, IEnumerable<IProjectArchiveItem> items, IDictionary<string, string> additionalFiles, IExtractProjectArchiveNotifyHandler notifyHandler);
	}

	public interface IProjectArchiveService3 : IProjectArchiveService2
	{
		bool CreateCompactPlcArchiveFile(int nProjectHandle, Guid guidPlcToArchive, List<Guid> objectsToRemove, bool bIncludeProjectFile, IEnumerable<IProjectArchiveItem> items, String stComment, Stream archiveStream);
	}

	public interface IProjectArchiveService4 : IProjectArchiveService3
	{
		void GetArchiveItemContent(IProjectArchiveItem item, Stream archiveStream, out Stream dataStream);
	}

	public interface IProjectArchiveService5 : IProjectArchiveService4
	{
		/// <summary>
		/// archiveFile sets the dialog's default target folder. With null, the user's Personal
		/// folder is used.
		/// </summary>
		DialogResult SelectArchiveContentsToExtract(IWin32Window owner, string archiveFile, string stProjectName, IEnumerable<IProjectArchiveItem> items, IEnumerable<string> additionalFiles, string stComment, out string stProjectFilePathToExtract, out string stDeviceRepositoryPath, out string stLibraryRepositoryPath, out IEnumerable<IProjectArchiveItem> itemsToExtract, out IDictionary<string, string> additionalFilesToExtract);
	}
}
