namespace PELTELOR.ElreVia.LibManEditor
{
    using System;
    using System.Drawing;
    using PELTELOR.ElreVia.Core.Commands;
    using PELTELOR.ElreVia.Core.Components;
    using PELTELOR.ElreVia.Core.OnlineHelp;
    using PELTELOR.ElreVia.LibManEditor.LibManCtrl;

    /// <summary>
    /// A command which is executed to assign untrusted certificate.
    /// </summary>
    [TypeGuid("{8EAF44E7-F2AC-4CBE-BF6C-3FD93388F9D8}")]
    [AssociatedOnlineHelpTopic("elrevia.chm::/_cds_cmd_trust_certificate.htm")]
    [AssociatedOnlineHelpTopic("core.LibManEditor.LibraryManager.chm::/Trust_Certificate.htm")]
    public class TrustCertificateCommand : AbstractLibraryCategoryCommand, IStandardCommand
    {
        #region Fields

        private static readonly string[] BATCH_COMMAND = new string[] { "libman", "trustcertificate" };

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
            // The command appears only in the context menu, and only when the focused tree has a
            // library with a certificate.
            LibManControl libManControl = APEnvironment.Engine.Frame.EditorViewInFront as LibManControl;
            bool result = true;
            if (result)
            {
                result = libManControl != null;
            }
            if (result)
            {
                // The command is shown for any library certificate. Enabled narrows it further to
                // untrusted self-signed certificates only.
                result = bContextMenu && libManControl.IsLibraryTreeFocused && libManControl.LibManViewListener.HasLibraryCertificate;
            }

            return result;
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
        /// Gets the description.
        /// </summary>
        public string Description
        {
            get
            {
                return Strings.TrustCertificate_Description;
            }
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        public string Name
        {
            get
            {
                return Strings.TrustCertificate_Name;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the command is enabled.
        /// </summary>
        public bool Enabled
        {
            get
            {
                LibManControl libManControl = APEnvironment.Engine.Frame?.EditorViewInFront as LibManControl;
                bool result = true;
                if (result)
                {
                    result = libManControl != null;
                }
                if (result)
                {
                    // Enabling requires an untrusted self-signed certificate. A trusted
                    // certificate, or one not self-signed, stays disabled.
                    result = libManControl.LibManViewListener.HasLibraryUntrustedSelfSignedCertificate;
                }

                return result;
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
            // The editor trusts the certificate of the library that is currently selected.
            libManControl.LibManViewListener.TrustSelfSignedCertificate();
        }

        /// <summary>
        /// Gets the small icon which is displayed in toolbars.
        /// </summary>
        public Icon SmallIcon
        {
            // The icon is loaded via AddManagedLibraryCommand's assembly as an anchor.
            get { return APEnvironment.Engine.ResourceManager.GetIcon(typeof(AddManagedLibraryCommand), "PELTELOR.ElreVia.LibManEditor.Resources.TrustCert.ico"); }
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
