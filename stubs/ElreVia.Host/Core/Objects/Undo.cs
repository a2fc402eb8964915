// Stand-in for the IDE host framework: the undo manager interfaces, undoable actions and their events.
using System;

namespace PELTELOR.ElreVia.Core.Objects
{
    public interface IUndoableAction
    {
        string Description { get; }
        object Undo();
        object Redo();
        bool Merge(IUndoableAction action);
    }

    public interface IUndoableAction2 : IUndoableAction
    {
        bool CheckUndo();
        bool CheckRedo();
    }

    public class UndoEventArgs : EventArgs
    {
        public UndoEventArgs(IUndoableAction action, object result) { Action = action; Result = result; }
        public IUndoableAction Action { get; }
        public object Result { get; }
    }

    public class UndoEventArgs2 : UndoEventArgs
    {
        public UndoEventArgs2(IUndoableAction action, object result, Exception exception) : base(action, result) { Exception = exception; }
        public Exception Exception { get; }
    }

    public delegate void UndoEventHandler(object sender, UndoEventArgs e);

    /// <summary>Asked before a set-object action is undone; false vetoes the undo.</summary>
    public delegate bool UndoSetObjectNotificationHandler(int nProjectHandle, Guid objectGuid);

    public enum TransactionContext { None, Undo, Redo }

    public enum ActionContext { User, Undo, Redo }

    public interface IUndoManager
    {
        bool Recording { get; set; }
        void Clear();
        bool CanUndo { get; }
        bool CanRedo { get; }
        string NextUndoAction { get; }
        string NextRedoAction { get; }
        object Undo();
        object Redo();
        void BeginCompoundAction(string stDescription);
        void EndCompoundAction();
        void AddAction(IUndoableAction action);
        bool InCompoundAction { get; }
        bool InUndo { get; }
        bool InRedo { get; }
        void SetSavePoint();
        bool Dirty { get; }
        event UndoEventHandler ActionPerformed;
        event UndoEventHandler ActionUndone;
        event UndoEventHandler ActionRedone;
    }

    public interface IUndoManager2 : IUndoManager
    {
        string[] UndoActions { get; }
        string[] RedoActions { get; }
    }

    public interface IUndoManager3 : IUndoManager2
    {
        event UndoEventHandler BeforeActionUndo;
        event UndoEventHandler BeforeActionRedo;
    }

    public interface IUndoManager4 : IUndoManager3
    {
        void RemoveLastAction();
        event EventHandler BeforeBeginCompoundAction;
        event EventHandler AfterEndCompoundAction;
    }

    public interface IUndoManager5 : IUndoManager4
    {
        event UndoEventHandler ActionUndoFailed;
        event UndoEventHandler ActionRedoFailed;
    }

    public interface IUndoManager6 : IUndoManager5
    {
        event EventHandler AfterEndCompoundAction2;
    }
}
