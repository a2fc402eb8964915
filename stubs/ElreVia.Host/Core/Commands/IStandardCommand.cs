// Stand-in for the IDE host framework: a command shown in the menus and runnable in batch form.
using System;
using System.Drawing;

namespace PELTELOR.ElreVia.Core.Commands
{
    public interface ICommand
    {
        Guid Category { get; }
        string Name { get; }
        string Description { get; }
        string ToolTipText { get; }
        Icon SmallIcon { get; }
        Icon LargeIcon { get; }
        bool Enabled { get; }
        /// <summary>The words that name the command in batch form, e.g. { "view", "messages" }.</summary>
        string[] BatchCommand { get; }
        /// <summary>Collects the arguments interactively for ExecuteBatch.</summary>
        string[] CreateBatchArguments();
        void ExecuteBatch(string[] arguments);
        void AddedToUI();
        void RemovedFromUI();
    }

    public interface IStandardCommand : ICommand
    {
        bool IsVisible(bool bContextMenu);
    }
}
