/*
 * Supplies smart tags for the identifier at the caret. GetSmartTags turns any exception from
 * GetSmartTags_Unsafe into an empty array. TryGetSelectedIdentifierRange reads the token at the
 * caret through reflection and steps back one character when that read fails or hits whitespace.
 * It requires an identifier token, then either checks that a selection covers exactly that word or
 * takes the word bounds from the token. IsIdentNotDefinedMessage and IsMessageInRange match
 * compiler messages to the word's place on its line.
 */
using System;
using System.Reflection;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.IECTextEditor;
using PELTELOR.ElreVia.TextDocument;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.AutoDeclare
{
    [TypeGuid("{F05E594C-121E-47EF-B770-E30C0D6F8A5E}")]
    public partial class AutoDeclareSmartTagProvider : ISmartTagsProvider
    {
        /// <summary>
        /// Token ids compared with the Id read from the control's token by
        /// GetControlDataViaReflection.
        /// </summary>
        public const byte IDENTIFIER = 22;
        public const byte WHITESPACE = 253;

        /// <summary>
        /// Every exception is swallowed, so a failure shows up to the editor as no smart tags at
        /// all.
        /// </summary>
        public ISmartTag[] GetSmartTags(ISmartTagContext context, System.Windows.Forms.Control control)
        {
            try
            {
                return GetSmartTags_Unsafe(context, control);
            }
            catch
            {
                return Array.Empty<ISmartTag>();
            }
        }

        bool IsIdentNotDefinedMessage(IMessage4 msg)
        {
            // True only for a message with prefix "C" and number 46; the string comparison is
            // ordinal and case-sensitive.
            return msg.Prefix == "C" && msg.Number == 46;
        }

        /// <summary>
        /// Both the message's line and its column must match. Example: with nLineStartOffset 120
        /// and nWordStart 4, a message whose line starts at 120 matches only when its
        /// PositionOffset is 4.
        /// </summary>
        bool IsMessageInRange(IMessage4 msg, ITextDocument textDocument, int nLineStartOffset, int nWordStart)
        {
            int iLine = textDocument.FindLineById(msg.Position);
            int iOffset = textDocument.GetLineStartOffset(iLine);
            return iOffset == nLineStartOffset && iOffset + msg.PositionOffset == nLineStartOffset + nWordStart;
        }

        // Assumes a single caret with the focus
        bool TryGetSelectedIdentifierRange(
            ISmartTagContext context,
            System.Windows.Forms.Control control,
            out int nBefore,
            out int nLineStartOffset,
            out int nWordEnd,
            out int nWordStart)
        {
            // Generic initialization (before)
            nBefore = 1;
            // nBefore stays 1 unless the caret is moved back one character below; it is added to
            // the caret column passed to FindWordEnd.
            nLineStartOffset = context.LineStart;
            nWordEnd = 0;
            nWordStart = 0;

            string stLine = context.Line;
            // An empty line yields false, with only nLineStartOffset set and the word bounds left
            // at 0.
            if (stLine.Length == 0)
            {
                return false;
            }

            // === Use reflection to read Chunk data instead of calling GetToken(int) directly ===
            byte tokenId;
            int tokenOffset;
            int tokenLength;

            int caretPos = context.CaretPosition;
            // A failed read or a whitespace token at a caret past 0 triggers one step back, e.g. a
            // caret just after an identifier that sits on a space reads the identifier's last
            // character instead.
            if (!GetControlDataViaReflection(control, caretPos, out tokenId, out tokenOffset, out tokenLength)
                || tokenId == WHITESPACE && caretPos > 0)
            {
                // Retry for a potential word end
                caretPos--;
                // The result of this second read is not checked; if it fails, tokenId stays 0 and
                // the identifier test below returns false.
                GetControlDataViaReflection(control, caretPos, out tokenId, out tokenOffset, out tokenLength);
                nBefore = 0; // Required for FindWordEnd
            }

            if (tokenId != IDENTIFIER)
            {
                return false;
            }

            // Check selection for a specific range
            if (context.SelectionEnd > context.SelectionStart && caretPos >= context.SelectionStart)
            {
                // Absolute offsets become columns on the line. Example: line start 100 and
                // selection 104 to 107 give nStart 4 and nEnd 7, accepted only if the word bounds
                // are also 4 and 7.
                int nStart = context.SelectionStart - nLineStartOffset;
                int nEnd = context.SelectionEnd - nLineStartOffset;
                if (nStart < 0)
                {
                    return false;
                }

                nWordStart = TextUtilities.FindWordStart(stLine, caretPos - nLineStartOffset, string.Empty);
                nWordEnd = TextUtilities.FindWordEnd(stLine, caretPos - nLineStartOffset + nBefore, string.Empty);

                // No whole word selected
                if (nStart != nWordStart || nEnd != nWordEnd)
                {
                    return false;
                }
            }
            else
            {
                try
                {
                    // With no qualifying selection, the word bounds come directly from the token's
                    // reported offset and length.
                    nWordStart = tokenOffset;
                    nWordEnd = tokenOffset + tokenLength;
                }
                catch
                {
                }
            }

            // Reaching here means an identifier token was found and the word bounds were set.
            return true;
        }

        /// <summary>
        /// Uses Reflection to obtain a Chunk at caretPos from the given control:
        /// control.GetToken(int caretPos).Id / .Offset / .Length
        /// Avoids referencing Chunk or NamedNavigableControl at compile time.
        /// </summary>
        private bool GetControlDataViaReflection(
            System.Windows.Forms.Control control,
            int caretPos,
            out byte TokenId,
            out int TokenOffset,
            out int TokenLength)
        {
            // These defaults remain for any property that is missing on the token object.
            TokenId = 0;
            TokenOffset = -1;
            TokenLength = -1;

            // We look for a method named "GetToken(int)" with exactly one parameter.
            var typeOfControl = control.GetType();
            var getTokenMethod = typeOfControl.GetMethod("GetToken", new Type[] { typeof(int) });
            if (getTokenMethod == null || getTokenMethod.GetParameters().Length != 1)
            {
                // Not found or wrong signature
                return false;
            }

            // Actually call it
            object chunkObj = getTokenMethod.Invoke(control, new object[] { caretPos });
            // A null token makes the method return false before any properties are read.
            if (chunkObj == null)
            {
                // No Chunk returned
                return false;
            }

            // Make sure chunkObj is indeed a Chunk, checked by its type name
            if (chunkObj.GetType().FullName != "PELTELOR.ElreVia.Controls.Controls.Chunk")
            {
                return false;
            }

            // Read properties: Id, Offset, Length
            var idProp = chunkObj.GetType().GetProperty("Id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (idProp != null)
            {
                var getter = idProp.GetGetMethod(true); // true => non-public getter
                TokenId = (byte)getter.Invoke(chunkObj, new object[] { });
            }

            var offsetProp = chunkObj.GetType().GetProperty("Offset", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (offsetProp != null)
            {
                var getter = offsetProp.GetGetMethod(true);
                TokenOffset = (int)getter.Invoke(chunkObj, new object[] { });
            }

            var lengthProp = chunkObj.GetType().GetProperty("Length", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (lengthProp != null)
            {
                var getter = lengthProp.GetGetMethod(true);
                TokenLength = (int)getter.Invoke(chunkObj, new object[] { });
            }

            // True even when some properties were absent, in which case their defaults are
            // returned.
            return true;
        }
    }
}
