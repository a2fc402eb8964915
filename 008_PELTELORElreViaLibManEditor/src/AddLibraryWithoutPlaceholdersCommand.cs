namespace PELTELOR.ElreVia.LibManEditor
{
    using System;
    using PELTELOR.ElreVia.Core.Commands;
    using PELTELOR.ElreVia.Core.Components;
    using PELTELOR.ElreVia.Core.OnlineHelp;
    using PELTELOR.ElreVia.LibManEditor.AddManagedLibrary;
    using PELTELOR.ElreVia.LibManEditor.LibManCtrl;

    /// <summary>
    /// A command which is executed to open the Add Library Without Placeholders dialog.
    /// </summary>
    [TypeGuid("{2271EA68-3562-4F41-BD93-557FD37592D8}")]
    [AssociatedOnlineHelpTopic("ZUTUN")]
    public class AddLibraryWithoutPlaceholdersCommand : AbstractAddLibraryCommand, IStandardCommand
    {
        #region Fields

        /// <summary>
        /// This is the batch path for the command: "libman addwithoutplaceholder".
        /// </summary>
        private static readonly string[] BATCH_COMMAND = new string[] { "libman", "addwithoutplaceholder" };

        #endregion

        #region IStandardCommand Members

        /// <summary>
        /// Creates the batch arguments for this command to reflect the current state of the command.
        /// </summary>
        /// <returns>List of batch arguments.</returns>
        public string[] CreateBatchArguments()
        {
            // These defaults are passed to the dialog when no library manager editor is in front:
            // handle -1 and an empty GUID.
            int handle = -1;
            Guid guid = Guid.Empty;
            LibManControl libManContol = APEnvironment.Engine.Frame.EditorViewInFront as LibManControl;
            if (libManContol != null)
            {
                handle = libManContol.Editor.ProjectHandle;
                guid = libManContol.Editor.ObjectGuid;
            }

            // The dialog returns the batch arguments. The second parameter is null and the third
            // is true.
            string[] result = AddLibraryWithoutPlaceholderDialog.CreateAndShowDialog(APEnvironment.FrameForm, null, true, handle, guid);
            return result;
        }

        /// <summary>
        /// Gets the tooltip text.
        /// </summary>
        public string ToolTipText
        {
            get { return this.Name; }
        }

        /// <summary>
        /// Gets the description.
        /// </summary>
        public string Description
        {
            get
            {
                return Strings.AddManagedLibraryWithoutPlaceholder_Description;
            }
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        public string Name
        {
            get
            {
                return Strings.AddManagedLibraryWithoutPlaceholder_Name;
            }
        }

        /// <summary>
        /// Gets the batch command.
        /// </summary>
        public override string[] BatchCommand
        {
            get { return BATCH_COMMAND; }
        }

        /// <summary>
        /// Gets a value indicating whether the command is available.
        /// </summary>
        protected override bool IsCommandAvailable
        {
            // A user option controls whether this variant is offered, and IsVisible reads this
            // property.
            get { return OptionsHelper.ShowAddLibrariesWithoutPlaceholdersCommand; }
        }

        #endregion
    }
}
