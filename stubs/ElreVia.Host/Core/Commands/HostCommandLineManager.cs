// Stand-in for the IDE host framework: checks the command line against the option descriptions.
using System;
using System.Collections.Generic;
using System.IO;

namespace PELTELOR.ElreVia.Core.Commands
{
    class HostCommandLineManager : ICommandLineManager
    {
        readonly CommandLine _cmdLine;
        readonly IEnumerable<ICommandLineOptionDescription> _options;

        internal HostCommandLineManager(CommandLine cmdLine, IEnumerable<ICommandLineOptionDescription> options)
        {
            _cmdLine = cmdLine;
            _options = options;
        }

        public string GetOption(string stOption) => _cmdLine.GetOptionValue(stOption);
        public bool HasSwitch(string stSwitch) => _cmdLine.ContainsSwitch(stSwitch);

        public IList<string> CreateCommandLineInfoCache()
        {
            var errors = new List<string>();
            foreach (var stSubject in _cmdLine.Subjects)
                if (!File.Exists(stSubject) && !Directory.Exists(stSubject))
                    errors.Add($"The file or folder '{stSubject}' does not exist.");
            foreach (var option in _options)
            {
                var stValue = _cmdLine.GetOptionValue(option.CmdName);
                try
                {
                    if (stValue != null) option.Check(stValue);
                    else if (option.Mandatory) errors.Add($"The option --{option.CmdName} is missing.");
                }
                catch (Exception ex) { errors.Add($"--{option.CmdName}: {ex.Message}"); }
            }
            return errors.Count == 0 ? null : errors;
        }
    }
}
