/*
 * Provides a modal settings form for generating runtime-system files: a directory with a folder
 * browser, a project name and four check boxes. The caller fills the directory, the name and two
 * of the boxes with Initialize, shows the form, then reads the choices back through the read-only
 * properties. The library-types and original-names boxes start unchecked. OK and Cancel close the
 * form through their DialogResult.
 */
namespace PELTELOR.ElreVia.BuildCommands
{
	using System;
	using System.Windows.Forms;

	/// <summary>
	/// Asks where and under which name the runtime-system files are written, and which of them.
	/// </summary>
	internal class GenerateRtsFilesDialog : Form
	{
		public static readonly Guid STATE_GUID = new Guid("{7D3B5F19-2A4C-4E68-9B0D-1C3E5A7F9B42}");

		private readonly TextBox _tbDirectory = new TextBox { Width = 320 };
		private readonly TextBox _tbName = new TextBox { Width = 320 };
		private readonly CheckBox _cbM4 = new CheckBox { AutoSize = true };
		private readonly CheckBox _cbC = new CheckBox { AutoSize = true };
		private readonly CheckBox _cbLibTypes = new CheckBox { AutoSize = true };
		private readonly CheckBox _cbOrgNames = new CheckBox { AutoSize = true };

		public GenerateRtsFilesDialog()
		{
			// Label and check box texts come from the engine's resource manager under the Strings
			// type; the OK, Cancel and browse button texts are fixed.
			Func<string, string> text = key => APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), key);
			Text = text("Dialog_Caption");
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MinimizeBox = MaximizeBox = false;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			var browse = new Button { Text = "...", AutoSize = true };
			browse.Click += (s, e) =>
			{
				// The browser opens at the current directory text, and the box changes only when
				// the user confirms a folder.
				using (var fbd = new FolderBrowserDialog { SelectedPath = _tbDirectory.Text })
					if (fbd.ShowDialog(this) == DialogResult.OK)
						_tbDirectory.Text = fbd.SelectedPath;
			};
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			AcceptButton = ok;
			CancelButton = cancel;
			_cbM4.Text = text("Dialog_GenerateM4");
			_cbC.Text = text("Dialog_GenerateC");
			_cbLibTypes.Text = text("Dialog_ExportLibTypes");
			_cbOrgNames.Text = text("Dialog_UseOriginalTypeNames");
			// Column 0 holds labels, column 1 the inputs and column 2 the browse button; rows 0
			// and 1 hold directory and name.
			var layout = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Padding = new Padding(8) };
			layout.Controls.Add(new Label { Text = text("Dialog_Directory"), AutoSize = true }, 0, 0);
			layout.Controls.Add(_tbDirectory, 1, 0);
			layout.Controls.Add(browse, 2, 0);
			layout.Controls.Add(new Label { Text = text("Dialog_ProjectName"), AutoSize = true }, 0, 1);
			layout.Controls.Add(_tbName, 1, 1);
			// The check boxes take rows 2 to 5, so the button row lands in row 6 after the loop
			// has advanced nRow.
			int nRow = 2;
			foreach (CheckBox cb in new[] { _cbM4, _cbC, _cbLibTypes, _cbOrgNames })
				layout.Controls.Add(cb, 1, nRow++);
			var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
			// With right-to-left flow, Cancel sits at the right edge and OK to its left.
			buttons.Controls.AddRange(new Control[] { cancel, ok });
			layout.Controls.Add(buttons, 1, nRow);
			Controls.Add(layout);
		}

		/// <summary>
		/// Sets only the directory, the name and the M4 and C boxes; the other two boxes keep their
		/// state.
		/// </summary>
		public void Initialize(string stDirectory, string stProjectName, bool bGenerateM4, bool bGenerateC)
		{
			_tbDirectory.Text = stDirectory;
			_tbName.Text = stProjectName;
			_cbM4.Checked = bGenerateM4;
			_cbC.Checked = bGenerateC;
		}

		public string Directory { get { return _tbDirectory.Text; } }
		public string ProjectName { get { return _tbName.Text; } }
		public bool GenerateM4 { get { return _cbM4.Checked; } }
		public bool GenerateC { get { return _cbC.Checked; } }
		public bool ExportLibTypes { get { return _cbLibTypes.Checked; } }
		public bool UseOriginalTypeNames { get { return _cbOrgNames.Checked; } }
	}
}
