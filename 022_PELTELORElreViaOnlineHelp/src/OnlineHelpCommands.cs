/*
 * Three help commands, one each for the index, contents and search views, share the same shape.
 * Each takes no batch arguments, is always enabled, is hidden from context menus and is grouped
 * under Common.GUID_HELPCOMMANDCATEGORY. Executing one asks Common.CreateOnlineHelpService for a
 * fresh service and calls ShowIndex, ShowContents or ShowSearch on it, so an OEM-selected help
 * service is honoured on every run.
 */
using System;

using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.OnlineHelp;
using PELTELOR.ElreVia.OnlineHelp.Properties;

namespace PELTELOR.ElreVia.OnlineHelp
{
    /// <summary>
    /// The attributes tie the command type to a fixed type guid and to the help topics listed for
    /// it.
    /// </summary>
    [TypeGuid("{fd5aed6e-7f03-49f0-90bb-b6b623bfbc13}")]
    [AssociatedOnlineHelpTopicAttribute("elrevia.chm::/_cds_cmd_index.htm")]
    [AssociatedOnlineHelpTopicAttribute("elrevia.chm::/Index.htm")]
    [AssociatedOnlineHelpTopicAttribute("core.Onlinehelp.help.chm::/Index....htm")]
    public class HelpIndexCommand : IStandardCommand
    {
        /// <summary>
        /// Words that invoke this command in batch mode, "help index"; they are also reported in
        /// BatchTooManyArgumentsException.
        /// </summary>
        private static readonly string[] BATCH_COMMAND = new string[] { "help", "index" };

        #region ICommand Members

        /// <summary>
        /// The command takes no arguments, so its batch form is always an empty array.
        /// </summary>
        public string[] CreateBatchArguments()
        {
            return new string[0];
        }

        public string ToolTipText
        {
            get { return Name; }
        }

        /// <summary>
        /// Shown everywhere except in context menus.
        /// </summary>
        public bool IsVisible(bool bContextMenu)
        {
            return !bContextMenu;
        }

        /// <summary>
        /// Reuses the small icon, so both sizes come from the same embedded resource.
        /// </summary>
        public System.Drawing.Icon LargeIcon
        {
            get { return SmallIcon; }
        }

        public string Description
        {
            get { return Resources.HelpIndexCommand_Description; }
        }

        public string Name
        {
            get { return Resources.HelpIndexCommand_Name; }
        }

        public bool Enabled
        {
            get { return true; }
        }

        /// <summary>
        /// Example: ["x"] raises BatchTooManyArgumentsException with count 1 and expected 0, and
        /// null raises ArgumentNullException. Only an empty array opens the index.
        /// </summary>
        public void ExecuteBatch(string[] arguments)
        {
            if (arguments == null)
                throw new ArgumentNullException("arguments");
            if (arguments.Length != 0)
                throw new BatchTooManyArgumentsException(BatchCommand, arguments.Length, 0);

            Common.CreateOnlineHelpService().ShowIndex();
        }

        #endregion

        #region IUISink Members

        public void AddedToUI() {}

        public System.Drawing.Icon SmallIcon
        {
            // Loaded by manifest resource name on each access, so the name must match the embedded
            // .ico exactly.
            get { return ((IEngine)APEnvironment.Engine).ResourceManager.GetIcon(GetType(), "PELTELOR.ElreVia.OnlineHelp.Resources.IndexSmall.ico"); }
        }

        public void RemovedFromUI() {}

        #endregion

        #region ICommand Members

        public Guid Category
        {
            get { return Common.GUID_HELPCOMMANDCATEGORY; }
        }

        public string[] BatchCommand
        {
            get { return BATCH_COMMAND; }
        }

        #endregion
    }

    /// <summary>
    /// Same structure as HelpIndexCommand, but it opens the contents view under the batch words
    /// "help contents".
    /// </summary>
    [TypeGuid("{c77b06ec-960b-41b7-b53a-66fd0b835665}")]
    [AssociatedOnlineHelpTopicAttribute("elrevia.chm::/_cds_cmd_content.htm")]
    [AssociatedOnlineHelpTopicAttribute("elrevia.chm::/Contents.htm")]
    [AssociatedOnlineHelpTopicAttribute("core.Onlinehelp.help.chm::/Contents....htm")]
    public class HelpContentsCommand : IStandardCommand
    {
        private static readonly string[] BATCH_COMMAND = new string[] { "help", "contents" };

