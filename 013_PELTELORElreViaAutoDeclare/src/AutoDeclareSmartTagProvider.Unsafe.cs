/*
 * Builds the smart tags for the identifier at the caret, and only when the pre-compile reports it
 * as undeclared. First it finds the word, then it runs the pre-compile for the object's whole
 * application and searches the message storage for a matching message. Only after that does it
 * build tags. It also stores a declaration model in AutoDeclareCommand.Pending, which
 * CreateBatchArguments later turns into batch arguments, so the command acts on the word that tags
 * were last built for. All tags share one position, offset and length; the declare tags differ
 * only in the object that gets the declaration.
 */
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.IECTextEditor;
using PELTELOR.ElreVia.VarDeclObject;

namespace PELTELOR.ElreVia.AutoDeclare
{
    public partial class AutoDeclareSmartTagProvider
    {
        /// <summary>
        /// For an identifier at the caret that the pre-compile reports as undeclared (C0046): the auto-declare
        /// tag, then one declare tag per place the object analyzer finds.
        /// </summary>
        ISmartTag[] GetSmartTags_Unsafe(ISmartTagContext context, System.Windows.Forms.Control control)
        {
            // Without an identifier range there are no tags; nLineStartOffset plus nWordStart
            // gives the document offset that every tag uses.
            if (!TryGetSelectedIdentifierRange(context, control, out int nBefore, out int nLineStartOffset, out int nWordEnd, out int nWordStart))
                return new ISmartTag[0];

            var gdApp = Common.GetApplicationGuid(context.ProjectHandle, context.ObjectGuid);
            // The returned set is discarded; the call is made for its effect before the message
            // storage is queried.
            APEnvironment.LMServiceProvider.PreCompileService.GetPreCompileSet(gdApp);
            var storage = (IMessageStorage3)APEnvironment.MessageStorage;
            // Searches every message category for a message of this project and object that is an
            // undeclared-identifier message lying on this word.
            bool bUndeclared = storage.GetMessageCategories().SelectMany(storage.GetMessages).OfType<IMessage4>()
                .Any(m => m.ProjectHandle == context.ProjectHandle && m.ObjectGuid == context.ObjectGuid && IsIdentNotDefinedMessage(m) && IsMessageInRange(m, context.TextDocument, nLineStartOffset, nWordStart));
            if (!bUndeclared)
                return new ISmartTag[0];

            // For example, nWordStart 4 and nWordEnd 9 on the line "    count := 3;" give "count".
            string stName = context.Line.Substring(nWordStart, nWordEnd - nWordStart);
            // For that example line the assigned literal 3 yields INT.
            string stType = Common.GuessType(context.Line, stName);
            // An nBefore of zero selects the after-word position; any other value selects the
            // on-word position.
            var pos = nBefore == 0 ? SmartTagPosition.AfterWord : SmartTagPosition.OnWord;
            int nOffset = nLineStartOffset + nWordStart, nLength = nWordEnd - nWordStart;
            // Every model declares the same name and guessed type locally; only the target object
            // varies.
            AutoDeclare Model(System.Guid gdObject) => new AutoDeclare { ProjectHandle = context.ProjectHandle, ObjectGuid = gdObject, Name = stName, Type = stType, Scope2 = VarDeclarationScope2.Local };

            // Set before the tags are built, so the auto-declare command declares this word in the
            // edited object.
            AutoDeclareCommand.Pending = Model(context.ObjectGuid);
            var tags = new List<ISmartTag> { new AutoDeclareSmartTag(context, pos, nOffset, nLength) };
            foreach (var declareInfo in ObjectAnalyzer.Instance.DeterminePossibleSmartTags(context.ProjectHandle, gdApp, context.ObjectGuid))
            {
                var ad = Model(declareInfo.ObjectGuid);
                // Places flagged VarLocal get a local-variable tag; every other place gets an
                // instance-variable tag.
                if ((declareInfo.EDeclareInfo & EDeclareInfo.VarLocal) != 0)
                    tags.Add(new DeclareVarLocalSmartTag(context, pos, nOffset, nLength, ad, declareInfo));
                else
                    tags.Add(new DeclareInstanceVarSmartTag(context, pos, nOffset, nLength, ad, declareInfo));
            }
            // The auto-declare tag is always first, followed by the declare tags in the analyzer's
            // order.
            return tags.ToArray();
        }
    }
}
