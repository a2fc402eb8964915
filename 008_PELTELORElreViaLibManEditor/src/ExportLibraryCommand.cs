namespace PELTELOR.ElreVia.LibManEditor
{
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using PELTELOR.ElreVia.Core.Commands;
    using PELTELOR.ElreVia.Core.Components;
    using PELTELOR.ElreVia.LibManEditor.LibManCtrl;
    
    /// <summary>
    /// A command which is executed to export a library.
    /// </summary>
    [TypeGuid("{4FF87F84-9524-45E9-A19F-A6B3C55C59FA}")]
    public class ExportLibraryCommand : AbstractLibraryCategoryCommand, IStandardCommand
    {
        #region Fields

        /// <summary>
        /// This is the batch path for the command: "libman export".
        /// </summary>
        private static readonly string[] BATCH_COMMAND = new string[] { "libman", "export" };

        #endregion

        #region IStandardCommand Members

        /// <summary>
        /// Gets the batch command.
        /// </summary>
        public string[] BatchCommand
        {
            get { return BATCH_COMMAND; }
        }

        /// <summary>
        /// Gets the description.
        /// </summary>
        public string Description
        {
            get
            {
                return Strings.ExportLibraryCommand_Description;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the command is enabled.
        /// </summary>
        public bool Enabled
        {
            get
            {
                // The null-conditional operator lets this be queried without a frame and yields
                // false. IsVisible, by contrast, reads the frame directly.
                LibManControl view = APEnvironment.Engine.Frame?.EditorViewInFront as LibManControl;
                // The editor itself decides whether export is possible at its current position,
                // for example depending on the selection.
                return view != null && view.LibManViewListener.IsEnabled(EEditorPosition.Export);
            }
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
        /// Gets the name.
        /// </summary>
        public string Name
        {
            get
            {
                return Strings.ExportLibraryCommand_Name;
            }
        }

        /// <summary>
        /// Gets the small icon which is displayed in toolbars.
        /// </summary>
        public Icon SmallIcon
        {
            // No icon is assigned, so both the toolbar and the large icon are null.
            get { return null; }
        }

        /// <summary>
        /// Gets the tooltip text.
        /// </summary>
        public string ToolTipText
        {
            get { return this.Name; }
        }

        /// <summary>
        /// Creates the batch arguments for this command to reflect the current state of the command.
        /// </summary>
        /// <returns>List of batch arguments.</returns>
        public string[] CreateBatchArguments()
        {
            // Export takes no arguments, which matches the zero-argument check in ExecuteBatch.
            return new string[0];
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
            // Any argument at all is rejected. The expected count is 0.
            if (arguments.Length != 0)
            {
                throw new BatchTooManyArgumentsException(this.BatchCommand, arguments.Length, 0);
            }
            // Export acts on the editor in front, so it cannot run without a frame.
            if (APEnvironment.Engine.Frame == null)
            {
                throw new BatchInteractiveException(this.BatchCommand);
            }

            LibManControl libManControl = APEnvironment.Engine.Frame.EditorViewInFront as LibManControl;
            // The code assumes a library manager editor is in front. Release builds do not check
            // this.
            Debug.Assert(libManControl != null);
            libManControl.LibManViewListener.Export();
        }

        /// <summary>
        /// Determines whether the command is visible.
        /// </summary>
        /// <param name="bContextMenu">true, if the command should appear in the context menu; otherwise false.</param>
        /// <returns>True, if the command is visible, otherwise false.</returns>
        public bool IsVisible(bool bContextMenu)
        {
            LibManControl libManControl = APEnvironment.Engine.Frame.EditorViewInFront as LibManControl;
            // In the context menu the command appears only while the library tree has focus.
            if (bContextMenu)
            {
                return libManControl != null && libManControl.IsLibraryTreeFocused;
            }
            return libManControl != null;
        }

        #endregion
    }
}
