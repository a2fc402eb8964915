// Stand-in for the IDE host framework: the parsed command line. "--name=value" (also "-" or "/") is an
// option, "--name" a switch, anything else a subject. Names are compared without case.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELTELOR.ElreVia.Core
{
    public class CommandLine
    {
        readonly List<KeyValuePair<string, string>> _options = new List<KeyValuePair<string, string>>();
        readonly List<string> _switches = new List<string>();
        readonly List<string> _subjects = new List<string>();

        public CommandLine() : this(Environment.GetCommandLineArgs().Skip(1).ToArray()) { }

        public CommandLine(string[] args)
        {
            Arguments = args;
            foreach (var arg in args)
            {
                int nStart = arg.StartsWith("--") ? 2 : arg.StartsWith("-") || arg.StartsWith("/") ? 1 : 0;
                int nSep = arg.IndexOf('=');
                string stName = nSep < 0 ? arg.Substring(nStart) : arg.Substring(nStart, Math.Max(0, nSep - nStart));
                // On Linux a path starts with '/' too: a name holding a '/' is a subject.
                if (nStart == 0 || stName.Length == 0 || stName.Contains('/'))
                    _subjects.Add(arg);
                else if (nSep < 0)
                    _switches.Add(stName);
                else
                    _options.Add(new KeyValuePair<string, string>(stName, arg.Substring(nSep + 1)));
            }
        }

        public string[] Arguments { get; }
        public string[] Options => _options.Select(o => o.Key).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        public string[] Switches => _switches.ToArray();
        public string[] Subjects => _subjects.ToArray();

        public bool ContainsSwitch(string stSwitch) => _switches.Contains(stSwitch, StringComparer.OrdinalIgnoreCase);

        public string GetOptionValue(string stOption) =>
            _options.Where(o => string.Equals(o.Key, stOption, StringComparison.OrdinalIgnoreCase)).Select(o => o.Value).FirstOrDefault();
    }
}
