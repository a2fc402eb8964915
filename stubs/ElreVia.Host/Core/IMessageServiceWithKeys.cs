// Stand-in for the IDE host framework: the message service whose messages carry a key (the engine's service).
namespace PELTELOR.ElreVia.Core
{
    public interface IMessageServiceWithKeys : Messages.IMessageService
    {
    }
}
