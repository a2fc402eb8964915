/*
 * Renders diff-view cells whose value is a GenericDiffViewNodeData: the text comes from the data's
 * node string, and the brushes and font style come from the data's own colours and style. When a
 * cell holds some other value, each getter falls back to the base renderer. Instances are reached
 * only through the two static fields, because the constructor is private.
 */
using PELTELOR.ElreVia.Controls.Controls;
using System.Drawing;

namespace PELTELOR.ElreVia.ProjectCompare
{
  /// <summary>
  /// Draws a <see cref="GenericDiffViewNodeData"/> cell with its colours and font style.
  /// </summary>
  internal class GenericDiffViewNodeRenderer : LabelTreeTableViewRenderer
  {
    internal static readonly GenericDiffViewNodeRenderer Indent = new GenericDiffViewNodeRenderer();
    internal static readonly GenericDiffViewNodeRenderer NoIndent = new GenericDiffViewNodeRenderer();

    private GenericDiffViewNodeRenderer() : base(false) { }

    /// <summary>
    /// Yields null when the cell value is not GenericDiffViewNodeData; the getters below treat that
    /// null as the signal to fall back to the base renderer.
    /// </summary>
    private static GenericDiffViewNodeData Data(TreeTableViewNode node, int nColumnIndex) => node.CellValues[nColumnIndex] as GenericDiffViewNodeData;

    protected override string ConvertToString(object value) => (value as GenericDiffViewNodeData)?.Node?.GetString() ?? string.Empty;
    /// <summary>
    /// Every call makes a new SolidBrush from the data's BackColor.
    /// </summary>
    protected override Brush GetBackColorBrush(TreeTableViewNode node, int nColumnIndex) => Data(node, nColumnIndex) is GenericDiffViewNodeData d ? new SolidBrush(d.BackColor) : base.GetBackColorBrush(node, nColumnIndex);
    protected override Brush GetForeColorBrush(TreeTableViewNode node, int nColumnIndex) => Data(node, nColumnIndex) is GenericDiffViewNodeData d ? new SolidBrush(d.ForeColor) : base.GetForeColorBrush(node, nColumnIndex);
    protected override FontStyle GetFontStyle(TreeTableViewNode node, int nColumnIndex) => Data(node, nColumnIndex)?.FontStyle ?? base.GetFontStyle(node, nColumnIndex);
  }
}
