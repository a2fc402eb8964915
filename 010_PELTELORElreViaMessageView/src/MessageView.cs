namespace PELTELOR.ElreVia.MessageView {
	using System;
	using System.Windows.Forms;

	using PELTELOR.ElreVia.Core.Components;
	using PELTELOR.ElreVia.Core.Messages;
	using PELTELOR.ElreVia.Core.Views;

	#region MessageViewFactory
	/// <summary>
	/// The frame creates the message view through this factory, found by its type GUID.
	/// </summary>
	[TypeGuid("{2C6E4B1D-9A37-4F85-B0D3-6E8A1C5F7B92}")]
	public class MessageViewFactory : IViewFactory {
		public static Guid TypeGuid {
			get { return TypeGuidAttribute.FromType(typeof(MessageViewFactory)).Guid; }
		}

		public IView Create(string stParameters) {
			return new MessageView();
		}
	}
	#endregion

	#region MessageView
	/// <summary>
	/// Lists the messages of the message storage, in the order they were added, and moves through them.
	/// </summary>
	public class MessageView : UserControl, IView {
		private readonly ListView _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };

		public MessageView() {
			_list.Columns.Add(APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "MessageView_Column_Description"), 400);
			_list.Columns.Add(APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "MessageView_Column_Position"), 100);
			_list.DoubleClick += (s, e) => GotoSourcePosition();
			Controls.Add(_list);
			AddAll();
			APEnvironment.MessageStorage.MessageAdded += OnMessageAdded;
			APEnvironment.MessageStorage.MessagesCleared += OnMessagesCleared;
		}

		protected override void Dispose(bool disposing) {
			if (disposing) {
				APEnvironment.MessageStorage.MessageAdded -= OnMessageAdded;
				APEnvironment.MessageStorage.MessagesCleared -= OnMessagesCleared;
			}
			base.Dispose(disposing);
		}

		public Control Control {
			get { return this; }
		}

		public string Caption {
			get { return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "MessageView_Caption"); }
		}

		/// <summary>
		/// Lists every message of every category of the message storage.
		/// </summary>
		private void AddAll() {
			foreach (IMessageCategory category in APEnvironment.MessageStorage.GetMessageCategories()) {
				foreach (IMessage message in APEnvironment.MessageStorage.GetMessages(category)) {
					Add(message);
				}
			}
		}

		private void Add(IMessage message) {
			ListViewItem item = new ListViewItem(new string[] { message.Text, message.ObjectGuid == Guid.Empty ? string.Empty : message.Position.ToString() });
			item.Tag = message;
			_list.Items.Add(item);
		}

		private void OnMessageAdded(IMessageCategory category, IMessage message) {
			if (InvokeRequired) {
				BeginInvoke(new MessageAddedEventHandler(OnMessageAdded), category, message);
				return;
			}
			Add(message);
		}

		private void OnMessagesCleared(IMessageCategory category) {
			if (InvokeRequired) {
				BeginInvoke(new MessagesClearedEventHandler(OnMessagesCleared), category);
				return;
			}
			_list.Items.Clear();
			AddAll();
		}

		private int SelectedIndex {
			get { return _list.SelectedIndices.Count == 0 ? -1 : _list.SelectedIndices[0]; }
		}

		private void Select(int nIndex) {
			_list.SelectedIndices.Clear();
			_list.Items[nIndex].Selected = true;
			_list.Items[nIndex].Focused = true;
			_list.EnsureVisible(nIndex);
		}

		/// <summary>
		/// Only a selected message that names an object has a source position.
		/// </summary>
		public bool CanGotoSourcePosition() {
			return SelectedIndex >= 0 && ((IMessage)_list.Items[SelectedIndex].Tag).ObjectGuid != Guid.Empty;
		}

		public void GotoSourcePosition() {
			if (!CanGotoSourcePosition()) return;
			IMessage message = (IMessage)_list.Items[SelectedIndex].Tag;
			APEnvironment.Engine.Frame.OpenEditorView(message.ProjectHandle, message.ObjectGuid, message.Position);
		}

		/// <summary>
		/// Without a selection, the next message is the first one.
		/// </summary>
		public bool CanNextMessage() {
			return SelectedIndex < _list.Items.Count - 1;
		}

		public void NextMessage() {
			if (CanNextMessage()) Select(SelectedIndex + 1);
		}

		/// <summary>
		/// Without a selection, the previous message is the last one.
		/// </summary>
		public bool CanPrevMessage() {
			return _list.Items.Count > 0 && SelectedIndex != 0;
		}

		public void PrevMessage() {
			if (CanPrevMessage()) Select(SelectedIndex < 0 ? _list.Items.Count - 1 : SelectedIndex - 1);
		}
	}
	#endregion
}
