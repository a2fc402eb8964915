/*
 * Defines four message-view commands and the category that groups three of them. The first command
 * opens the message view and activates it. The other three jump to the source position of the
 * selected message or move the selection to the next or previous message. Every command reads its
 * texts from the engine's resource manager on each access and accepts no batch arguments. In batch
 * mode a command refuses to run when the engine has no frame. The three navigation commands take
 * their Enabled state from the view that Common.TheMessageView finds.
 */
namespace PELTELOR.ElreVia.MessageView {
	using System;

	using PELTELOR.ElreVia.Core.Components;
	using PELTELOR.ElreVia.Core.Commands;

	#region ViewMessagesCommand
	/// <summary>
	/// Opens the message view and makes it the frame's active view. It appears in menus and
	/// toolbars but never in a context menu, and it is always enabled.
	/// </summary>
	[TypeGuid("{AC4E98FE-8FF9-4055-8002-93A451800BAC}")]
	[Core.OnlineHelp.AssociatedOnlineHelpTopic("elrevia.chm::/_cds_cmd_messages.htm")]
	[Core.OnlineHelp.AssociatedOnlineHelpTopic("core.MessageView.View.chm::/Messages.htm")]
	public class ViewMessagesCommand : IStandardCommand {
		#region private fields

		/// <summary>
		/// This is the category that Category returns; unlike the three navigation commands, this
		/// command is not placed in MessageViewCommandCategory.
		/// </summary>
		private static readonly Guid GUID_VIEWCOMMANDCATEGORY = new Guid("{7550CC92-8A35-4635-A6A8-7B1882215928}");
		/// <summary>
		/// Batch keyword sequence; BatchCommand returns this one static array itself, so every
		/// instance shares the same array.
		/// </summary>
		private static readonly string[] BATCH_COMMAND = new string[] { "view", "messages" };

		#endregion

		#region ICommand Members

		public string[] CreateBatchArguments() {
			// Produces no arguments, which matches ExecuteBatch, since that method rejects any
			// non-empty argument array.
			return new string[0];
		}

		public string ToolTipText {
			get {
				return Name;
			}
		}

		public bool IsVisible(bool bContextMenu) {
			// A false result keeps the command out of context menus; in every other place it is
			// visible.
			return bContextMenu == false;	// not in context menu
		}

		public bool Enabled {
			get {
				return true;
			}
		}

		public void ExecuteBatch(string[] arguments) {
			// The checks run in this order: null arguments, then any argument count above zero
			// (reported against an expected count of 0), then a missing frame, which means there
			// is no interactive window to open the view in.
			if (null == arguments) {
				throw new System.ArgumentNullException("arguments");
			}

			if (arguments.Length != 0) {
				throw new BatchTooManyArgumentsException(BatchCommand, arguments.Length, 0);
			}

			if (APEnvironment.Engine.Frame == null) {
				throw new BatchInteractiveException(BatchCommand);
			}

			// OpenView receives the view factory's type GUID and no further data. The view is
			// activated only when one is returned, so a null result leaves the active view
			// unchanged.
			Core.Views.IView view = APEnvironment.Engine.Frame.OpenView(MessageViewFactory.TypeGuid, null);
			if (view != null) {
				APEnvironment.Engine.Frame.ActiveView = view;
			}
		}

		public void AddedToUI() {
		}

		public void RemovedFromUI() {
		}

		public Guid Category {
			get { 
				return GUID_VIEWCOMMANDCATEGORY;
			}
		}

		public System.Drawing.Icon LargeIcon {
			get { 
				// Both icon sizes use the same resource icon.
				return SmallIcon;
			}
		}

		public string Description {
			get { 
				// The text is looked up on every read instead of being cached, so it always
				// follows the resource manager's current strings.
				return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "MessageView_Description");
			}
		}

