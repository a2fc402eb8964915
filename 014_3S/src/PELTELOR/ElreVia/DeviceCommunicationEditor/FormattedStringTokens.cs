using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.DeviceCommunicationEditor
{
	/// <summary>
	/// One piece of a FormattedString: either it changes the drawing state (font, colour) or it draws text
	/// and moves the bounds on by its width.
	/// </summary>
	internal interface IFormattedStringToken
	{
		bool HasStringRepresentation { get; }
		void DrawText(Graphics g, ref Rectangle bounds, ref Font font, ref Color foreColor, TextFormatFlags flags);
		/// <summary>The width of each character; empty for tokens without text.</summary>
		int[] MeasureString(ref Font font);
	}

	/// <summary>Style-only token that sets the font style for the tokens after it.</summary>
	internal sealed class FontStyleToken : IFormattedStringToken
	{
		private readonly FontStyle _style;

		internal FontStyleToken(FontStyle style)
		{
			_style = style;
		}

		public bool HasStringRepresentation => false;

		public void DrawText(Graphics g, ref Rectangle bounds, ref Font font, ref Color foreColor, TextFormatFlags flags)
		{
			var old = font;
			font = new Font(old, _style);
			old.Dispose();
		}

		public int[] MeasureString(ref Font font)
		{
			var old = font;
			font = new Font(old, _style);
			old.Dispose();
			return new int[] { };
		}
	}

	/// <summary>Text token: draws its text with the current font and colour.</summary>
	internal sealed class StringToken : IFormattedStringToken
	{
		private readonly string _stText;

		internal StringToken(string stText)
		{
			_stText = stText ?? string.Empty;
		}

		public bool HasStringRepresentation => true;

		public override string ToString() => _stText;

		public void DrawText(Graphics g, ref Rectangle bounds, ref Font font, ref Color foreColor, TextFormatFlags flags)
		{
			TextRenderer.DrawText(g, _stText, font, bounds, foreColor, flags);
			int nWidth = MeasureString(ref font).Sum();
			bounds = new Rectangle(bounds.X + nWidth, bounds.Y, System.Math.Max(0, bounds.Width - nWidth), bounds.Height);
		}

		public int[] MeasureString(ref Font font)
		{
			var f = font;
			return _stText.Select(c => TextRenderer.MeasureText(c.ToString(), f, Size.Empty, TextFormatFlags.NoPadding).Width).ToArray();
		}
	}
}
