using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Views;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.ProjectCompare
{
  [TypeGuid("{0C5A8F48-8BD9-456A-A62A-60EEC298D970}")]
  public class GenericDiffViewFactory : IViewFactory
  {
    public IView Create(string stParameters)
    {
      return new GenericDiffView();
    }
  }

  /// <summary>
  /// Shows a <see cref="GenericDiffViewModel"/> in a tree table, with its additions, deletions and
  /// changes counts, and steps to the next or previous difference.
  /// </summary>
  internal class GenericDiffView : UserControl, IView, IDiffGenericViewer
  {
    private readonly TreeTableView _treeTableView = new TreeTableView { Dock = DockStyle.Fill, ReadOnly = true, HideSelection = false, KeepColumnWidthsAdjusted = true };
    private readonly ToolStripLabel _countsLabel = new ToolStripLabel();

    private GenericDiffViewModel _model;
    private GenericDiffViewNode _currentDiff;

    internal GenericDiffView()
    {
      ToolStrip toolStrip = new ToolStrip { Dock = DockStyle.Top };
      toolStrip.Items.Add(new ToolStripButton("Previous Difference", null, (sender, e) => GoToPreviousDiff()));
      toolStrip.Items.Add(new ToolStripButton("Next Difference", null, (sender, e) => GoToNextDiff()));
      toolStrip.Items.Add(_countsLabel);
      Controls.Add(_treeTableView);
      Controls.Add(toolStrip);
    }

    internal GenericDiffViewModel Model
    {
      get { return _model; }
    }

    internal GenericDiffViewNode CurrentDiff
    {
      get { return _currentDiff; }
    }

    /// <summary>
    /// Shows the diff of the trees that <paramref name="contentProvider"/> delivers.
    /// </summary>
    internal void ShowDiff(IDiffGenericContentProvider contentProvider)
    {
      _model = new GenericDiffViewModel(contentProvider);
      _model.UpdateContents();
      _treeTableView.Model = _model;
      _countsLabel.Text = string.Format("Additions: {0}, Deletions: {1}, Changes: {2}", _model.AdditionsCount, _model.DeletionsCount, _model.ChangesCount);
      _currentDiff = null;
    }

    internal void GoToNextDiff()
    {
      if (_model == null)
      {
        return;
      }
      if (_currentDiff != null)
      {
        SelectDiff(_model.GetNextDiff(_currentDiff));
        return;
      }
      // Nothing selected yet: the first row, if it is a difference, else the one after it.
      foreach (GenericDiffViewNode firstNode in _model.RootNodes)
      {
        SelectDiff(Common.IsEqual(firstNode.DiffState) ? _model.GetNextDiff(firstNode) : firstNode);
        return;
      }
    }

    internal void GoToPreviousDiff()
    {
      if (_currentDiff != null)
      {
        SelectDiff(_model.GetPreviousDiff(_currentDiff));
      }
    }

    /// <summary>
    /// Makes <paramref name="diffNode"/> the current difference and selects its row;
    /// <c>null</c> (no more differences) keeps the current one.
    /// </summary>
    private void SelectDiff(GenericDiffViewNode diffNode)
    {
      if (diffNode == null)
      {
        return;
      }
      _currentDiff = diffNode;
      foreach (ListViewItem item in _treeTableView.Items)
      {
        item.Selected = ((TreeTableViewNode)item.Tag).ModelNode == diffNode;
        if (item.Selected)
        {
          item.EnsureVisible();
        }
      }
    }

    #region IView Members

    public Control Control
    {
      get { return this; }
    }

    public string Caption
    {
      get { return "Project Compare"; }
    }

    #endregion

    #region IDiffGenericViewer Members

    public bool IgnoreWhitespace
    {
      get { return false; }
    }

    public bool IgnoreComments
    {
      get { return false; }
    }

    #endregion
  }
}
