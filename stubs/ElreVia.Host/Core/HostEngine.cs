// Stand-in for the IDE host framework: the engine. It opens the project and library files named on the
// command line (the first becomes the primary project) and saves those the run changed when it shuts down.
// In the no-UI mode it runs the command line's --executecommand="<batch command> <args>" through the
// registered command's batch form, if the command is enabled.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Views;

namespace PELTELOR.ElreVia.Core
{
    [TypeGuid("{0D6B1C64-5E7A-4E0B-8F7B-2B7E5D1C9A30}")]
    [SystemInterface("PELTELOR.ElreVia.Core.IEngine")]
    class HostEngine : IEngine11
    {
        SynchronizationContext _primaryContext;
        Thread _primaryThread;
        CommandLine _cmdLine;
        List<IStandardCommand> _commands;
        readonly List<IProject> _commandLineProjects = new List<IProject>();
        bool _bShutdown;

        public IFrame Frame { get; set; }
        public event EngineExitingEventHandler Exiting;
        public IOEMCustomization OEMCustomization { get; } = new OEMCustomization();
        public IResourceManager ResourceManager { get; } = new HostResourceManager();
        public Desktop.IEditorManager EditorManager { get; } = new Desktop.HostEditorManager();
        public IProjectManager Projects { get; } = new HostProjectManager();
        public ICommandManager CommandManager => new HostCommandManager(() => Commands);
        int _nLengthyOperations;
        public bool LengthyOperationIsActive => _nLengthyOperations > 0;
        public Objects.IProgressCallback StartLengthyOperation() { _nLengthyOperations++; return new HostProgressCallback(this); }
        internal void EndLengthyOperation(HostProgressCallback progress) { if (_nLengthyOperations > 0) _nLengthyOperations--; }
        internal IMessageService MessageService { get; private set; } = new MessageBoxMessageService();
        public ICommandLineManager CommandLineManager { get; private set; }

        internal IEnumerable<IStandardCommand> Commands => _commands ?? (_commands = ComponentManager.Singleton.CreateInstances<IStandardCommand>().ToList());

        public void Initialize() => Initialize(null, null, null);

        public void Initialize(IList<ICommandLineSwitchDescription> switches, IList<ICommandLineOptionDescription> options, string[] args)
        {
            _primaryThread = Thread.CurrentThread;
            _primaryContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            _cmdLine = args == null ? new CommandLine() : new CommandLine(args);
            CommandLineManager = new HostCommandLineManager(_cmdLine, (options ?? new ICommandLineOptionDescription[0]).Concat(ComponentManager.Singleton.CreateInstances<ICommandLineOptionDescription>()));
            // A named file that does not exist is left to the command-line manager's report (in the window).
            foreach (var stPath in _cmdLine.Subjects.Where(s => System.IO.File.Exists(s) && Regex.IsMatch(s, @"\.(project|library)$", RegexOptions.IgnoreCase)))
                _commandLineProjects.Add(((HostProjectManager)Projects).OpenFromCommandLine(System.IO.Path.GetFullPath(stPath)));
        }

        public void SetMessageService(IMessageService messageService) => MessageService = messageService;

        public object InvokeInPrimaryThread(Delegate method, object[] args, bool bAsync)
        {
            object result = null;
            if (!bAsync && Thread.CurrentThread == _primaryThread)
                result = method.DynamicInvoke(args);
            else if (bAsync)
                _primaryContext.Post(_ => method.DynamicInvoke(args), null);
            else
                _primaryContext.Send(_ => result = method.DynamicInvoke(args), null);
            return result;
        }

        public void ReportConsoleReady()
        {
            var stCommandLine = _cmdLine.GetOptionValue("executecommand");
            if (stCommandLine == null) return;
            var words = Regex.Matches(stCommandLine, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
            var command = Commands.Where(c => c.BatchCommand.Length <= words.Length &&
                    c.BatchCommand.Select((w, i) => string.Equals(w, words[i], StringComparison.OrdinalIgnoreCase)).All(b => b))
                .OrderByDescending(c => c.BatchCommand.Length).FirstOrDefault();
            if (command == null)
                throw new ArgumentException($"Unknown command: {stCommandLine}");
            // As the frame's menu greys out a disabled command.
            if (!command.Enabled)
                throw new InvalidOperationException($"The command '{string.Join(" ", command.BatchCommand)}' is disabled.");
            command.ExecuteBatch(words.Skip(command.BatchCommand.Length).ToArray());
        }

        /// <summary>This host has no compiler that keeps language models: nothing is recompiled.</summary>
        public void UpdateLanguageModel(int nProjectHandle, Guid objectGuid) { }

        public void Shutdown()
        {
            if (_bShutdown) return;
            _bShutdown = true;
            foreach (var project in _commandLineProjects.Where(p => Projects.Projects.Contains(p) && SystemInstances.ObjectManager.GetUndoManager(p.Handle).Dirty))
                project.Save();
            Exiting?.Invoke();
            if (Frame != null && !Frame.Form.IsDisposed)
                Frame.Form.Dispose();
        }
    }
}
