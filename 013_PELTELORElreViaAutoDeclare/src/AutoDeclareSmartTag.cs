/*
 * Runs the auto-declare command when this smart tag is chosen in the editor. ExecuteAction first
 * tries the engine's command manager as ICommandManager3, which builds the arguments and checks
 * that the command is visible and enabled. If the manager is not an ICommandManager3, the command
 * object does both itself. On either path, a tag placed after the word swaps in the command's
 * after-word arguments. Null arguments stop the command from running.
 */
using System.Diagnostics;
using System.Drawing;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.IECTextEditor;

namespace PELTELOR.ElreVia.AutoDeclare
{
    internal class AutoDeclareSmartTag : AbstractSmartTag
    {
        /// <summary>
        /// No icon is supplied for this tag.
        /// </summary>
        public override Icon Icon => null;

        public override string Text
        {
            get
            {
                return Strings.AutoDeclareSmartTagName;
            }
        }

        public AutoDeclareSmartTag(ISmartTagContext context, SmartTagPosition pos, int nOffset, int nLength)
            : base(context, pos, nOffset, nLength)
        {
        }

        public override void ExecuteAction()
        {
            string[] args = null;
            ICommandManager3 commandMan3 = APEnvironment.Engine.CommandManager as ICommandManager3;
            AutoDeclareCommand command = APEnvironment.Engine.CommandManager.GetCommand(AutoDeclareCommand.TypeGuid) as AutoDeclareCommand;
            Debug.Assert(command != null);
            if (commandMan3 != null)
            {
                args = commandMan3.CreateStandardCommandBatchArguments(AutoDeclareCommand.TypeGuid, false);
                // For an after-word tag, the standard arguments just built are replaced by the
                // after-word arguments, not merged with them.
                if (Position == SmartTagPosition.AfterWord)
                {
                    args = command.ConsiderAfterWordBatchArguments();
                }
                // The command runs only if the arguments are non-null, the manager reports the
                // command visible (queried with false) and the manager reports it enabled.
                if (args != null && commandMan3.IsCommandVisible(AutoDeclareCommand.TypeGuid, false) && commandMan3.GetCommandEnabled(AutoDeclareCommand.TypeGuid))
                {
                    commandMan3.ExecuteCommand(AutoDeclareCommand.TypeGuid, args);
                    return;
                }
            }
            else
            {
                // This branch is used when the command manager does not implement
                // ICommandManager3, so arguments, visibility and the enabled state all come from
                // the command object.
                args = command.CreateBatchArguments();
                if (Position == SmartTagPosition.AfterWord)
                {
                    args = command.ConsiderAfterWordBatchArguments();
                }
                if (args != null && command.IsVisible(false) && command.Enabled)
                {
                    command.ExecuteBatch(args);
                }
            }
        }
    }
}
