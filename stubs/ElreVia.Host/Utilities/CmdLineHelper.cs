// Stand-in for the IDE host framework: command-line checks made before the start.
using System;
using PELTELOR.ElreVia.Core;

namespace PELTELOR.ElreVia.Utilities
{
    public static class CmdLineHelper
    {
        /// <summary>The "handleurl" option must be the first argument; returns the error message, or null.</summary>
        public static string CheckPositionOfHandleUrl(CommandLine cmdLine)
        {
            int nIndex = Array.FindIndex(cmdLine.Arguments, a => a.TrimStart('-', '/').StartsWith("handleurl=", StringComparison.OrdinalIgnoreCase));
            return nIndex > 0 ? "The option --handleurl must be the first argument on the command line." : null;
        }
    }
}
