// Stand-in for the IDE host framework: the message storage (the messages of the message view).
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.Core.Messages
{
    public delegate void MessageAddedEventHandler(IMessageCategory category, IMessage message);

    public interface IMessageStorage
    {
        event MessageAddedEventHandler MessageAdded;
        void AddMessage(IMessageCategory category, IMessage message);
    }

    public delegate void MessagesClearedEventHandler(IMessageCategory category);

    public interface IMessageStorage3 : IMessageStorage
    {
        event MessagesClearedEventHandler MessagesCleared;
        IMessageCategory[] GetMessageCategories();
        IMessage[] GetMessages(IMessageCategory category);
        void ClearMessages(IMessageCategory category);
    }

    [TypeGuid("{4B0E6F0C-3C38-4E62-9B3F-5E3C2A5B7C11}")]
    [SystemInterface("PELTELOR.ElreVia.Core.Messages.IMessageStorage")]
    class MessageStorage : IMessageStorage3
    {
        readonly Dictionary<IMessageCategory, List<IMessage>> _messages = new Dictionary<IMessageCategory, List<IMessage>>();

        public event MessageAddedEventHandler MessageAdded;
        public event MessagesClearedEventHandler MessagesCleared;

        public void AddMessage(IMessageCategory category, IMessage message)
        {
            lock (_messages)
            {
                if (!_messages.TryGetValue(category, out var list)) _messages[category] = list = new List<IMessage>();
                list.Add(message);
            }
            MessageAdded?.Invoke(category, message);
        }

        public IMessageCategory[] GetMessageCategories() { lock (_messages) return _messages.Keys.ToArray(); }

        public IMessage[] GetMessages(IMessageCategory category) { lock (_messages) return _messages.TryGetValue(category, out var list) ? list.ToArray() : new IMessage[0]; }

        public void ClearMessages(IMessageCategory category)
        {
            lock (_messages) _messages.Remove(category);
            MessagesCleared?.Invoke(category);
        }
    }
}