        #region ICommand Members

        public string[] CreateBatchArguments()
        {
            return new string[0];
        }

        public string ToolTipText
        {
            get { return Name; }
        }

        public bool IsVisible(bool bContextMenu)
        {
            return !bContextMenu;
        }

        public System.Drawing.Icon LargeIcon
        {
            get { return SmallIcon; }
        }

        public string Description
        {
            get { return Resources.HelpContentsCommand_Description; }
        }

        public string Name
        {
            get { return Resources.HelpContentsCommand_Name; }
        }

        public bool Enabled
        {
            get { return true; }
        }

        /// <summary>
        /// Same argument rule as HelpIndexCommand.ExecuteBatch; an empty array calls ShowContents
        /// on a newly created service.
        /// </summary>
        public void ExecuteBatch(string[] arguments)
        {
            if (arguments == null)
                throw new ArgumentNullException("arguments");
            if (arguments.Length != 0)
                throw new BatchTooManyArgumentsException(BatchCommand, arguments.Length, 0);

            Common.CreateOnlineHelpService().ShowContents();
        }

        #endregion

        #region IUISink Members

        public void AddedToUI() {}

        public System.Drawing.Icon SmallIcon
        {
            // Same lookup by resource name as the index command, using the contents icon.
            get { return ((IEngine)APEnvironment.Engine).ResourceManager.GetIcon(GetType(), "PELTELOR.ElreVia.OnlineHelp.Resources.ContentsSmall.ico"); }
        }

        public void RemovedFromUI() {}

        #endregion

        #region ICommand Members

        public Guid Category
        {
            get { return Common.GUID_HELPCOMMANDCATEGORY; }
        }

        public string[] BatchCommand
        {
            get { return BATCH_COMMAND; }
        }

        #endregion
    }

    /// <summary>
    /// Same structure again for the search view, invoked in batch mode as "help search".
    /// </summary>
    [TypeGuid("{91993a5c-588e-4552-a45e-a4d8a8e1b850}")]
    [AssociatedOnlineHelpTopicAttribute("elrevia.chm::/_cds_cmd_search.htm")]
    [AssociatedOnlineHelpTopicAttribute("core.Onlinehelp.help.chm::/search.htm")]
    public class HelpSearchCommand : IStandardCommand
    {
        private static readonly string[] BATCH_COMMAND = new string[] { "help", "search" };

        #region ICommand Members

        public string[] CreateBatchArguments()
        {
            return new string[0];
        }

        public string ToolTipText
        {
            get { return Name; }
        }

        public bool IsVisible(bool bContextMenu)
        {
            return !bContextMenu;
        }

        public System.Drawing.Icon LargeIcon
        {
            get { return SmallIcon; }
        }

        public string Description
        {
            get { return Resources.HelpSearchCommand_Description; }
        }

        public string Name
        {
            get { return Resources.HelpSearchCommand_Name; }
        }

        public bool Enabled
        {
            get { return true; }
        }

        /// <summary>
        /// Same argument rule as the other two commands; an empty array calls ShowSearch on a newly
        /// created service.
        /// </summary>
        public void ExecuteBatch(string[] arguments)
        {
            if (arguments == null)
                throw new ArgumentNullException("arguments");
            if (arguments.Length != 0)
                throw new BatchTooManyArgumentsException(BatchCommand, arguments.Length, 0);

            Common.CreateOnlineHelpService().ShowSearch();
        }

        #endregion

        #region IUISink Members

        public void AddedToUI() {}

        public System.Drawing.Icon SmallIcon
        {
            get { return ((IEngine)APEnvironment.Engine).ResourceManager.GetIcon(GetType(), "PELTELOR.ElreVia.OnlineHelp.Resources.SearchSmall.ico"); }
        }

        public void RemovedFromUI() {}

        #endregion

        #region ICommand Members

        public Guid Category
        {
            get { return Common.GUID_HELPCOMMANDCATEGORY; }
        }

        public string[] BatchCommand
        {
            get { return BATCH_COMMAND; }
        }

        #endregion
    }
}
