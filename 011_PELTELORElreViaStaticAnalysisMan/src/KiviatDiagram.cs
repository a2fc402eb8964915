/*
 * Draws a radar chart in a resizable window. OnPaint spreads one spoke evenly around the centre
 * for each metric and draws the unit ring through the spoke ends. Then, for each node, it places
 * each metric's value on its spoke between that metric's lower and upper limit and joins the
 * points into a coloured polygon. The three lists must line up by index: _columns[i] is the table
 * column whose text holds the value of _metrics[i].
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.StaticAnalysisManager
{
    /// <summary>
    /// One axis per metric with limits, running from the lower limit (centre) to the upper limit (ring);
    /// one polygon per selected POU. Values beyond the limits reach past the ring.
    /// </summary>
    internal class KiviatDiagram : Form
    {
        /// <summary>
        /// Polygon and legend colours. From the eighth node on they repeat, since node n takes
        /// entry n % 7.
        /// </summary>
        static readonly Color[] s_colors = { Color.Blue, Color.Green, Color.Orange, Color.Purple, Color.Brown, Color.Teal, Color.Magenta };
        readonly List<IStandardMetric> _metrics;
        readonly List<int> _columns;
        readonly List<MetricsResultNode> _nodes;

        public KiviatDiagram(List<IStandardMetric> metrics, List<int> columns, List<MetricsResultNode> nodes)
        {
            _metrics = metrics;
            _columns = columns;
            _nodes = nodes;
            Text = Strings.KiviatDiagram;
            Width = Height = 500;
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        PointF Point(PointF centre, float radius, int nAxis, float fraction)
        {
            // Axis 0 points straight up (angle −π/2). Because screen y grows downward, the axes go
            // clockwise; with 4 metrics, axis 1 lies at angle 0, to the right of the centre.
            double angle = -Math.PI / 2 + 2 * Math.PI * nAxis / _metrics.Count;
            return new PointF(centre.X + (float)(Math.Cos(angle) * radius * fraction), centre.Y + (float)(Math.Sin(angle) * radius * fraction));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var centre = new PointF(ClientSize.Width / 2f, ClientSize.Height / 2f);
            // Leaves 60 pixels around the ring for the spoke labels, which are drawn at 1.3 times
            // the radius.
            float radius = Math.Min(ClientSize.Width, ClientSize.Height) / 2f - 60;
            e.Graphics.DrawPolygon(Pens.Red, Enumerable.Range(0, _metrics.Count).Select(i => Point(centre, radius, i, 1)).ToArray());
            for (int i = 0; i < _metrics.Count; i++)
            {
                e.Graphics.DrawLine(Pens.Gray, centre, Point(centre, radius, i, 1.2f));
                e.Graphics.DrawString(_metrics[i].ShortName, Font, Brushes.Black, Point(centre, radius, i, 1.3f));
            }
            for (int n = 0; n < _nodes.Count; n++)
            {
                var points = Enumerable.Range(0, _metrics.Count).Select(i =>
                {
                    float lower = 0, upper = 0;
                    _metrics[i].GetLowerLimit(ref lower);
                    _metrics[i].GetUpperLimit(ref upper);
                    // Text that does not parse, such as the empty cell of a POU without that
                    // result, leaves value at 0.
                    float.TryParse(_nodes[n].GetValue(_columns[i]) as string, out var value);
                    // Example: limits 0 and 10 with value 15 give fraction 1.5, past the ring. A
                    // value below the lower limit is clamped to the centre. A metric whose upper
                    // limit is not above its lower one sits at the centre; an unset limit stays 0
                    // here.
                    return Point(centre, radius, i, upper > lower ? Math.Max(0, (value - lower) / (upper - lower)) : 0);
                }).ToArray();
                using (var pen = new Pen(s_colors[n % s_colors.Length], 2))
                    e.Graphics.DrawPolygon(pen, points);
                // One legend line per node, stacked one font height apart from the top-left corner
                // in the node's polygon colour.
                e.Graphics.DrawString(_nodes[n].Signature.OrgName, Font, new SolidBrush(s_colors[n % s_colors.Length]), 5, 5 + n * Font.Height);
            }
        }
    }
}
