/*
 * Draws and measures a line of text assembled from tokens. DrawText passes the bounds, font and
 * color through every token by reference, so each token can change them for the tokens after it.
 * MeasureSubstrings concatenates the per-character widths of all tokens and sums two consecutive
 * ranges of them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.DeviceCommunicationEditor
{
	internal sealed class FormattedString
	{
		internal const FontStyle HIGHLIGHTNING_FONTSTYLE = FontStyle.Bold;
		internal readonly static Color HIGHLIGHTNING_COLOR = Color.Black;
		internal const FontStyle NO_MATCH_FONTSTYLE = FontStyle.Regular;
		internal readonly static Color NO_MATCH_COLOR = Color.FromArgb(64, 64, 64);

		private readonly ICollection<IFormattedStringToken> _tokens;

		internal FormattedString(ICollection<IFormattedStringToken> tokens)
		{
			_tokens = tokens;
		}

		/// <summary>
		/// The style and color tokens come before the text, so the text draws in regular style with
		/// NO_MATCH_COLOR.
		/// </summary>
		internal static FormattedString CreateInstance(string stText)
		{
			return new FormattedString(new List<IFormattedStringToken>()
			{
				new FontStyleToken(FontStyle.Regular),
				new ColorToken(NO_MATCH_COLOR),
				new StringToken(stText)
			});
		}

		internal string PlainString
		{
			get
			{
				var result = new StringBuilder();
				foreach (var token in _tokens)
				{
					// Tokens without a string representation, such as color tokens, add nothing.
					if (token.HasStringRepresentation)
						result.Append(token.ToString());
				}
				return result.ToString();
			}
		}

		internal IEnumerable<IFormattedStringToken> DecoratedString
		{
			get
			{
				return _tokens;
			}
		}

		internal void DrawText(Graphics g, ref Rectangle bounds, ref Font font, ref Color foreColor, TextFormatFlags flags)
		{
			foreach(var token in _tokens)
			{
				token.DrawText(g, ref bounds, ref font, ref foreColor, flags);
			}
		}

		internal void MeasureSubstrings(Font font, 
			int iIndex, 
			int iLength, 
			out int iWidth1, 
			out int iWidth2)
		{
			iWidth1 = 0;
			iWidth2 = 0;
			
			var letterWidth = new List<int>();

			foreach(var token in _tokens)
			{
				// Tokens that return no widths add nothing, so the list indexes only visible
				// characters.
				int[] chracterWidth = token.MeasureString(ref font);
				if(chracterWidth.Length>0)
				{
					letterWidth.AddRange(chracterWidth);
				}
			}

			// With widths [5,6,7,8], iIndex 1 and iLength 2, iWidth1 is 5 and iWidth2 is 6+7=13.
			// iIndex must not exceed the number of widths, or the first loop runs past the list.
			int i = 0;
			for (; i < iIndex; ++i)
			{
				iWidth1 += letterWidth[i];
			}
						
			for (int n = Math.Min(iIndex + iLength, letterWidth.Count); i < n; ++i)
			{
				iWidth2 += letterWidth[i];
			}
		}
	}
}
