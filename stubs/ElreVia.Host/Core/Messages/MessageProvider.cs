// Stand-in for the IDE host framework: a message text with the file or object it is about.
namespace PELTELOR.ElreVia.Core.Messages
{
    public class MessageProvider
    {
        public MessageProvider(string stMessage) : this(stMessage, null) { }
        public MessageProvider(string stMessage, string stSource) { Message = stMessage; Source = stSource; }
        public string Message { get; }
        public string Source { get; }
    }
}
