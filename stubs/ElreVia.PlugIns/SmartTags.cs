// Stand-in for the IDE's text editor plug-ins (IECTextEditor, TextDocument): the text document's lines and
// the editor's smart tags (quick actions offered at the caret) with the context the editor hands over.
using System;
using System.Drawing;

namespace PELTELOR.ElreVia.TextDocument
{
    public interface ITextDocument
    {
        /// <summary>The index of the line with that id; this document's line ids are the line indices.</summary>
        int FindLineById(long nLineId);
        int GetLineStartOffset(int nLine);
    }

    public class PlainTextDocument : ITextDocument
    {
        readonly string _stText;
        public PlainTextDocument(string stText) { _stText = stText ?? string.Empty; }
        public int FindLineById(long nLineId) => (int)nLineId;

        public int GetLineStartOffset(int nLine)
        {
            int nOffset = 0;
            for (int i = 0; i < nLine; i++)
            {
                nOffset = _stText.IndexOf('\n', nOffset);
                if (nOffset < 0) throw new ArgumentOutOfRangeException(nameof(nLine));
                nOffset++;
            }
            return nOffset;
        }
    }
}

namespace PELTELOR.ElreVia.IECTextEditor
{
    using PELTELOR.ElreVia.TextDocument;

    public enum SmartTagPosition { OnWord, AfterWord }

    /// <summary>Where the caret stands in the edited object: offsets count from the start of the text.</summary>
    public interface ISmartTagContext
    {
        int ProjectHandle { get; }
        Guid ObjectGuid { get; }
        ITextDocument TextDocument { get; }
        string Line { get; }
        int LineStart { get; }
        int CaretPosition { get; }
        int SelectionStart { get; }
        int SelectionEnd { get; }
    }

    public interface ISmartTag
    {
        Icon Icon { get; }
        string Text { get; }
        SmartTagPosition Position { get; }
        void ExecuteAction();
    }

    /// <summary>Asked by the editor for the smart tags at the caret.</summary>
    public interface ISmartTagsProvider
    {
        ISmartTag[] GetSmartTags(ISmartTagContext context, System.Windows.Forms.Control control);
    }

    public abstract class AbstractSmartTag : ISmartTag
    {
        protected AbstractSmartTag(ISmartTagContext context, SmartTagPosition pos, int nOffset, int nLength)
        {
            Context = context;
            Position = pos;
            Offset = nOffset;
            Length = nLength;
        }

        public ISmartTagContext Context { get; }
        public SmartTagPosition Position { get; }
        public int Offset { get; }
        public int Length { get; }
        public abstract Icon Icon { get; }
        public abstract string Text { get; }
        public abstract void ExecuteAction();
    }

    public static class TextUtilities
    {
        static bool IsWordChar(char c, string stExtra) => char.IsLetterOrDigit(c) || c == '_' || stExtra.IndexOf(c) >= 0;

        /// <summary>The start of the word that ends at or runs through that offset of the line.</summary>
        public static int FindWordStart(string stLine, int nOffset, string stExtraChars)
        {
            int i = Math.Min(nOffset, stLine.Length);
            while (i > 0 && IsWordChar(stLine[i - 1], stExtraChars ?? "")) i--;
            return i;
        }

        /// <summary>The end of the word that starts at or runs through that offset of the line.</summary>
        public static int FindWordEnd(string stLine, int nOffset, string stExtraChars)
        {
            int i = Math.Max(0, Math.Min(nOffset, stLine.Length));
            while (i < stLine.Length && IsWordChar(stLine[i], stExtraChars ?? "")) i++;
            return i;
        }
    }
}
