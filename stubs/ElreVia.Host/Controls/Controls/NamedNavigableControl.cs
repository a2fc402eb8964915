// Stand-in for the IDE host framework: the text editor control and the token (chunk) it reports at an
// offset. Tokens: identifiers, whitespace, numbers and single other characters; a chunk's offset counts
// from the start of its line.
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Controls.Controls
{
    public class Chunk
    {
        public const byte IDENTIFIER = 22, NUMBER = 23, OTHER = 1, WHITESPACE = 253;
        internal Chunk(byte nId, int nOffset, int nLength) { Id = nId; Offset = nOffset; Length = nLength; }
        public byte Id { get; }
        public int Offset { get; }
        public int Length { get; }
    }

    public class NamedNavigableControl : TextBox
    {
        public NamedNavigableControl() { Multiline = true; }

        /// <summary>The token at that offset of the text; null outside the text or on a line end.</summary>
        public Chunk GetToken(int nOffset)
        {
            var stText = Text;
            if (nOffset < 0 || nOffset >= stText.Length || stText[nOffset] == '\n' || stText[nOffset] == '\r') return null;
            int nLineStart = stText.LastIndexOf('\n', nOffset) + 1;
            System.Func<char, bool> same;
            byte nId;
            char c = stText[nOffset];
            if (char.IsWhiteSpace(c)) { nId = Chunk.WHITESPACE; same = ch => ch == ' ' || ch == '\t'; }
            else if (char.IsLetter(c) || c == '_') { nId = Chunk.IDENTIFIER; same = ch => char.IsLetterOrDigit(ch) || ch == '_'; }
            else if (char.IsDigit(c)) { nId = Chunk.NUMBER; same = ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '.' || ch == '#'; }
            else return new Chunk(Chunk.OTHER, nOffset - nLineStart, 1);
            int nStart = nOffset, nEnd = nOffset;
            while (nStart > nLineStart && same(stText[nStart - 1])) nStart--;
            while (nEnd < stText.Length && same(stText[nEnd])) nEnd++;
            return new Chunk(nId, nStart - nLineStart, nEnd - nStart);
        }
    }
}
