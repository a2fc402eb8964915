/*
 * WinForms dialogs that choose what an archive holds. The base form puts a check-box TreeView
 * above two-column label and field rows and a row of OK and Cancel buttons. Each category added is
 * mirrored as a tree node, with child nodes tagged with their ArchiveItemNode, and check changes
 * are copied back to those items. Subclasses add fields, then categories, in the constructor or
 * Initialize. Callers construct the dialog, call Initialize, show it, then read the result
 * properties.
 */
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.ProjectArchive
{
	/// <summary>Rows of labelled fields above a category/item tree with check boxes, and OK/Cancel.</summary>
	class ProjectArchiveDialogBase : Form
	{
		/// <summary>
		/// Fills whatever space the field rows and buttons leave.
		/// </summary>
		protected readonly TreeView _tree = new TreeView { CheckBoxes = true, Dock = DockStyle.Fill };
		protected readonly LList<ArchiveCategoryNode> _categoryNodes = new LList<ArchiveCategoryNode>();
		/// <summary>
		/// Two columns, so each AddField call puts its label and control side by side in one row.
		/// </summary>
		private readonly TableLayoutPanel _fields = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Bottom, AutoSize = true };

		internal ProjectArchiveDialogBase(string stTitle)
		{
			Text = stTitle;
			Width = 600; Height = 500;
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			// With right-to-left flow, the first control added (Cancel) is rightmost and OK sits
			// to its left.
			buttons.Controls.AddRange(new Control[] { cancel, ok });
			AcceptButton = ok; CancelButton = cancel;
			// Docking starts from the last control added: the buttons take the bottom edge, the
			// fields sit above them, and the tree fills the rest. Changing this order changes the
			// layout.
			Controls.AddRange(new Control[] { _tree, _fields, buttons });
			// Category nodes have no Tag, so their items are updated only because setting
			// child.Checked raises AfterCheck again for each child. That is what keeps
			// ArchiveItemNode.Checked, which CheckedItems reads, in step with the tree.
			_tree.AfterCheck += (s, e) => { foreach (TreeNode child in e.Node.Nodes) child.Checked = e.Node.Checked; if (e.Node.Tag is ArchiveItemNode item) item.Checked = e.Node.Checked; };
		}

		/// <summary>
		/// Returns the control so callers can chain, for example to set Text or attach DoubleClick.
		/// </summary>
		protected T AddField<T>(string stLabel, T control) where T : Control
		{
			control.Dock = DockStyle.Fill;
			_fields.Controls.Add(new Label { Text = stLabel, AutoSize = true });
			_fields.Controls.Add(control);
			return control;
		}

		protected void AddCategory(ArchiveCategoryNode categoryNode)
		{
			_categoryNodes.Add(categoryNode);
			// The category name becomes the tree label. The tooltip comes from the category
			// description.
			TreeNode node = _tree.Nodes.Add(categoryNode.Category.Name);
			node.ToolTipText = categoryNode.GetToolTipText(0);
			foreach (ArchiveItemNode item in categoryNode.Items)
				node.Nodes.Add(new TreeNode(item.GetValue(0).ToString()) { Tag = item, Checked = item.Checked, ToolTipText = item.GetToolTipText(0) });
			// An empty category is shown unchecked. Otherwise it is checked only when every item
			// is.
			node.Checked = categoryNode.Items.Count > 0 && categoryNode.Items.All(i => i.Checked);
		}

		/// <summary>
		/// ToList takes a snapshot of the check states at the moment the property is read.
		/// </summary>
		protected IEnumerable<IProjectArchiveItem> CheckedItems => _categoryNodes.SelectMany(n => n.CheckedItems).ToList();
	}

	/// <summary>Selects what a new project archive holds and where it is written.</summary>
	class SaveProjectArchiveDialog : ProjectArchiveDialogBase
	{
		/// <summary>
		/// Starts checked, so the project file is included unless the user clears it.
		/// </summary>
		private readonly CheckBox _includeProject = new CheckBox { Text = "Include the project file", Checked = true };
		private readonly ListBox _additionalFiles = new ListBox { Height = 60 };
		private readonly TextBox _comment = new TextBox { Multiline = true, Height = 40 };
		private readonly TextBox _archiveFile = new TextBox();
		private readonly CheckBox _sendMail = new CheckBox { Text = "Send by e-mail" };

		internal SaveProjectArchiveDialog() : base("Save Project Archive")
		{
			AddField("", _includeProject);
			// Double-clicking the list opens a multi-select file picker and appends the chosen
			// paths.
			AddField("Additional files:", _additionalFiles).DoubleClick += (s, e) =>
			{
				using (var dlg = new OpenFileDialog { Multiselect = true })
					if (dlg.ShowDialog(this) == DialogResult.OK)
						_additionalFiles.Items.AddRange(dlg.FileNames);
			};
			AddField("Comment:", _comment);
			AddField("Archive file:", _archiveFile).DoubleClick += (s, e) =>
			{
				// Double-clicking the archive field picks a target file. Typed text is also
				// accepted as is.
				using (var dlg = new SaveFileDialog { Filter = "Project archives|*.projectarchive|All files|*.*" })
					if (dlg.ShowDialog(this) == DialogResult.OK)
						_archiveFile.Text = dlg.FileName;
			};
			AddField("", _sendMail);
		}

		/// <summary>Lists every archive category of the active plug-ins with the items it offers for the project.</summary>
		internal void Initialize(int nProjectHandle, Guid persistenceGuid)
		{
			// Creates one category instance per type from the active plug-ins and asks each for
			// this project's item IDs. The items start checked according to SelectByDefault.
			foreach (IProjectArchiveCategory category in ComponentManager.Singleton.CreateInstances<IProjectArchiveCategory>())
				AddCategory(new ArchiveCategoryNode(category, true, category.GetArchiveItemIds(nProjectHandle), category.SelectByDefault));
		}

		internal bool IncludeProjectFile => _includeProject.Checked;
		internal IEnumerable<IProjectArchiveItem> Items => CheckedItems;
		/// <summary>
		/// Copied with ToList, so later edits to the list box do not change a result that was
		/// already read.
		/// </summary>
		internal IEnumerable<string> AdditionalFiles => _additionalFiles.Items.Cast<string>().ToList();
		internal string Comment => _comment.Text;
		internal string ArchiveFileName => _archiveFile.Text;
		internal bool SendMail => _sendMail.Checked;
	}

	/// <summary>Selects what is extracted from a project archive and where to.</summary>
	class ExtractProjectArchiveDialog2 : ProjectArchiveDialogBase
	{
		private readonly TextBox _projectFile = new TextBox();
		private readonly TextBox _additionalFilesFolder = new TextBox();
		private readonly TextBox _deviceRepository = new TextBox();
		private readonly TextBox _libraryRepository = new TextBox();
		private IEnumerable<string> _additionalFiles;

		internal ExtractProjectArchiveDialog2() : base("Extract Project Archive") { }

		internal void Initialize(string archiveFile, string stProjectName, IEnumerable<IProjectArchiveItem> items, IEnumerable<string> additionalFiles, string stComment, bool bShowAdvancedSettings)
		{
			// Fields default to the archive's folder. Without an archive path they use the user's
			// Personal folder.
			string stFolder = archiveFile != null ? Path.GetDirectoryName(archiveFile) : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			// A null list becomes empty, so the later Any and ToDictionary calls work.
			_additionalFiles = additionalFiles ?? new string[0];
			// Without a project name the field is never shown. Its text stays empty, so
			// ProjectFilePathToExtract returns null.
			if (stProjectName != null)
				AddField("Project file:", _projectFile).Text = Path.Combine(stFolder, stProjectName);
			// The target folder field appears only when there are additional files to place.
			if (_additionalFiles.Any())
				AddField("Additional files to:", _additionalFilesFolder).Text = Path.Combine(stFolder, "Additional Files");
			if (bShowAdvancedSettings)
			{
				AddField("Device repository:", _deviceRepository);
				AddField("Library repository:", _libraryRepository);
			}
			// Shows the archive's comment read-only. A null comment becomes empty text.
			AddField("Comment:", new TextBox { Multiline = true, ReadOnly = true, Height = 40, Text = stComment ?? "" });
			// Groups items by the runtime type of their category and uses the first item's
			// category instance for the whole group. Each group becomes one node with all items
			// checked.
			foreach (var group in (items ?? new IProjectArchiveItem[0]).GroupBy(i => i.Category.GetType()))
				AddCategory(new ArchiveCategoryNode(group.First().Category, false, group.Select(i => i.Id), true));
		}

		/// <summary>
		/// Empty text is reported as null, meaning no project file.
		/// </summary>
		internal string ProjectFilePathToExtract => _projectFile.Text.Length > 0 ? _projectFile.Text : null;
		internal IEnumerable<IProjectArchiveItem> ItemsToExtract => CheckedItems;
		/// <summary>
		/// Maps each archive file name to a path under the chosen folder and turns backslashes into
		/// the platform separator. For example, sub\a.txt with the folder D:\Out\Additional Files
		/// gives D:\Out\Additional Files\sub\a.txt on Windows. Read this only after Initialize,
		/// which sets _additionalFiles.
		/// </summary>
		internal IDictionary<string, string> AdditionalFilesToExtract => _additionalFiles.ToDictionary(f => f, f => Path.Combine(_additionalFilesFolder.Text, f.Replace('\\', Path.DirectorySeparatorChar)));
		/// <summary>
		/// Empty repository fields are reported as null.
		/// </summary>
		internal string DeviceRepositoryPath => _deviceRepository.Text.Length > 0 ? _deviceRepository.Text : null;
		internal string LibraryRepositoryPath => _libraryRepository.Text.Length > 0 ? _libraryRepository.Text : null;
	}
}
