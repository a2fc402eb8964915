namespace PELTELOR.ElreVia.LibManEditor
{
    using System;
    using PELTELOR.ElreVia.Core.Commands;
    using PELTELOR.ElreVia.Core.Components;
    using PELTELOR.ElreVia.Core.OnlineHelp;
    using PELTELOR.ElreVia.LibManEditor.AddManagedLibrary;
    using PELTELOR.ElreVia.LibManEditor.LibManCtrl;

    /// <summary>
    /// A command which is executed to open the Add Managed Library dialog.
    /// </summary>
    [TypeGuid("{4F2952DF-747F-4c91-9F8D-46F87680FAA2}")]
    [AssociatedOnlineHelpTopic("elrevia.chm::/_cds_cmd_add_library.htm")]
    [AssociatedOnlineHelpTopic("core.LibManEditor.LibraryManager.chm::/Add_Library.htm")]
    public class AddManagedLibraryCommand : AbstractAddLibraryCommand, IStandardCommand
    {
        #region Fields

        /// <summary>
        /// This is the batch path for the command: "libman add".
        /// </summary>
        private static readonly string[] BATCH_COMMAND = new string[] { "libman", "add" };

        #endregion

        #region IStandardCommand Members

        /// <summary>
        /// Creates the batch arguments for this command to reflect the current state of the command.
        /// </summary>
        /// <returns>List of batch arguments.</returns>
        public string[] CreateBatchArguments()
        {
            // These defaults are passed when no library manager editor is in front: handle -1 and
            // an empty GUID.
            int handle = -1;
            Guid guid = Guid.Empty;
            LibManControl libManContol = APEnvironment.Engine.Frame.EditorViewInFront as LibManControl;
            if (libManContol != null)
            {
                handle = libManContol.Editor.ProjectHandle;
                guid = libManContol.Editor.ObjectGuid;
            }

            // The dialog's result becomes the argument list that ExecuteBatch later parses.
            string[] result = AddManagedLibraryDialog2.CreateAndShowDialog(APEnvironment.FrameForm, handle, guid);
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
                return Strings.AddManagedLibrary_Description;
            }
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        public string Name
        {
            get
            {
                return Strings.AddManagedLibrary_Name;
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
            // Unlike the variant without placeholders, this command is not governed by an option.
            get { return true; }
        }

        #endregion
    }
}
