/*
 * Sets the running fore color when a formatted string is drawn, so that tokens after it draw in
 * _color; it has no text and adds no character widths.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.DeviceCommunicationEditor
{
	internal sealed class ColorToken : IFormattedStringToken
	{
		private readonly Color _color;

		internal ColorToken(Color color)
		{
			_color = color;
		}

		public bool HasStringRepresentation
		{
			get { return false; }
		}

		public void DrawText(Graphics g, ref Rectangle bounds, ref Font font, ref Color foreColor, TextFormatFlags flags)
		{
			foreColor = _color;
		}

		public int[] MeasureString(ref Font font)
		{
			return new int[]{};
		}
	}
}
