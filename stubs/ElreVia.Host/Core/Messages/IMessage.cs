// Stand-in for the IDE host framework: messages, their categories and severities.
namespace PELTELOR.ElreVia.Core.Messages
{
    public enum Severity { Trace, Information, Warning, Error, FatalError }

    public interface IMessage
    {
        string Text { get; }
        Severity Severity { get; }
        /// <summary>The source position: the object (Guid.Empty for none) and the position in it.</summary>
        int ProjectHandle { get; }
        System.Guid ObjectGuid { get; }
        long Position { get; }
    }

    public interface IMessage4 : IMessage
    {
        string Prefix { get; }
        int? Number { get; }
        /// <summary>The column in the line that Position names.</summary>
        int PositionOffset { get; }
    }

    public interface IMessageCategory
    {
        string Text { get; }
    }
}
