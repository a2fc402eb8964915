// Stand-in for the IDE host framework: checks the command line against the known descriptions.
using System.Collections.Generic;

namespace PELTELOR.ElreVia.Core.Commands
{
    public interface ICommandLineManager
    {
        /// <summary>Reads the command line; returns its errors (subjects that are no file or folder, invalid
        /// option values, missing mandatory options), or null when there is none.</summary>
        IList<string> CreateCommandLineInfoCache();
        /// <summary>The value of that option on the command line, or null.</summary>
        string GetOption(string stOption);
        bool HasSwitch(string stSwitch);
    }
}
