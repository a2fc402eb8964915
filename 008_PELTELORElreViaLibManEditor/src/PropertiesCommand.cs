namespace PELTELOR.ElreVia.LibManEditor
{
    using System;
    using System.Drawing;
    using PELTELOR.ElreVia.Core.Commands;
    using PELTELOR.ElreVia.Core.Components;
    using PELTELOR.ElreVia.Core.OnlineHelp;
    using PELTELOR.ElreVia.LibManEditor.LibManCtrl;

    /// <summary>
    /// A command which is executed to open the library properties dialog.
    /// </summary>
    [TypeGuid("{074427AB-E05A-4680-92C4-86B069AE881C}")]
    [AssociatedOnlineHelpTopic("elrevia.chm::/_cds_cmd_library_properties.htm")]
    [AssociatedOnlineHelpTopic("core.LibManEditor.LibraryManager.chm::/Properties_of_library.htm")]
    public class PropertiesCommand : AbstractLibraryCategoryCommand, IStandardCommand
    {
        #region Fields

        /// <summary>
        /// This field is not readonly, unlike the other commands.
        /// </summary>
        private static string[] BATCH_COMMAND = new string[] { "libman", "properties" };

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
            // The name is looked up by resource key rather than through a typed property.
            get { return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "Properties_Name"); }
        }

        /// <summary>
        /// Gets the description.
        /// </summary>
        public string Description
        {
            get { return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "Properties_Description"); }
        }

        /// <summary>
        /// Gets the tooltip text.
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
            // The resource is resolved against AddManagedLibraryCommand, which serves as an anchor
            // type within the same assembly.
            get { return APEnvironment.Engine.ResourceManager.GetIcon(typeof(AddManagedLibraryCommand), "PELTELOR.ElreVia.LibManEditor.Resources.Properties.ico"); }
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
                // The null-conditional operator lets this be queried without a frame.
                LibManControl view = APEnvironment.Engine.Frame?.EditorViewInFront as LibManControl;
                // The editor decides whether properties can be shown at its current position.
                return view != null && view.LibManViewListener.IsEnabled(EEditorPosition.Properties);
            }
        }

        /// <summary>
        /// Determines whether the command is visible.
        /// </summary>
        /// <param name="bContextMenu">true, if the command should appear in the context menu; otherwise false.</param>
        /// <returns>True, if the command is visible, otherwise false.</returns>
        public bool IsVisible(bool bContextMenu)
        {
            LibManControl libManControl = APEnvironment.Engine.Frame.EditorViewInFront as LibManControl;
            // In the context menu the command needs the library tree to have focus.
            if (bContextMenu)
            {
                return libManControl != null && libManControl.IsLibraryTreeFocused;
            }
            return libManControl != null;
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
            System.Diagnostics.Debug.Assert(libManControl != null);
            libManControl.LibManViewListener.ShowPropertiesDialog();
        }

        #endregion
    }
}
