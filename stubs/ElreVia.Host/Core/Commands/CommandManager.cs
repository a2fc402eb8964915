// Stand-in for the IDE host framework: the command manager, which finds the registered commands by their
// type GUID and runs them.
using System;
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.Core
{
    public interface ICommandManager
    {
        /// <summary>The registered command of that type GUID; null when there is none.</summary>
        Commands.ICommand GetCommand(Guid commandGuid);
    }

    public interface ICommandManager3 : ICommandManager
    {
        string[] CreateStandardCommandBatchArguments(Guid commandGuid, bool bContextMenu);
        bool IsCommandVisible(Guid commandGuid, bool bContextMenu);
        bool GetCommandEnabled(Guid commandGuid);
        void ExecuteCommand(Guid commandGuid, string[] arguments);
    }
}

namespace PELTELOR.ElreVia.Core.Commands
{
    class HostCommandManager : ICommandManager3
    {
        readonly Func<IEnumerable<IStandardCommand>> _commands;
        internal HostCommandManager(Func<IEnumerable<IStandardCommand>> commands) { _commands = commands; }

        IStandardCommand Get(Guid commandGuid) => _commands().FirstOrDefault(c => TypeGuidAttribute.FromObject(c)?.Guid == commandGuid);

        public ICommand GetCommand(Guid commandGuid) => Get(commandGuid);
        public string[] CreateStandardCommandBatchArguments(Guid commandGuid, bool bContextMenu) => Get(commandGuid)?.CreateBatchArguments();
        public bool IsCommandVisible(Guid commandGuid, bool bContextMenu) => Get(commandGuid)?.IsVisible(bContextMenu) ?? false;
        public bool GetCommandEnabled(Guid commandGuid) => Get(commandGuid)?.Enabled ?? false;
        public void ExecuteCommand(Guid commandGuid, string[] arguments) => Get(commandGuid)?.ExecuteBatch(arguments);
    }
}
