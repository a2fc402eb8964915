using System;
using System.Drawing;
using System.Windows.Forms;
using PELTELOR.ElreVia.Controls.Controls;

namespace PELTELOR.ElreVia.DeviceCommunicationEditor
{
	/// <summary>
	/// This is a multi colored view class that can highlight the filter string if found.
	/// </summary>
	internal sealed class HighlightableLabelTreeTableViewRenderer : LabelTreeTableViewRenderer
	{
		/// <summary>
		/// Default ctor
		/// </summary>
		internal HighlightableLabelTreeTableViewRenderer()
			: base(false)
		{
		}

		/// <summary>
		/// The filter that contains the highlightning substring.
		/// </summary>
		internal string Filter
		{
			get;
			set;
		}

		/// <summary>
		/// <see cref="TreeTableViewRenderer.DrawCell">TreeTableViewRenderer.DrawCell</see>
		/// </summary>
		public override void DrawCell(TreeTableViewNode node, int nColumnIndex, Graphics g)
		{
			if (node == null)
				throw new ArgumentNullException("node");
			if (g == null)
				throw new ArgumentNullException("g");

			TreeTableView ttv = node.View;
			if (ttv == null)
				throw new System.ArgumentException("The node is not associated with a view.");

			//determine cell bounds
			Rectangle rectBounds = node.GetBounds(nColumnIndex, CellBoundsPortion.TextCell | CellBoundsPortion.Margin);

			// The plain cell text is used for locating the filter match even when the cell is
			// drawn from a FormattedString.
			string stText = ConvertToString(node.CellValues[nColumnIndex]);

			using (Brush backBrush = GetBackColorBrush(node, nColumnIndex))
			{
				g.FillRectangle(backBrush, rectBounds);
			}

			// The 2 pixel inset is taken back from the width when the highlight is clipped below.
			rectBounds.X += 2;

			FormattedString formattedString = null;
			// Only column 2 is drawn with token styling, and it needs a non-null cell value.
			if(nColumnIndex==2)
				formattedString = FormattedString.CreateInstance(node.CellValues[nColumnIndex].ToString());

			TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

			using (Brush foreBrush = GetForeColorBrush(node, nColumnIndex))
			{
				Font font = null;
				try
				{
					font = new System.Drawing.Font(ttv.Font, GetFontStyle(node, nColumnIndex));

					int nStart = -1;
					nStart = String.IsNullOrEmpty(Filter) ? -1 : stText.IndexOf(Filter, StringComparison.InvariantCultureIgnoreCase);
					if (nStart >= 0)
					{
						int nSubWidthBefore = 0;
						int nSubWidthInside = 0;

						Rectangle r;

						if (formattedString == null)
						{
							//The Measurements are inacurate, because TextRenderer.DrawText adds blank spaces at the end of the string.
							//Get two substrings (before match, inside match)
							string stLeft = stText.Substring(0, nStart);
							string stRight = stText.Substring(nStart, Filter.Length);

							//Determine relative x-offset of match within string (format: <before><match><after> )                            

							//Empty string measurements should be equal to both blank spaces at the end of the string in the above formatted string (<before><match><after>)				
							nSubWidthBefore = TextRenderer.MeasureText(String.Concat("<", stLeft, ">"), font).Width - TextRenderer.MeasureText("<>", font).Width;

							//Empty string measurements should be equal to a blank space at the end of the string in the above formatted string (<before><match><after>)
							//Note: Just add "end" blank space, which belongs to the match.							
							nSubWidthInside = TextRenderer.MeasureText(String.Concat("<", stRight, ">"), font).Width - TextRenderer.MeasureText("<>", font).Width;
						}
						else
						{
							formattedString.MeasureSubstrings(font, nStart, Filter.Length, out nSubWidthBefore, out nSubWidthInside);
						}

						r = new Rectangle(rectBounds.X + nSubWidthBefore, rectBounds.Y, nSubWidthInside, rectBounds.Height);

						//Constrain to visible cell area
						r = Rectangle.Intersect(new Rectangle(rectBounds.X, rectBounds.Y, rectBounds.Width - 2, rectBounds.Height), r);

						//Draw match with yellow background
						g.FillRectangle(Brushes.Yellow, r);
					}


					// Non-solid brushes fall back to black because TextRenderer takes a single
					// colour.
					var foreBrushAsSolidBrush = foreBrush as SolidBrush;
					System.Drawing.Color foreColor = System.Drawing.Color.Black;
					if (foreBrushAsSolidBrush != null)
						foreColor = foreBrushAsSolidBrush.Color;

					if (formattedString == null)
					{
						//Draw text
						TextRenderer.DrawText(g, stText, font, rectBounds, foreColor, flags);
					}
					else
					{
						// Tokens may change the font and colour by reference, so later tokens draw
						// with the style set by earlier ones.
						formattedString.DrawText(g, ref rectBounds, ref font, ref foreColor, flags);
					}
				}
				finally
				{
					if (font != null)
						font.Dispose();
				}
			}
		}
	}
}
