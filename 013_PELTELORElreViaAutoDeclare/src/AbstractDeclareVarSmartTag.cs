/*
 * Smart tags that declare a variable by running the auto-declare command with their AutoDeclare's
 * batch arguments. A subclass only supplies the icon and the two captions.
 */
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.IECTextEditor;

namespace PELTELOR.ElreVia.AutoDeclare
{
    /// <summary>Declares the identifier at once where the declare info says, through the auto-declare command.</summary>
    internal abstract class AbstractDeclareVarSmartTag : AbstractSmartTag
    {
        private readonly AutoDeclare _ad;
        /// <summary>
        /// Only the caption depends on the declare info; the action itself uses only the
        /// AutoDeclare.
        /// </summary>
        private readonly DeclareInfo _declareInfo;

        protected abstract string DeclareInObjectText { get; }
        protected abstract string DeclareInParentObjectText { get; }

        internal AbstractDeclareVarSmartTag(ISmartTagContext context, SmartTagPosition pos, int nOffset, int nLength, AutoDeclare ad, DeclareInfo declareInfo)
            : base(context, pos, nOffset, nLength)
        {
            _ad = ad;
            _declareInfo = declareInfo;
        }

        /// <summary>
        /// The caption depends on whether the declaration goes to the parent object. Every '&amp;'
        /// is stripped, so "&amp;Declare" becomes "Declare".
        /// </summary>
        public override string Text => (_declareInfo.InParentObject ? DeclareInParentObjectText : DeclareInObjectText).Replace("&", "");

        public override void ExecuteAction()
        {
            var args = _ad.ToBatchArguments();
            // Command managers that implement ICommandManager3 run the command by guid; otherwise
            // the command is fetched and run as a batch with the same arguments.
            if (APEnvironment.Engine.CommandManager is ICommandManager3 commandMan3)
                commandMan3.ExecuteCommand(AutoDeclareCommand.TypeGuid, args);
            else
                APEnvironment.Engine.CommandManager.GetCommand(AutoDeclareCommand.TypeGuid).ExecuteBatch(args);
        }
    }

    internal sealed class DeclareInstanceVarSmartTag : AbstractDeclareVarSmartTag
    {
        public override System.Drawing.Icon Icon => Common.GetIcon("VarSmall");

        protected override string DeclareInObjectText => Strings.DeclareInstanceVarSmartTagName;

        protected override string DeclareInParentObjectText => Strings.DeclareInstanceVarInParentSmartTagName;

        internal DeclareInstanceVarSmartTag(ISmartTagContext context, SmartTagPosition pos, int nOffset, int nLength, AutoDeclare ad, DeclareInfo declareInfo)
            : base(context, pos, nOffset, nLength, ad, declareInfo)
        {
        }
    }
}
