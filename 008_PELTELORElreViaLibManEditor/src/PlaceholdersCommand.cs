namespace PELTELOR.ElreVia.LibManEditor
{
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using PELTELOR.ElreVia.Core.Commands;
    using PELTELOR.ElreVia.Core.Components;
    using PELTELOR.ElreVia.Core.OnlineHelp;
    using PELTELOR.ElreVia.LibManEditor.LibManCtrl;

    /// <summary>
    /// A command which is executed to open the Placeholders tab in the library manager editor window.
    /// </summary>
    [TypeGuid("{C8D936B4-32B6-47ca-BAFD-EAD29338DEB4}")]
    [AssociatedOnlineHelpTopic("elrevia.chm::/_cds_obj_library_manager.htm")]
    [AssociatedOnlineHelpTopic("core.libmaneditor.editor.chm::/editor_window.htm")]
    public class PlaceholdersCommand : AbstractLibraryCategoryCommand, IStandardCommand
    {
        #region Fields

        /// <summary>
        /// This is the batch path for the command: "libman placeholders".
        /// </summary>
        private static readonly string[] BATCH_COMMAND = new string[] { "libman", "placeholders" };

        #endregion

        #region IStandardCommand Members

        /// <summary>
        /// Creates the batch arguments for this command to reflect the current state of the command.
        /// </summary>
        /// <returns>List of batch arguments.</returns>
        public string[] CreateBatchArguments()
        {
            return new string[0];
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        public string Name
        {
            get { return Strings.PlaceholdersCommandName; }
        }

        /// <summary>
        /// Gets the description.
        /// </summary>
        public string Description
        {
            get { return Strings.PlaceholdersCommandDescription; }
        }

        /// <summary>
        /// Gets the Tooltip text.
        /// </summary>
        public string ToolTipText
        {
            get { return this.Name; }
        }
        
        /// <summary>
        /// Gets the small icon which is displayed in toolbars.
        /// </summary>
        public Icon SmallIcon
        {
            // No icon is assigned.
            get { return null; }
        }

        /// <summary>
        /// Gets the large icon of this command.
        /// </summary>
        /// <value>An icon with a size of 24x24 pixels or null if no such icon is assigned to the command.</value>
        public Icon LargeIcon
        {
            get { return this.SmallIcon; }
        }

        /// <summary>
        /// Gets a value indicating whether the command is enabled.
        /// </summary>
        public bool Enabled
        {
            get
            {
                // The null-conditional operator makes this property return false when there is no
                // frame.
                LibManControl view = APEnvironment.Engine.Frame?.EditorViewInFront as LibManControl;
                // The editor decides whether the placeholders view can be shown right now.
                return view != null && view.LibManViewListener.IsEnabled(EEditorPosition.Placeholders);
            }
        }

        /// <summary>
        /// Determines whether the command is visible.
        /// </summary>
        /// <param name="bContextMenu">true, if the command should appear in the context menu; otherwise false.</param>
        /// <returns>True, if the command is visible, otherwise false.</returns>
        public bool IsVisible(bool bContextMenu)
        {
            // The command is never shown in the context menu. In menus it appears only while a
            // library manager editor is in front.
            return !bContextMenu && APEnvironment.Engine.Frame.EditorViewInFront is LibManControl;
        }

        /// <summary>
        /// Gets the batch command to execute this command.
        /// </summary>
        public string[] BatchCommand
        {
            get
            {
                return BATCH_COMMAND;
            }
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
            // This command takes no arguments.
            if (arguments.Length != 0)
            {
                throw new BatchTooManyArgumentsException(this.BatchCommand, arguments.Length, 0);
            }
            if (APEnvironment.Engine.Frame == null)
            {
                throw new BatchInteractiveException(this.BatchCommand);
            }

            LibManControl libManControl = APEnvironment.Engine.Frame.EditorViewInFront as LibManControl;
            // The code assumes a library manager editor is in front. Release builds do not check
            // this.
            Debug.Assert(libManControl != null);
            libManControl.LibManViewListener.ShowPlaceholders();
        }
        #endregion
    }
}
