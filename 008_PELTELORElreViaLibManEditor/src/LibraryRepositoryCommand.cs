namespace PELTELOR.ElreVia.LibManEditor
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using PELTELOR.ElreVia.Controls.Common;
    using PELTELOR.ElreVia.Core.Commands;
    using PELTELOR.ElreVia.Core.Components;
    using PELTELOR.ElreVia.Core.OnlineHelp;

    /// <summary>
    /// A command which is executed to open the library repository dialog.
    /// </summary>
    [TypeGuid("{C748310A-0784-46c2-8475-0439C495869B}")]
    [AssociatedOnlineHelpTopic("elrevia.chm::/_cds_cmd_library_repository.htm")]
    [AssociatedOnlineHelpTopic("core.LibManObject.Installation.chm::/library_repository.htm")]
    public class LibraryRepositoryCommand : AbstractLibraryCategoryCommand, IStandardCommand
    {
        #region Fields

        /// <summary>
        /// This command lives under "installation", not "libman".
        /// </summary>
        private static readonly string[] BATCH_COMMAND = new string[] { "installation", "libraryrepository" };

        #endregion

        #region IStandardCommand Members

        /// <summary>
        /// Creates the batch arguments for this command to reflect the current state of the command.
        /// </summary>
        /// <returns>List of batch arguments.</returns>
        public string[] CreateBatchArguments()
        {
            // The repository dialog takes no arguments.
            return new string[0];
        }

        /// <summary>
        /// Gets the tooltip text.
        /// </summary>
        public string ToolTipText
        {
            get { return this.Name; }
        }
        
        /// <summary>
        /// Determines whether the command is visible.
        /// </summary>
        /// <param name="bContextMenu">true, if the command should appear in the context menu; otherwise false.</param>
        /// <returns>True, if the command is visible, otherwise false.</returns>
        public bool IsVisible(bool bContextMenu)
        {
            // The command appears only in menus and toolbars, never in the context menu, and it
            // does not depend on any editor.
            return !bContextMenu;
        }

        /// <summary>
        /// Gets the large icon of this command.
        /// </summary>
        /// <value>An icon with a size of 24x24 pixels or null if no such icon is assigned to the command.</value>
        public Icon LargeIcon
        {
            get { return APEnvironment.Engine.ResourceManager.GetIcon(this.GetType(), "PELTELOR.ElreVia.LibManEditor.Resources.LibManEditorLarge.ico"); }
        }

        /// <summary>
        /// Gets the description.
        /// </summary>
        public string Description
        {
            get
            {
                return Strings.LibraryRepositoryCommand_Description;
            }
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        public string Name
        {
            get
            {
                return Strings.LibraryRepositoryCommand_Name;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the command is enabled.
        /// </summary>
        public bool Enabled
        {
            get { return true; }
        }

        /// <summary>
        /// Executes a command in batch mode.
        /// </summary>
        /// <param name="arguments">The command-specific arguments for the command. See the batch format description for how 
        /// command arguments are passed in the command line.</param>
        /// <remarks>Exceptions thrown by this method will be catched by the command-line parser of the IDE
        /// and displayed in the command output of the IDE.</remarks>
        /// <exception cref="BatchTooFewArgumentsException"><paramref name="arguments"/> is empty.</exception>
        /// <exception cref="BatchTooManyArgumentsException"><paramref name="arguments"/> has too many entries.</exception>
        /// <exception cref="BatchInvalidArgumentException"><paramref name="arguments"/> contains an invalid argument.</exception>
        public void ExecuteBatch(string[] arguments)
        {
            if (arguments == null)
            {
                throw new ArgumentNullException("arguments");
            }
            // Any argument is rejected. The expected count is 0.
            if (arguments.Length != 0)
            {
                throw new BatchTooManyArgumentsException(this.BatchCommand, arguments.Length, 0);
            }
            // A frame is required because a modal dialog is shown.
            if (APEnvironment.Engine.Frame == null)
            {
                throw new BatchInteractiveException(this.BatchCommand);
            }

            LibraryRepositoryDialog dlg = new LibraryRepositoryDialog();
            // This fixed GUID is the key under which the dialog's size and position are stored. It
            // has to match in both the restore call and the store call.
            Guid guid = new Guid("{3A03D852-8E71-4D6B-BC3C-05487C184679}");
            // The saved placement is restored before the dialog is shown, so it opens where it was
            // last closed.
            DialogHelper.RestoreStateWithPosition(dlg, guid);
            dlg.ShowDialog(APEnvironment.FrameForm);
            // The state is stored after the dialog closes, whatever result the dialog returned.
            DialogHelper.StoreState(dlg, guid);
        }

        /// <summary>
        /// Gets the small icon which is displayed in toolbars.
        /// </summary>
        public Icon SmallIcon
        {
            get { return APEnvironment.Engine.ResourceManager.GetIcon(this.GetType(), "PELTELOR.ElreVia.LibManEditor.Resources.LibManEditorSmall.ico"); }
        }

        /// <summary>
        /// Gets the batch command.
        /// </summary>
        public string[] BatchCommand
        {
            get { return BATCH_COMMAND; }
        }

        #endregion
    }
}
