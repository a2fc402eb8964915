using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.PLCopenXML
{
	/// <summary>
	/// Batch "plcopenxml export &lt;file&gt; [&lt;project handle&gt;]": writes the data types, unions, interfaces, POUs and
	/// library managers at the top of the project (the primary project by default) and below its applications, with their
	/// declarations as plain text.
	/// </summary>
	[TypeGuid("{C5E81A36-2B94-4D7F-8A1C-6F3D9E2B7A45}")]
	public class ExportPLCopenXMLCommand : AbstractPLCopenXMLCommand
	{
		public override string[] BatchCommand => new[] { "plcopenxml", "export" };
		public override string Name => "Export PLCopenXML...";
		public override string Description => "Exports the project's objects to a PLCopenXML file.";
		protected override FileDialog CreateFileDialog() => new SaveFileDialog();

		public override void ExecuteBatch(string[] arguments)
		{
			int nProjectHandle = ProjectHandle(arguments);
			var roots = APEnvironment.ObjectMgr.GetAllObjects(nProjectHandle).Where(g =>
			{
				Guid parentGuid = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, g).ParentObjectGuid;
				return parentGuid == Guid.Empty || APEnvironment.ObjectMgr.GetObjectToRead(nProjectHandle, parentGuid).Object is ApplicationObject.IApplicationObject;
			}).ToArray();
			var reporter = new Reporter();
			PLCopenXMLExporter.Export(nProjectHandle, roots, arguments[0], reporter, reporter);
			reporter.ThrowOnErrors();
		}
	}

	/// <summary>Batch "plcopenxml import &lt;file&gt; [&lt;project handle&gt;]": adds the file's data types, unions and libraries to the project's application (or its top).</summary>
	[TypeGuid("{7A2F4C91-E63B-4B08-9D5A-1C8E3F6B2D74}")]
	public class ImportPLCopenXMLCommand : AbstractPLCopenXMLCommand
	{
		public override string[] BatchCommand => new[] { "plcopenxml", "import" };
		public override string Name => "Import PLCopenXML...";
		public override string Description => "Imports the objects of a PLCopenXML file into the project.";
		protected override FileDialog CreateFileDialog() => new OpenFileDialog();

		public override void ExecuteBatch(string[] arguments)
		{
			int nProjectHandle = ProjectHandle(arguments);
			// Below the project's application, where a new project keeps its objects and library manager; otherwise at the top.
			Guid parentGuid = APEnvironment.ObjectMgr.GetAllObjects(nProjectHandle).FirstOrDefault(g => APEnvironment.ObjectMgr.GetObjectToRead(nProjectHandle, g).Object is ApplicationObject.IApplicationObject);
			var reporter = new Reporter();
			PLCopenXMLImporter.Import(nProjectHandle, parentGuid, arguments[0], reporter);
			reporter.ThrowOnErrors();
		}
	}

	public abstract class AbstractPLCopenXMLCommand : IStandardCommand
	{
		public abstract string[] BatchCommand { get; }
		public abstract string Name { get; }
		public abstract string Description { get; }
		public abstract void ExecuteBatch(string[] arguments);
		public Guid Category => Guid.Empty;
		public string ToolTipText => Description;
		public Icon SmallIcon => null;
		public Icon LargeIcon => null;
		public bool Enabled => SystemInstances.Engine?.Projects.PrimaryProject != null;
		protected abstract FileDialog CreateFileDialog();

		/// <summary>From the frame's menu: the file, chosen in the command's file dialog (null when it is cancelled).</summary>
		public string[] CreateBatchArguments()
		{
			using (FileDialog dialog = CreateFileDialog())
			{
				dialog.Filter = "PLCopenXML files (*.xml)|*.xml|All files (*.*)|*.*";
				return dialog.ShowDialog(SystemInstances.Engine.Frame?.Form) == DialogResult.OK ? new[] { dialog.FileName } : null;
			}
		}
		public void AddedToUI() { }
		public void RemovedFromUI() { }
		public bool IsVisible(bool bContextMenu) => !bContextMenu;

		/// <summary>The handle given after the file name, otherwise the primary project's.</summary>
		internal int ProjectHandle(string[] arguments)
		{
			if (arguments == null || arguments.Length < 1)
				throw new BatchTooFewArgumentsException(BatchCommand, arguments?.Length ?? 0, 1);
			return arguments.Length > 1 ? int.Parse(arguments[1]) : SystemInstances.Engine.Projects.PrimaryProject.Handle;
		}

		/// <summary>Collects the errors and warnings of a run; plain text declarations, no folder structure.</summary>
		internal class Reporter : IPLCopenXMLImportReporter, IPLCopenXMLExportReporter, IPLCopenXMLExportSettings
		{
			readonly List<string> _errors = new List<string>();
			public bool ExportDeclarationsAsPlainText => true;
			public bool ExportFolderStructure => false;
			public void ReportError(string stMessage) => _errors.Add(stMessage);
			public void ReportWarning(string stMessage) { }
			public void ReportError(int nProjectHandle, Guid objectGuid, string stMessage) => _errors.Add(APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, objectGuid).Name + ": " + stMessage);
			public void ReportWarning(int nProjectHandle, Guid objectGuid, string stMessage) { }
			internal void ThrowOnErrors()
			{
				if (_errors.Count > 0)
					throw new InvalidOperationException(string.Join(Environment.NewLine, _errors));
			}
		}
	}
}
