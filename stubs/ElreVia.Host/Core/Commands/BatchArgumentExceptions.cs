// Stand-in for the IDE host framework: the errors of a command's batch form for missing and invalid arguments.
using System;

namespace PELTELOR.ElreVia.Core.Commands
{
    public class BatchTooFewArgumentsException : ArgumentException
    {
        public BatchTooFewArgumentsException(string[] batchCommand, int nArguments, int nMinArguments)
            : base($"The command '{string.Join(" ", batchCommand)}' takes at least {nMinArguments} argument(s), not {nArguments}.") { }
    }

    public class BatchInvalidArgumentException : ArgumentException
    {
        public BatchInvalidArgumentException(string[] batchCommand, string stArgument, string stReason)
            : base($"The command '{string.Join(" ", batchCommand)}' cannot take the argument '{stArgument}': {stReason}") { }
    }
}
