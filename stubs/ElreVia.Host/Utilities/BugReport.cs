// Stand-in for the IDE host framework: the crash report, written as a text file into the temp folder.
using System;
using System.IO;
using System.Linq;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.Utilities
{
    public class BugReport : IDisposable
    {
        readonly Exception _exception;
        readonly ComponentManager _componentManager;
        string _stComment = string.Empty;

        public BugReport(Exception exception, ComponentManager componentManager)
        {
            _exception = exception;
            _componentManager = componentManager;
        }

        public string Text =>
            $"{DateTime.Now:u}{Environment.NewLine}Profile: {_componentManager?.ActiveProfileName}{Environment.NewLine}" +
            $"Plug-ins: {string.Join(", ", _componentManager?.PlugInCache?.ActivePlugIns.Select(p => p.Title) ?? new string[0])}{Environment.NewLine}" +
            $"{_stComment}{Environment.NewLine}{_exception}";

        public void SetOptions(string stComment, bool bIncludeProject, bool bIncludeLogs) => _stComment = stComment ?? string.Empty;

        /// <summary>Writes the report; with bSilent the file name goes to standard error instead of a message box.</summary>
        public void Process(bool bSilent)
        {
            var stFolder = Path.Combine(Path.GetTempPath(), "ElreVia", "CrashReports");
            Directory.CreateDirectory(stFolder);
            var stFile = Path.Combine(stFolder, $"CrashReport_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            File.WriteAllText(stFile, Text);
            if (bSilent)
                Console.Error.WriteLine("Crash report saved: " + stFile);
            else
                System.Windows.Forms.MessageBox.Show("Crash report saved: " + stFile, "ELREVIA");
        }

        public void Dispose() { }
    }
}
