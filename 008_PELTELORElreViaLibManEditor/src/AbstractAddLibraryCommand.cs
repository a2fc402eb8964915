namespace PELTELOR.ElreVia.LibManEditor
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.Linq;
    using PELTELOR.ElreVia.Core;
    using PELTELOR.ElreVia.Core.Commands;
    using PELTELOR.ElreVia.Core.Objects;
    using PELTELOR.ElreVia.LibManEditor.AddManagedLibrary;
    using PELTELOR.ElreVia.LibManEditor.LibManCtrl;
    using PELTELOR.ElreVia.LibManObject;
    using PELTELOR.ElreVia.Utilities;

    /// <summary>
    /// Abstract base class of the Add Library Command and Add Library Without Placeholders Command
    /// </summary>
    public abstract class AbstractAddLibraryCommand : AbstractLibraryCategoryCommand
    {
        #region Properties

        /// <summary>
        /// Gets the batch command.
        /// </summary>
        public abstract string[] BatchCommand { get; }

        /// <summary>
        /// Gets a value indicating whether the command is available.
        /// </summary>
        protected abstract bool IsCommandAvailable { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Determines whether the command is visible.
        /// </summary>
        /// <param name="bContextMenu">true, if the command should appear in the context menu; otherwise false.</param>
        /// <returns>True, if the command is visible, otherwise false.</returns>
        public bool IsVisible(bool bContextMenu)
        {
            // Both the context menu and the toolbar require a library manager editor to be in
            // front. The context menu additionally requires the library tree to have focus.
            LibManControl libManControl = APEnvironment.Engine.Frame.EditorViewInFront as LibManControl;
            bool hasControl = libManControl != null;
            if (bContextMenu)
            {
                return hasControl && libManControl.IsLibraryTreeFocused && this.IsCommandAvailable;
            }
            return hasControl && this.IsCommandAvailable;
        }

        /// <summary>
        /// Gets the large icon of this command.
        /// </summary>
        /// <value>An icon with a size of 24x24 pixels or null if no such icon is assigned to the command.</value>
        public Icon LargeIcon
        {
            // The same icon serves both sizes, so no separate 24x24 resource is loaded.
            get { return this.SmallIcon; }
        }

        /// <summary>
        /// Gets a value indicating whether the command is enabled.
        /// </summary>
        public bool Enabled
        {
            // The command is always enabled. Visibility alone decides whether it can be used.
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
            // A null frame means no user interface is running. This command needs the front
            // editor, so it refuses to run without one.
            if (APEnvironment.Engine.Frame == null)
            {
                throw new BatchInteractiveException(this.BatchCommand);
            }

            LibManControl libManControl = APEnvironment.Engine.Frame.EditorViewInFront as LibManControl;
            // The batch path assumes a library manager editor is in front. Release builds do not
            // check this, so a different view leads to a null dereference below.
            Debug.Assert(libManControl != null);

            // A null result selects the old argument format in ExecuteChecked, so null is a valid
            // outcome here and not an error.
            IEnumerable<AbstractAddInfo> addInfos = AbstractAddInfo.ParseBatchArgumentsList(this.BatchCommand, arguments);

            IUndoManager undoManager = APEnvironment.ObjectMgr.GetUndoManager(libManControl.ProjectHandle);
            // All additions made by one batch call are grouped into a single undo step.
            undoManager.BeginCompoundAction(string.Empty);
            try
            {
                // Because we cannot add placeholder information via extending batch add command
                // we try to parse additional arguments.
                // This is a hack, which requires the current batch format for placeholders
                ExecuteChecked(arguments, addInfos, libManControl, libManControl.LibManViewListener);
            }
            finally
            {
                // The reload and the end of the compound action run even when adding fails. The
                // editor then shows whatever was added, and the undo group is always closed.
                libManControl.Reload();
                undoManager.EndCompoundAction();
            }
        }

        /// <summary>
        /// Implementation of batch script execution.
        /// </summary>
        /// <param name="arguments"></param>
        /// <param name="addInfo"></param>
        /// <param name="editor"></param>
        /// <param name="viewListener"></param>
        private static void ExecuteChecked(string[] arguments, IEnumerable<AbstractAddInfo> addInfo, IEditor editor, ILibManViewListener viewListener)
        {
            IEnumerable<long> ids;
            if (addInfo == null)
            {
                // Old command line parameter list in contraire to the new
                // completely self-explaining CAA parameter listing.
                // which cannot be encoded in the ElreVia batch format for commands
                ids = ExecuteBatchOldParameterFormat(arguments, viewListener);
            }
            else
            {
                // New CAA parameter listing
                ids = ExecuteBatchNewParameterFormat(editor, viewListener, addInfo);
            }

            // Only items that were actually added are resolved. Ids the model cannot find are
            // skipped further down.
            ResolveUnboundPlaceholdersFor(viewListener, ids);
        }

        [Obsolete("Muss entfallen")]
        internal static void ResolveUnboundPlaceholdersFor(LibManControl control, IEnumerable<long> itemIds)
        {
            // This overload reads the library object through the control and then forwards to the
            // interface-based overload.
            ResolveUnboundPlaceholdersFor(control.GetLibManObject(false), itemIds);
        }

        internal static void ResolveUnboundPlaceholdersFor(ILibManViewListener viewListener, IEnumerable<long> itemIds)
        {
            ResolveUnboundPlaceholdersFor((ILibManObject)viewListener.GetLibManObject(false), itemIds);
        }

        public static void ResolveUnboundPlaceholdersFor(ILibManObject libManObj, IEnumerable<long> itemIds)
        {
            // A null id list is a no-op. Unknown ids are ignored, so an id of -1 for a failed add
            // does no harm.
            if (itemIds != null)
            {
                foreach (long id in itemIds)
                {
                    ILibManItem libMgrItem = libManObj.Find(id);
                    if (libMgrItem != null)
                    {
                        APEnvironment.UnboundPlaceholderService.ResolveUnboundPlaceholdersRecursively(libManObj.MetaObject.ProjectHandle, libManObj.MetaObject.ObjectGuid, libMgrItem, null);
                    }
                }
            }
        }

        /// <summary>
        /// Executes the command-line script in the new shema (parameters first).
        /// </summary>
        /// <param name="editor"></param>
        /// <param name="viewListener"></param>
        /// <param name="addInfos"></param>
        /// <returns></returns>
        private static IEnumerable<long> ExecuteBatchNewParameterFormat(IEditor editor, ILibManViewListener viewListener, IEnumerable<AbstractAddInfo> addInfos)
        {
            List<long> ids = new List<long>();
            foreach (AbstractAddInfo addInfo in addInfos)
            {
                // The empty default keeps an info of any other subtype from adding anything or
                // breaking the loop.
                IEnumerable<long> currentIds = Array.Empty<long>();
                if (addInfo is AddLibraryInfo)
                {
                    // Add all managed libraries
                    AddLibraryInfo info = (AddLibraryInfo)addInfo;
                    // The final false flag differs from the old format, which passes true.
                    currentIds = viewListener.AddManagedLibraries(new string[] { info.Library }, new string[] { info.Namespace }, false);
                }
                else if (addInfo is AddPlaceholderInfo)
                {
                    // Add placeholders
                    AddPlaceholderInfo info = (AddPlaceholderInfo)addInfo;
                    currentIds = viewListener.AddPlaceholderLibraries(new string[] { info.Placeholder }, new string[] { info.DefaultResolution }, new string[] { info.Namespace });
                    // A redirection is applied only when exactly one placeholder was added and its
                    // id is not -1. A failed or multiple add therefore never receives a
                    // redirection.
                    if (info.Redirection != null && currentIds != null && currentIds.Count() == 1 && currentIds.First() != -1)
                    {
                        try
                        {
                            // The true argument is passed here, unlike the false used when
                            // resolving. The redirection is written on the object this call
                            // returns.
                            ILibManObject5 libManObj = viewListener.GetLibManObject(true);
                            if (libManObj != null)
                            {
                                libManObj.PlaceholderRedirection.SetRedirectedPlaceholderResolution(info.Placeholder, info.Redirection);
                            }
                        }
                        finally
                        {
                            // Saving runs in a finally block, so the editor is saved even if
                            // setting the redirection throws.
                            editor.Save(true);
                        }
                    }
                }

                if (currentIds != null)
                {
                    // Ids are collected across every entry so that all added items are resolved
                    // together afterwards.
                    ids.AddRange(currentIds);
                }
            }

            return ids;
        }

        /// <summary>
        /// In the old format each argument that starts with '#' is a placeholder spec, and every
        /// other argument is a library name. For example, "A", "#B" gives one library and one
        /// placeholder.
        /// </summary>
        private static IEnumerable<long> ExecuteBatchOldParameterFormat(string[] arguments, ILibManViewListener viewListener)
        {
            LList<string> libraryNames = new LList<string>();
            LList<string[]> placeholders = new LList<string[]>();
            foreach (string argument in arguments)
            {
                // Is it a placeholder?
                if (argument.StartsWith("#"))
                {
                    // Yes
                    string placeholderName;
                    string defaultResolution;
                    Common.ParsePlaceholderSpec(argument, out placeholderName, out defaultResolution);
                    placeholders.Add(new string[] { placeholderName, defaultResolution });
                }
                else
                {
                    // No
                    libraryNames.Add(argument);
                }
            }

            // Add all managed libraries
            List<long> ids = new List<long>();
            // Every library is added in one call, with an array of null namespaces of matching
            // length.
            long[] currentIds = viewListener.AddManagedLibraries(libraryNames.ToArray(), new string[libraryNames.Count], true);
            if (currentIds != null)
            {
                ids.AddRange(currentIds);
            }

            // Add placeholders
            foreach (string[] s in placeholders)
            {
                // Each placeholder is added separately with a single null namespace. Libraries are
                // always added before placeholders.
                currentIds = viewListener.AddPlaceholderLibraries(new string[] { s[0] }, new string[] { s[1] }, new string[1]);
                if (currentIds != null)
                {
                    ids.AddRange(currentIds);
                }
            }

            return ids;
        }

        /// <summary>
        /// Gets the small icon which is displayed in toolbars.
        /// </summary>
        public Icon SmallIcon
        {
            // The resource is resolved against the abstract base type, so both add commands share
            // the same icon.
            get { return APEnvironment.Engine.ResourceManager.GetIcon(typeof(AbstractAddLibraryCommand), "PELTELOR.ElreVia.LibManEditor.Resources.AddLibrary.ico"); }
        }

        #endregion
    }
}
