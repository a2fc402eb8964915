// Stand-in for the IDE host framework: the engine interfaces (later versions extend the earlier ones).
using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Views;

namespace PELTELOR.ElreVia.Core
{
    public delegate void EngineExitingEventHandler();

    public interface IEngine
    {
        IFrame Frame { get; set; }
        IOEMCustomization OEMCustomization { get; }
        IResourceManager ResourceManager { get; }
        Desktop.IEditorManager EditorManager { get; }
        IProjectManager Projects { get; }
        ICommandManager CommandManager { get; }
        Objects.IProgressCallback StartLengthyOperation();
        bool LengthyOperationIsActive { get; }
        void Initialize();
        void Shutdown();
        /// <summary>Raised when the engine shuts down.</summary>
        event EngineExitingEventHandler Exiting;
        object InvokeInPrimaryThread(Delegate method, object[] args, bool bAsync);
    }

    public interface IEngine2 : IEngine
    {
        void SetMessageService(IMessageService messageService);
    }

    public interface IEngine3 : IEngine2
    {
    }

    public interface IEngine7 : IEngine3
    {
        /// <summary>Called in the no-UI mode once the console is set up: runs the batch work of the command line.</summary>
        void ReportConsoleReady();
    }

    public interface IEngine9 : IEngine7
    {
        /// <summary>Initializes with the program's own switch and option descriptions; args null means the process's arguments.</summary>
        void Initialize(IList<ICommandLineSwitchDescription> switches, IList<ICommandLineOptionDescription> options, string[] args);
        ICommandLineManager CommandLineManager { get; }
    }

    public interface IEngine11 : IEngine9
    {
        /// <summary>Tells the language model that the object's language model changed.</summary>
        void UpdateLanguageModel(int nProjectHandle, Guid objectGuid);
    }
}
