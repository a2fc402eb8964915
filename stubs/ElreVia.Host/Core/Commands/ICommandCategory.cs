// Stand-in for the IDE host framework: command categories and the errors of a command's batch form.
using System;

namespace PELTELOR.ElreVia.Core.Commands
{
    public interface ICommandCategory
    {
        string Text { get; }
        string Description { get; }
    }

    public class BatchTooManyArgumentsException : ArgumentException
    {
        public BatchTooManyArgumentsException(string[] batchCommand, int nArguments, int nMaxArguments)
            : base($"The command '{string.Join(" ", batchCommand)}' takes at most {nMaxArguments} argument(s), not {nArguments}.") { }
    }

    /// <summary>The command needs the user interface and cannot run in batch mode.</summary>
    public class BatchInteractiveException : InvalidOperationException
    {
        public BatchInteractiveException(string[] batchCommand)
            : base($"The command '{string.Join(" ", batchCommand)}' can only be run interactively.") { }
    }
}
