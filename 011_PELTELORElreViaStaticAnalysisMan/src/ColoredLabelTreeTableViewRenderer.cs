/*
 * Draws metrics table cells, painting the background red where a row's value fails its limit check
 * and white otherwise. DrawCell flattens line breaks in the cell text, fills the cell with the
 * brush from GetBackColorBrush, then draws the text with the inherited fore color, font style and
 * string format. GetBackColorBrush asks the MetricsModel given at construction for the result node
 * behind the view node and asks that node whether the column is within its limits.
 */
using System;
using System.Drawing;
using PELTELOR.ElreVia.Controls.Controls;

namespace PELTELOR.ElreVia.StaticAnalysisManager
{
    public class ColoredLabelTreeTableViewRenderer : LabelTreeTableViewRenderer
    {
        /// <summary>
        /// Both brushes are static and shared by every renderer, so they are created once and never
        /// disposed per cell, unlike the fore color brush wrapped in a using block below.
        /// </summary>
        private static Brush _brushNormal = new SolidBrush(Color.White);
        private static Brush _brushWaring = new SolidBrush(Color.Red);

        private MetricsModel _metricsModel = null;

        public ColoredLabelTreeTableViewRenderer(MetricsModel metricsModel)
            : base( false )
        {
            _metricsModel = metricsModel;
        }

        #region DrawCell

        public override void DrawCell(TreeTableViewNode node, int nColumnIndex, Graphics g)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            if (g == null)
            {
                throw new ArgumentNullException("g");
            }

            TreeTableView view = node.View;

            if (view == null)
            {
                throw new ArgumentException("The node is not associated with a view.");
            }

            string text = this.ConvertToString(node.CellValues[nColumnIndex]);

            if (text != null)
            {
                // CRLF is replaced before the lone CR and LF, so "a\r\nb" becomes "a  b" with two
                // spaces rather than four.
                text = text.Replace("\r\n", "  ");
                text = text.Replace("\r", "  ");
                text = text.Replace("\n", "  ");

                StringFormat stringFormat = this.GetStringFormat(view, nColumnIndex);
                Rectangle cellBounds = node.GetBounds(nColumnIndex, CellBoundsPortion.EntireCell);
                // Moves the left edge 2 pixels to the right and shrinks the width by the same
                // amount, so the right edge stays where it was.
                cellBounds.X += 2;
                cellBounds.Width -= 2;

                g.FillRectangle(GetBackColorBrush(node, nColumnIndex), cellBounds);

                using (Brush brush = this.GetForeColorBrush(node, nColumnIndex))
                {
                    using (Font font = new Font(view.Font, this.GetFontStyle(node, nColumnIndex)))
                    {
                        g.DrawString(text, font, brush, cellBounds, stringFormat);
                    }
                }
            }
        }
        #endregion

        #region GetBackColorBrush

        protected override Brush GetBackColorBrush(TreeTableViewNode node, int nColumnIndex)
        {
            // Column 0 and a missing node always get the normal brush, so only metric columns can
            // turn red.
            if (node == null || nColumnIndex == 0)
                return _brushNormal;


            MetricsResultNode rnode = _metricsModel.GetModelNode(node);

            // Red is used only when a result node exists for the row and its CheckLimits call
            // reports the column as out of limits; rows without a result node stay white.
            if (rnode != null && !rnode.CheckLimits(nColumnIndex))
            {
                return _brushWaring;
            }
            else
            {
                return _brushNormal;
            }
        }
        #endregion
    }
}
