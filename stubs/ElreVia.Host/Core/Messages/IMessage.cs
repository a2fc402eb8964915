// Stand-in for the IDE host framework: messages, their categories and severities.
namespace PELTELOR.ElreVia.Core.Messages
{
    public enum Severity { Trace, Information, Warning, Error, FatalError }

    public interface IMessage
    {
        string Text { get; }
        Severity Severity { get; }
    }

    public interface IMessage4 : IMessage
    {
        string Prefix { get; }
        int? Number { get; }
    }

    public interface IMessageCategory
    {
        string Text { get; }
    }
}