		public string Name {
			get { 
				return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "MessageView_Caption");
			}
		}

		public System.Drawing.Icon SmallIcon {
			get { 
				return APEnvironment.Engine.ResourceManager.GetIcon(GetType(), "PELTELOR.ElreVia.MessageView.Resources.MessageViewSmall.ico");
			}
		}

		public string[] BatchCommand {
			get { 
				return BATCH_COMMAND;
			}
		}

		#endregion
	}
	#endregion

	#region GoToSourcePositionCommand

	/// <summary>
	/// Command to go to the occurence in the source code.
	/// In a context menu, the command is only visible if
	/// the MessageView is focused.
	/// </summary>
	[TypeGuid("{15D4C1AB-A1F4-44f4-BB71-A46B8B7355DB}")]
	[Core.OnlineHelp.AssociatedOnlineHelpTopic("elrevia.chm::/_cds_cmd_go_to_source_position.htm")]
	[Core.OnlineHelp.AssociatedOnlineHelpTopic("core.MessageView.MessageView.chm::/go_to_source_position.htm")]
	public class GoToSourcePositionCommand : IStandardCommand {
		#region private fields

		/// <summary>
		/// Batch keyword sequence, shared by all instances and returned as is by BatchCommand.
		/// </summary>
		private static readonly string[] BATCH_COMMAND = new string[] { "messages", "gotosourcepos" };
		
		#endregion

		#region ICommand Members

		public string[] CreateBatchArguments()
		{
			return new string[0];
		}

		public string ToolTipText {
			get { return Name; }
		}

		/// <summary>
		/// <see cref="PELTELOR.ElreVia.Core.Commands.ICommand.IsVisible"/>
		/// </summary>
		public bool IsVisible(bool bContextMenu) {
			if (!bContextMenu) return true;

			return Common.IsMessageViewFocused;
		}

		public System.Drawing.Icon LargeIcon {
			get { return this.SmallIcon; }
		}

		public string Description {
			get { return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "GoToSourcePositionCommand_Description"); }
		}

		public string Name {
			get { return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "GoToSourcePositionCommand_Name"); }
		}

		public bool Enabled {
			get {
				// Disabled while no message view is open. Otherwise the first message view in the
				// frame decides, through CanGotoSourcePosition.
				MessageView theMessageView = Common.TheMessageView;
				if (theMessageView == null) return false;

				return theMessageView.CanGotoSourcePosition();
			}
		}

		public void ExecuteBatch(string[] arguments) {
			if (null == arguments) {
				throw new System.ArgumentNullException("arguments");
			}

			if (arguments.Length != 0) {
				throw new BatchTooManyArgumentsException(this.BatchCommand, arguments.Length, 0);
			}

			if (APEnvironment.Engine.Frame == null) {
				throw new BatchInteractiveException(this.BatchCommand);
			}

			// Batch execution gets its view from OpenView rather than Common.TheMessageView. If
			// the result is null or not a MessageView, the as-cast yields null and nothing
			// happens. Unlike ViewMessagesCommand, it does not make the view active.
			MessageView theMessageView = APEnvironment.Engine.Frame.OpenView(MessageViewFactory.TypeGuid, null) as MessageView;
			if (theMessageView != null) {
				theMessageView.GotoSourcePosition();
			}
		}

		public void AddedToUI() {
		}

		/// <summary>
		/// <see cref="PELTELOR.ElreVia.Core.Commands.ICommand.SmallIcon"/>
		/// </summary>
		public System.Drawing.Icon SmallIcon {
			// Has no icon, and LargeIcon returns this same null.
			get { return null; }
		}

		public void RemovedFromUI() {
		}

		/// <summary>
		/// <see cref="Core.Commands.ICommand.Category"/>
		/// </summary>
		public Guid Category {
			// The GUID comes from the TypeGuid attribute on MessageViewCommandCategory, so all
			// three navigation commands report the same category.
			get { return MessageViewCommandCategory.Guid; }
		}

		public string[] BatchCommand {
			get { return BATCH_COMMAND; }
		}

		#endregion
	}

	#endregion

	#region NextMessageCommand

	/// <summary>
	/// Command to select the next message.
	/// In a context menu, the command is only visible if
	/// the MessageView is focused.
	/// </summary>
	[TypeGuid("{126CBD4C-05DA-4ac8-94E8-8B6F8BFF23A7}")]
	[Core.OnlineHelp.AssociatedOnlineHelpTopic("elrevia.chm::/_cds_cmd_next_message.htm")]
	[Core.OnlineHelp.AssociatedOnlineHelpTopic("core.MessageView.MessageView.chm::/next_message.htm")]
	public class NextMessageCommand : IStandardCommand {
		#region private fields

		/// <summary>
		/// Batch keyword sequence, shared by all instances and returned as is by BatchCommand.
		/// </summary>
		private static readonly string[] BATCH_COMMAND = new string[] { "messages", "next" };

		#endregion

		public string[] CreateBatchArguments()
		{
			return new string[0];
		}

		public string ToolTipText {
			get { return Name; }
		}

		/// <summary>
		/// <see cref="PELTELOR.ElreVia.Core.Commands.ICommand.IsVisible"/>
		/// </summary>
		public bool IsVisible(bool bContextMenu) {
			if (!bContextMenu) return true;

			return Common.IsMessageViewFocused;
		}

		public System.Drawing.Icon LargeIcon {
			get { return null; }
		}

		public string Description {
			get { return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "NextMessageCommand_Description"); }
		}

		public string Name {
			get { return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "NextMessageCommand_Name"); }
		}

		public bool Enabled {
			get {
				MessageView theMessageView = Common.TheMessageView;
				if (theMessageView == null) return false;

				// With a message view open, CanNextMessage on the first such view decides; with
				// none open the command is disabled.
				return theMessageView.CanNextMessage();
			}
		}

		public void ExecuteBatch(string[] arguments) {
			if (null == arguments) {
				throw new System.ArgumentNullException("arguments");
			}

			if (arguments.Length != 0) {
				throw new BatchTooManyArgumentsException(this.BatchCommand, arguments.Length, 0);
			}

			if (APEnvironment.Engine.Frame == null) {
				throw new BatchInteractiveException(this.BatchCommand);
			}

			// OpenView supplies the view. A null result, or a view that is not a MessageView,
			// skips the move without raising an error.
			MessageView theMessageView = APEnvironment.Engine.Frame.OpenView(MessageViewFactory.TypeGuid, null) as MessageView;
			if (theMessageView != null) {
				theMessageView.NextMessage();
			}
		}

		public void AddedToUI() {
		}

		/// <summary>
		/// <see cref="PELTELOR.ElreVia.Core.Commands.ICommand.SmallIcon"/>
		/// </summary>
		public System.Drawing.Icon SmallIcon {
			get { return null; }
		}

		public void RemovedFromUI() {
		}

		/// <summary>
		/// <see cref="Core.Commands.ICommand.Category"/>
		/// </summary>
		public Guid Category {
			get { return MessageViewCommandCategory.Guid; }
		}

		public string[] BatchCommand {
			get { return BATCH_COMMAND; }
		}
	}

	#endregion

	#region PrevMessageCommand

	/// <summary>
	/// Command to move the selection to the previous message.
	/// In a context menu, the command is only visible if
	/// the MessageView is focused.
	/// </summary>
	[TypeGuid("{213CEE13-E457-468b-9313-4279FC8E7134}")]
	[Core.OnlineHelp.AssociatedOnlineHelpTopic("elrevia.chm::/_cds_cmd_previous_message.htm")]
	[Core.OnlineHelp.AssociatedOnlineHelpTopic("core.MessageView.MessageView.chm::/previous_message.htm")]
	public class PrevMessageCommand : IStandardCommand {
		#region private fields

		/// <summary>
		/// Batch keyword sequence, shared by all instances and returned as is by BatchCommand.
		/// </summary>
		private static readonly string[] BATCH_COMMAND = new string[] { "messages", "prev" };
		
		#endregion

		#region ICommand Members

		public string[] CreateBatchArguments() {
			return new string[0];
		}

		public string ToolTipText {
			get { return Name; }
		}

		/// <summary>
		/// <see cref="PELTELOR.ElreVia.Core.Commands.ICommand.IsVisible"/>
		/// </summary>
		public bool IsVisible(bool bContextMenu) {
			if (!bContextMenu) return true;

			return Common.IsMessageViewFocused;
		}

		public System.Drawing.Icon LargeIcon {
			get { return null; }
		}

		public string Description {
			get { return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "PrevMessageCommand_Description"); }
		}

		public string Name {
			get { return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "PrevMessageCommand_Name"); }
		}

		public bool Enabled {
			get {
				MessageView theMessageView = Common.TheMessageView;
				if (theMessageView == null) return false;

				// With a message view open, CanPrevMessage on the first such view decides; with
				// none open the command is disabled.
				return theMessageView.CanPrevMessage();
			}
		}

		public void ExecuteBatch(string[] arguments) {
			if (null == arguments) {
				throw new System.ArgumentNullException("arguments");
			}

			if (arguments.Length != 0) {
				throw new BatchTooManyArgumentsException(this.BatchCommand, arguments.Length, 0);
			}

			if (APEnvironment.Engine.Frame == null) {
				throw new BatchInteractiveException(this.BatchCommand);
			}

			// OpenView supplies the view. A null result, or a view that is not a MessageView,
			// skips the move without raising an error.
			MessageView theMessageView = APEnvironment.Engine.Frame.OpenView(MessageViewFactory.TypeGuid, null) as MessageView;
			if (theMessageView != null) {
				theMessageView.PrevMessage();
			}
		}

		public void AddedToUI() {
		}
		
		/// <summary>
		/// <see cref="PELTELOR.ElreVia.Core.Commands.ICommand.SmallIcon"/>
		/// </summary>
		public System.Drawing.Icon SmallIcon {
			get { return null; }
		}

		public void RemovedFromUI() {
		}
		
		/// <summary>
		/// <see cref="Core.Commands.ICommand.Category"/>
		/// </summary>
		public Guid Category {
			get { return MessageViewCommandCategory.Guid; }
		}

		public string[] BatchCommand {
			get { return BATCH_COMMAND; }
		}

		#endregion
	}

	#endregion

	#region MessageViewCommandCategory

	/// <summary>
	/// This command category is used for internal commands of the MessageView.
	/// </summary>
	[TypeGuid("{6D26A0CC-3BFD-4dc8-9DF0-7617B5FE4001}")]
	public class MessageViewCommandCategory : ICommandCategory {
		#region ICommandCategory Members

		public string Description
		{
			get { return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "MessageViewCommandCategory_Description"); }
		}

		public string Text {
			get { return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "MessageViewCommandCategory_Name"); }
		}

		#endregion

		#region static properties

		public static Guid Guid {
			get {
				// Reads the class's own TypeGuid attribute by reflection on every access, so the
				// value always matches the attribute above. Index 0 is safe because the attribute
				// is present on this class.
				return ((TypeGuidAttribute)typeof(MessageViewCommandCategory).GetCustomAttributes(typeof(TypeGuidAttribute), false)[0]).Guid;
			}
		}

		#endregion
	}
	#endregion
}
