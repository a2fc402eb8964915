// Stand-in for the IDE host framework: the message storage (the messages of the message view).
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.Core.Messages
{
    public delegate void MessageAddedEventHandler(IMessageCategory category, IMessage message);

    public interface IMessageStorage
    {
        event MessageAddedEventHandler MessageAdded;
        void AddMessage(IMessageCategory category, IMessage message);
    }

    [TypeGuid("{4B0E6F0C-3C38-4E62-9B3F-5E3C2A5B7C11}")]
    [SystemInterface("PELTELOR.ElreVia.Core.Messages.IMessageStorage")]
    class MessageStorage : IMessageStorage
    {
        public event MessageAddedEventHandler MessageAdded;

        public void AddMessage(IMessageCategory category, IMessage message) => MessageAdded?.Invoke(category, message);
    }
}
