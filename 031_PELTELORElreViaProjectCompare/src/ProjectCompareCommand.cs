using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Components;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.ProjectCompare
{
  /// <summary>
  /// "project compare &lt;project file&gt;": compares the primary project (left, new) with the objects of
  /// the project file (right, old) and shows the differences in the generic diff view.
  /// </summary>
  [TypeGuid("{501C9E3E-8E9A-425F-B26D-135A3ACCA0AA}")]
  public class ProjectCompareCommand : IStandardCommand
  {
    private static readonly string[] BATCH_COMMAND = { "project", "compare" };

    public Guid Category
    {
      get { return Guid.Empty; }
    }

    public string Name
    {
      get { return "Compare Project..."; }
    }

    public string Description
    {
      get { return "Compares the primary project with a project file."; }
    }

    public string ToolTipText
    {
      get { return Name; }
    }

    public Icon SmallIcon
    {
      get { return null; }
    }

    public Icon LargeIcon
    {
      get { return SmallIcon; }
    }

    public bool Enabled
    {
      get { return SystemInstances.Engine.Projects.PrimaryProject != null; }
    }

    public string[] BatchCommand
    {
      get { return BATCH_COMMAND; }
    }

    /// <summary>
    /// Asks for the project file to compare with; <c>null</c> when the user cancels.
    /// </summary>
    public string[] CreateBatchArguments()
    {
      using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Projects (*.project)|*.project|All files (*.*)|*.*" })
      {
        return dialog.ShowDialog(SystemInstances.Engine.Frame?.Form) == DialogResult.OK ? new string[] { dialog.FileName } : null;
      }
    }

    public bool IsVisible(bool bContextMenu)
    {
      return !bContextMenu;
    }

    public void AddedToUI()
    {
    }

    public void RemovedFromUI()
    {
    }

    public void ExecuteBatch(string[] arguments)
    {
      if (arguments == null)
      {
        throw new ArgumentNullException("arguments");
      }
      if (arguments.Length < 1)
      {
        throw new BatchTooFewArgumentsException(BatchCommand, arguments.Length, 1);
      }
      if (arguments.Length > 1)
      {
        throw new BatchTooManyArgumentsException(BatchCommand, arguments.Length, 1);
      }
      // The diff is shown in a view, which needs the frame.
      if (SystemInstances.Engine.Frame == null)
      {
        throw new BatchInteractiveException(BatchCommand);
      }
      IProject primaryProject = SystemInstances.Engine.Projects.PrimaryProject;
      if (primaryProject == null)
      {
        throw new InvalidOperationException("There is no primary project to compare.");
      }

      // The other project is open only while its objects are read.
      IProject otherProject = SystemInstances.Engine.Projects.OpenProject(arguments[0], null);
      try
      {
        GenericDiffView view = (GenericDiffView)SystemInstances.Engine.Frame.OpenView(TypeGuidAttribute.FromType(typeof(GenericDiffViewFactory)).Guid, null);
        view.ShowDiff(new ProjectContentProvider(view, primaryProject.Handle, otherProject.Handle));
      }
      finally
      {
        otherProject.Close();
      }
    }
  }
}
