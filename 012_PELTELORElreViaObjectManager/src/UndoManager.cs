/*
 * Keeps two stacks of undoable actions, undo and redo, and moves an action from one to the other
 * before running it, so a step that throws stays on the target stack. New actions go through
 * AddAction: inside an open compound they are appended to it; otherwise the undo-stack top may
 * absorb them via Merge, or else they are pushed and the redo stack is cleared.
 * BeginCompoundAction and EndCompoundAction nest through a depth counter, and only the outermost
 * pair creates the compound and pushes it as one step. While Undo or Redo runs, the
 * _bInUndo/_bInRedo flags make every recording method a no-op. Each event first calls the matching
 * Project handler, then the weak subscriber list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Core = PELTELOR.ElreVia.Core;
using Utilities = PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ObjectManager
{
#region UndoManager

    // =================================================================
    // Class         : Undo manager
    // -----------------------------------------------------------------
    // Description   : This class manages undo/redo actions. Action can be either single actions
    //                 like inserting or deleting an object, or compound action that consist of
    //                 multiple single actions. These multiple actions are bracketed with
    //                 BeginCompoundAction() and EndCompoundAction().
    // -----------------------------------------------------------------

    internal class UndoManager : PELTELOR.ElreVia.Core.Objects.IUndoManager6, PELTELOR.ElreVia.Core.Objects.IUndoManager5, PELTELOR.ElreVia.Core.Objects.IUndoManager4, PELTELOR.ElreVia.Core.Objects.IUndoManager3, PELTELOR.ElreVia.Core.Objects.IUndoManager2, PELTELOR.ElreVia.Core.Objects.IUndoManager
    {

        // ------------------------------------------------------------------------------------

        internal UndoManager(Project project)
        {
            if (project == null)
            {
                throw new ArgumentNullException("project");
            }

            // The project is told of every event, and its TransactionContext is switched during
            // Undo and Redo.
            this._project = project;
        }

        #region IUndoManager Members

        /// <summary>
        /// When false, BeginCompoundAction, EndCompoundAction, AddAction, RemoveLastAction and
        /// SetSavePoint all do nothing, while Undo and Redo still run.
        /// </summary>
        public bool Recording
        {
            get { return this._bRecording; }
            set { this._bRecording = value; }
        }

        // ---------------------------------------------------------------------------------------

        public void Clear()
        {
            // Every action on both stacks is disposed before the stacks are emptied, and the save
            // point is dropped with them, so Dirty reads false right after Clear.
            using (SaveCritical.Xaction())
            {
                foreach (Core.Objects.IUndoableAction action in this._undoActionStack)
                {
                    if (action is IDisposable)
                        ((IDisposable)action).Dispose();
                }
                foreach (Core.Objects.IUndoableAction action in this._redoActionStack)
                {
                    if (action is IDisposable)
                        ((IDisposable)action).Dispose();
                }
                this._undoActionStack.Clear();
                this._redoActionStack.Clear();
                this._savePoint = null;
                // An open compound action loses the actions recorded so far but stays open, so the
                // nesting depth still matches and a later EndCompoundAction closes it.
                if (this._compoundAction != null)
                    this._compoundAction = new CompoundUndoableAction(this._compoundAction.Description);
            }
        }

        // ---------------------------------------------------------------------------------------

        public bool CanUndo
        {
            get
            {
                return this._undoActionStack.Count > 0;
            }
        }

        // ---------------------------------------------------------------------------------------

        public bool CanRedo
        {
            get
            {
                return this._redoActionStack.Count > 0;
            }
        }

        // ---------------------------------------------------------------------------------------

        public string NextUndoAction
        {
            get
            {
                // Null, not an exception, when there is nothing to undo; the same holds for
                // NextRedoAction.
                if (this._undoActionStack.Count > 0)
                    return this._undoActionStack.Peek().Description;
                return null;
            }
        }

        // ---------------------------------------------------------------------------------------

        public string NextRedoAction
        {
            get
            {
                if (this._redoActionStack.Count > 0)
                    return this._redoActionStack.Peek().Description;
                return null;
            }
        }

        // ---------------------------------------------------------------------------------------

        public string[] UndoActions
        {
            get
			{
                // Only descriptions are exposed, so callers cannot reach or alter the action
                // objects themselves.
                return Array.ConvertAll<Core.Objects.IUndoableAction, string>(this._undoActionStack.ToArray(), delegate(Core.Objects.IUndoableAction action) { return action.Description; });
			}
        }

        // ---------------------------------------------------------------------------------------

        public string[] RedoActions
        {
            get
			{
                return Array.ConvertAll<Core.Objects.IUndoableAction, string>(this._redoActionStack.ToArray(), delegate(Core.Objects.IUndoableAction action) { return action.Description; });
			}
        }

        // ---------------------------------------------------------------------------------------

        public object Undo()
        {
            using (SaveCritical.Xaction())
            {
                // avoid recursion      
                if (this._bInUndo || this._bInRedo)
                {
                    // A call made from inside an action or an event handler during undo or redo
                    // returns null and does nothing.
                    return null;
                }

                try
                {
                    // The flag is set before anything else, so any AddAction or compound calls
                    // made while the action runs are ignored; the finally below always resets it
                    // and the transaction context.
                    this._bInUndo = true;
                    this._project.TransactionContext = Core.Objects.TransactionContext.Undo;

                    // Undo is refused while a compound is being recorded; the finally still
                    // restores TransactionContext.None.
                    if (this._compoundAction != null)
                    {
                        throw new System.InvalidOperationException("Unbalanced BeginCompoundAction()/EndCompoundAction().");
                    }

                    if (this._undoActionStack.Count == 0)
                    {
                        throw new System.InvalidOperationException("No action available for undo.");
                    }

                    Core.Objects.IUndoableAction2 undo2 = this._undoActionStack.Peek() as Core.Objects.IUndoableAction2;
                    if (undo2 != null)
                    {
                        // A veto leaves both stacks unchanged and returns null, the same value as
                        // a re-entrant call or an action whose Undo returns null.
                        if (!undo2.CheckUndo())
                        {
                            return null;
                        }
                    }


                    // The action moves to the redo stack before it runs, so when it throws it is
                    // already off the undo stack and can only be retried through Redo.
                    Core.Objects.IUndoableAction action = this._undoActionStack.Pop();
                    this._redoActionStack.Push(action);

                    this.OnBeforeActionUndo(new Core.Objects.UndoEventArgs(action, null));

                    object obj = null;
                    try
                    {
                        // The flag is cleared before ActionUndone, so handlers run with InUndo
                        // false and may record new actions; TransactionContext is still Undo until
                        // the finally.
                        obj = action.Undo();
                        this._bInUndo = false;
                        this.OnActionUndone(new Core.Objects.UndoEventArgs(action, obj));
                        return obj;
                    }
                    catch (Exception ex)
                    {
                        this._bInUndo = false;
                        // obj is still null here because the assignment never completed; the bare
                        // throw keeps the original stack trace after the failure event.
                        this.OnActionUndoFailed(new Core.Objects.UndoEventArgs2(action, obj, ex));
                        throw;
                    }
                }
                finally
                {
                    this._project.TransactionContext = Core.Objects.TransactionContext.None;
                    this._bInUndo = false;
                }
            }
        }

        // ---------------------------------------------------------------------------------------

        public object Redo()
        {
            // Mirror of Undo with the stacks swapped: the top redo action is checked, moved to the
            // undo stack, then redone.
            using (SaveCritical.Xaction())
            {
                // avoid recursion      
                if (this._bInUndo || this._bInRedo)
                {
                    // Re-entrant calls during an undo or redo return null with no effect.
                    return null;
                }

                try
                {
                    this._bInRedo = true;
                    this._project.TransactionContext = Core.Objects.TransactionContext.Redo;

                    if (this._compoundAction != null)
                    {
                        throw new System.InvalidOperationException("Unbalanced BeginCompoundAction()/EndCompoundAction().");
                    }

                    if (this._redoActionStack.Count == 0)
                    {
                        throw new System.InvalidOperationException("No action available for redo.");
                    }

                    // CheckRedo returning false leaves both stacks as they were and returns null.
                    Core.Objects.IUndoableAction2 redo2 = this._redoActionStack.Peek() as Core.Objects.IUndoableAction2;
                    if (redo2 != null)
                    {
                        if (!redo2.CheckRedo())
                        {
                            return null;
                        }
                    }

                    // Moved before running, so a redo that throws leaves the action on the undo
                    // stack.
                    Core.Objects.IUndoableAction action = this._redoActionStack.Pop();
                    this._undoActionStack.Push(action);

                    this.OnBeforeActionRedo(new Core.Objects.UndoEventArgs(action, null));

                    object obj = null;
                    try
                    {
                        obj = action.Redo();
                        // Cleared before ActionRedone, so its handlers are not blocked from
                        // recording.
                        this._bInRedo = false;
                        this.OnActionRedone(new Core.Objects.UndoEventArgs(action, obj));
                        return obj;
                    }
                    catch (Exception ex)
                    {
                        this._bInRedo = false;
                        // The failure event gets a null result, since Redo did not return; the
                        // exception is then rethrown unchanged.
                        this.OnActionRedoFailed(new Core.Objects.UndoEventArgs2(action, obj, ex));
                        throw;
                    }
                }
                finally
                {
                    this._project.TransactionContext = Core.Objects.TransactionContext.None;
                    this._bInRedo = false;
                }
            }
        }

        // ---------------------------------------------------------------------------------------

        public void BeginCompoundAction(string stDescription)
        {
            // Under the same guard as EndCompoundAction, so a Begin skipped here is matched by an
            // End that is also skipped, and the depth stays balanced.
            if (!this._bInUndo && !this._bInRedo && this._bRecording)
            {
                // Each counted level calls Enter once, and each counted EndCompoundAction calls
                // Leave in its finally.
                SaveCritical.Enter();

                // Only the outermost Begin creates the compound and raises
                // BeforeBeginCompoundAction; nested Begins only deepen, and their descriptions are
                // dropped. Example: Begin("A"), Begin("B"), AddAction x, End, End records one undo
                // step named "A" holding x.
                if (this._nOpenCompoundActions == 0)
                {
                    // beginning new compound action
                    Debug.Assert(this._compoundAction == null);
                    this._compoundAction = new CompoundUndoableAction(stDescription);
                    this.OnBeforeBeginCompoundAction(EventArgs.Empty);
                }
                // Depth counts open levels; the compound exists exactly while it is above zero, as
                // the asserts check.
                this._nOpenCompoundActions++;
            }
        }

        // ---------------------------------------------------------------------------------------

        public void EndCompoundAction()
        {
            if (!this._bInUndo && !this._bInRedo && this._bRecording)
            {
                try
                {
                    // The depth never goes negative: it is decremented only while above one and
                    // otherwise reset to zero.
                    Debug.Assert(this._nOpenCompoundActions >= 0);

                    // An End with no open Begin throws, and the finally below still calls Leave.
                    if (this._nOpenCompoundActions == 0)
                    {
                        throw new InvalidOperationException("Unbalanced BeginCompoundAction()/EndCompoundAction().");
                    }

                    Debug.Assert(this._compoundAction != null);
                    // Closing the outermost level pushes the whole compound as one undo step and
                    // clears the redo stack; a compound to which no actions were added is no step.
                    if (this._nOpenCompoundActions == 1)
                    {
                         // end current action
                         CompoundUndoableAction action = this._compoundAction;
                         // The finally resets the compound and depth even when the push or an
                         // AfterEndCompoundAction handler throws, so a failing handler cannot
                         // leave recording stuck inside a compound.
                         try
                         {
                            if (action.NumberActionsInList > 0)
                                this.InternalAddAction(action);
                            // Runs while the depth is still 1; _bInOnAfterEndCompoundAction lets
                            // InCompoundAction report false to these handlers.
                            this.OnAfterEndCompoundAction(EventArgs.Empty);
                         }
                         finally
                         {
                            this._compoundAction = null;
                            this._nOpenCompoundActions = 0;
                            // Raised after the depth is back to zero, so its handlers see the
                            // compound fully closed.
                            this.OnAfterEndCompoundAction2(EventArgs.Empty);
                         }
                    }
                    else
                    {
                        // Inner level: only the depth drops; nothing is pushed and no event is
                        // raised.
                        this._nOpenCompoundActions--;
                    }
                }
                finally
                {
                    SaveCritical.Leave();
                }
            }
        }

        // ---------------------------------------------------------------------------------------

        public bool InCompoundAction
        {
            get
            {
                // Example: at depth 1 inside an AfterEndCompoundAction handler this returns false,
                // although the compound is not yet reset; at depth 2 it returns true.
                if (this._nOpenCompoundActions == 0)
                    return false;
                if ((this._nOpenCompoundActions == 1) && (this._bInOnAfterEndCompoundAction))
                    return false;
                return true;
            }
        }

        // ---------------------------------------------------------------------------------------

        public bool InUndo
        {
            get
            {
                return this._bInUndo;
            }
        }

        // ---------------------------------------------------------------------------------------

        public bool InRedo
        {
            get
            {
                return this._bInRedo;
            }
        }

        // ---------------------------------------------------------------------------------------

        public void AddAction(Core.Objects.IUndoableAction action)
        {
            // A null action is rejected even when recording is off or an undo or redo is running.
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            if (!this._bInUndo && !this._bInRedo && this._bRecording)
            {
                // Inside a compound no Merge is tried; the action is appended, and it becomes
                // undoable only when the outermost EndCompoundAction pushes the compound.
                if (this._compoundAction != null)
                    this._compoundAction.AddAction(action);
                else
                {
                    // With no open compound, LastAction is the undo-stack top. If Merge returns
                    // true, the top has absorbed the change: nothing is pushed, the redo stack is
                    // kept and ActionPerformed is not raised.
                    Core.Objects.IUndoableAction lastAction = this.LastAction;
                    if (lastAction == null || !lastAction.Merge(action))
                        this.InternalAddAction(action);
                }
            }
        }

        // ---------------------------------------------------------------------------------------

        public void RemoveLastAction()
        {
            // Inside a compound this drops the compound's newest entry; otherwise it pops and
            // disposes the undo-stack top. The redo stack is untouched and no event is raised.
            if (!this._bInUndo && !this._bInRedo && this._bRecording)
            {
                if (this._compoundAction != null)
                    this._compoundAction.RemoveLastAction();
                else
                {
                    if (_undoActionStack.Count == 0)
                        throw new System.InvalidOperationException("No action available for removal.");

                    Core.Objects.IUndoableAction action = this._undoActionStack.Pop();
                    if (action is IDisposable)
                        ((IDisposable)action).Dispose();
                }
            }
        }

        // ---------------------------------------------------------------------------------------

        public void SetSavePoint()
        {
            // Stores a reference to the current top rather than a count, so Dirty follows which
            // action is on top and not how many are stacked.
            if (!this._bInUndo && !this._bInRedo && this._bRecording)
            {

                // An empty undo stack sets the save point to null, which Dirty treats as clean
                // until an action is pushed.
                if (this._undoActionStack.Count > 0)
                    this._savePoint = this._undoActionStack.Peek();
                else
                {
                    this._savePoint = null;
                }
            }
        }

        // ---------------------------------------------------------------------------------------

        public bool Dirty
        {
            // Example: actions A and B recorded and saved, so the save point is B. Undo leaves A
            // on top and Dirty is true; Redo puts B back on top and Dirty is false; a new action C
            // on top makes it true again.
            get
            {
                // Compares references, so it is false exactly when the top of the undo stack is the
                // action recorded as the save point; with an empty stack, true when a save point
                // is set (the saved state was undone).
                if (this._undoActionStack.Count > 0)
                    return ((object)this._savePoint != (object)this._undoActionStack.Peek());
                else
                    return (this._savePoint != null);
            }
        }

        // ---------------------------------------------------------------------------------------

        private void InternalAddAction(Core.Objects.IUndoableAction action)
        {
            // Only two callers push new steps: AddAction, when no merge happens, and the outermost
            // EndCompoundAction.
            Debug.Assert(action != null);

            // Any new step discards redo history. Example: after A, B, undo B, then add C, the
            // undo stack is A, C and B cannot be redone.
            this._redoActionStack.Clear();
            this._undoActionStack.Push(action);
            // Raised after the push, so handlers already see CanUndo true and the new
            // NextUndoAction.
            this.OnActionPerformed(new Core.Objects.UndoEventArgs(action, null));
        }

        // ---------------------------------------------------------------------------------------

        private Core.Objects.IUndoableAction LastAction
        {
            // The open compound comes first. In AddAction it is read only when no compound is
            // open, so there it yields the undo-stack top or null.
            get
            {
                if (this._compoundAction != null)
                    return this._compoundAction;
                if (this._undoActionStack.Count > 0)
                    return this._undoActionStack.Peek();
                return null;
            }
        }

        #endregion

        // ---------------------------------------------------------------------------------------

        #region UndoManager events

        public event Core.Objects.UndoEventHandler ActionPerformed
        {
            // Every event follows this pattern: subscriptions live in a WeakMulticastDelegate
            // field, changed through CombineUnique and Remove instead of an ordinary delegate
            // field.
            add { this._ehActionPerformed = Utilities.WeakMulticastDelegate.CombineUnique(this._ehActionPerformed, value); }
            remove { this._ehActionPerformed = Utilities.WeakMulticastDelegate.Remove(this._ehActionPerformed, value); }
        }

        public event Core.Objects.UndoEventHandler ActionUndone
        {
            add { this._ehActionUndone = Utilities.WeakMulticastDelegate.CombineUnique(this._ehActionUndone, value); }
            remove { this._ehActionUndone = Utilities.WeakMulticastDelegate.Remove(this._ehActionUndone, value); }
        }

        public event Core.Objects.UndoEventHandler ActionRedone
        {
            add { this._ehActionRedone = Utilities.WeakMulticastDelegate.CombineUnique(this._ehActionRedone, value); }
            remove { this._ehActionRedone = Utilities.WeakMulticastDelegate.Remove(this._ehActionRedone, value); }
        }
        
        public event Core.Objects.UndoEventHandler BeforeActionUndo
        {
            add { this._ehBeforeActionUndo = PELTELOR.ElreVia.Utilities.WeakMulticastDelegate.CombineUnique(this._ehBeforeActionUndo, value); }
            remove { this._ehBeforeActionUndo = PELTELOR.ElreVia.Utilities.WeakMulticastDelegate.Remove(this._ehBeforeActionUndo, value); }
        }

        public event Core.Objects.UndoEventHandler BeforeActionRedo
        {
            add { this._ehBeforeActionRedo = PELTELOR.ElreVia.Utilities.WeakMulticastDelegate.CombineUnique(this._ehBeforeActionRedo, value); }
            remove { this._ehBeforeActionRedo = PELTELOR.ElreVia.Utilities.WeakMulticastDelegate.Remove(this._ehBeforeActionRedo, value); }
        }
        
        public event EventHandler BeforeBeginCompoundAction
        {
            add { this._ehBeforeBeginCompoundAction = Utilities.WeakMulticastDelegate.CombineUnique(this._ehBeforeBeginCompoundAction, value); }
            remove { this._ehBeforeBeginCompoundAction = Utilities.WeakMulticastDelegate.Remove(this._ehBeforeBeginCompoundAction, value); }
        }

        public event EventHandler AfterEndCompoundAction
        {
            add { this._ehAfterEndCompoundAction = Utilities.WeakMulticastDelegate.CombineUnique(this._ehAfterEndCompoundAction, value); }
            remove { this._ehAfterEndCompoundAction = Utilities.WeakMulticastDelegate.Remove(this._ehAfterEndCompoundAction, value); }
        }

        public event EventHandler AfterEndCompoundAction2
        {
            add { this._ehAfterEndCompoundAction2 = Utilities.WeakMulticastDelegate.CombineUnique(this._ehAfterEndCompoundAction2, value); }
            remove { this._ehAfterEndCompoundAction2 = Utilities.WeakMulticastDelegate.Remove(this._ehAfterEndCompoundAction2, value); }
        }

        public event Core.Objects.UndoEventHandler ActionUndoFailed
        {
            add { this._ehActionUndoFailed = Utilities.WeakMulticastDelegate.CombineUnique(this._ehActionUndoFailed, value); }
            remove { this._ehActionUndoFailed = Utilities.WeakMulticastDelegate.Remove(this._ehActionUndoFailed, value); }
        }

        public event Core.Objects.UndoEventHandler ActionRedoFailed
        {
            add { this._ehActionRedoFailed = Utilities.WeakMulticastDelegate.CombineUnique(this._ehActionRedoFailed, value); }
            remove { this._ehActionRedoFailed = Utilities.WeakMulticastDelegate.Remove(this._ehActionRedoFailed, value); }
        }

        // ---------------------------------------------------------------------------------------

        protected virtual void OnActionPerformed(Core.Objects.UndoEventArgs e)
        {
            // The project is notified first and unconditionally; if its handler throws,
            // subscribers are not invoked. Subscribers receive (sender, args) packed as an object
            // array.
            this._project.HandleUndoMgrActionPerformed(e);

            if (this._ehActionPerformed != null)
                this._ehActionPerformed.Invoke(new object[] { this, e });
        }

        protected virtual void OnActionUndone(Core.Objects.UndoEventArgs e)
        {
            this._project.HandleUndoMgrActionUndone(e);

            if (this._ehActionUndone != null)
                this._ehActionUndone.Invoke(new object[] { this, e });
        }
        
        protected virtual void OnActionRedone(Core.Objects.UndoEventArgs e)
        {
            this._project.HandleUndoMgrActionRedone(e);

            if (this._ehActionRedone != null)
                this._ehActionRedone.Invoke(new object[] { this, e });
        }
        
        protected virtual void OnBeforeActionUndo(Core.Objects.UndoEventArgs e)
        {
            this._project.HandleUndoMgrBeforeActionUndo(e);

            if (this._ehBeforeActionUndo != null)
                this._ehBeforeActionUndo.Invoke(new object[] { this, e });
        }
        
        protected virtual void OnBeforeActionRedo(Core.Objects.UndoEventArgs e)
        {
            this._project.HandleUndoMgrBeforeActionRedo(e);

            if (this._ehBeforeActionRedo != null)
                this._ehBeforeActionRedo.Invoke(new object[] { this, e });
        }
        
        protected virtual void OnBeforeBeginCompoundAction(EventArgs e)
        {
            this._project.HandleUndoMgrBeforeBeginCompoundAction(e);

            if (this._ehBeforeBeginCompoundAction != null)
                this._ehBeforeBeginCompoundAction.Invoke(new object[] { this, e });
        }

        protected virtual void OnAfterEndCompoundAction(EventArgs e)
        {
            // The previous flag value is saved and restored rather than reset to false, so a
            // nested call does not clear the flag for an outer one.
            bool bOldInOnAfterEndCompoundAction = this._bInOnAfterEndCompoundAction;
            try
            {
                this._bInOnAfterEndCompoundAction = true;
                this._project.HandleUndoMgrAfterEndCompoundAction(e);
            }
            finally
            {
                // Subscribers run in the finally, so they are notified even when the project
                // handler throws; the flag is restored after them either way.
                try
                {
                    if (this._ehAfterEndCompoundAction != null)
                        this._ehAfterEndCompoundAction.Invoke(new object[] { this, e });
                }
                finally
                {
                    this._bInOnAfterEndCompoundAction = bOldInOnAfterEndCompoundAction;
                }
            }
        }

        protected virtual void OnAfterEndCompoundAction2(EventArgs e)
        {
            // Same shape as OnAfterEndCompoundAction but without the flag: subscribers are invoked
            // even if the project handler throws.
            try
            {
                this._project.HandleUndoMgrAfterEndCompoundAction2(e);
            }
            finally
            {
                if (this._ehAfterEndCompoundAction2 != null)
                    this._ehAfterEndCompoundAction2.Invoke(new object[] { this, e });
            }
        }

        protected virtual void OnActionUndoFailed(Core.Objects.UndoEventArgs2 e)
        {
            // Called from the catch in Undo before the rethrow; an exception thrown here replaces
            // the original one.
            this._project.HandleUndoMgrActionUndoFailed(e);

            if (this._ehActionUndoFailed != null)
                this._ehActionUndoFailed.Invoke(new object[] { this, e });
        }

        protected virtual void OnActionRedoFailed(Core.Objects.UndoEventArgs2 e)
        {
            this._project.HandleUndoMgrActionRedoFailed(e);

            if (this._ehActionRedoFailed != null)
                this._ehActionRedoFailed.Invoke(new object[] { this, e });
        }

        #endregion

        // ---------------------------------------------------------------------------------------

        private Core.Objects.IUndoableAction _savePoint;
        /// <summary>
        /// Recording starts enabled, so a new manager records actions immediately.
        /// </summary>
        private bool _bRecording = true;
        private Utilities.LStack<Core.Objects.IUndoableAction> _undoActionStack = new Utilities.LStack<Core.Objects.IUndoableAction>();
        private Utilities.LStack<Core.Objects.IUndoableAction> _redoActionStack = new Utilities.LStack<Core.Objects.IUndoableAction>();
        /// <summary>
        /// Nesting depth of BeginCompoundAction calls that passed the recording guard.
        /// </summary>
        private int _nOpenCompoundActions;
        /// <summary>
        /// The compound being filled; non-null exactly while the depth is above zero.
        /// </summary>
        private CompoundUndoableAction _compoundAction;
        private bool _bInUndo;
        private bool _bInRedo;
        /// <summary>
        /// True only while OnAfterEndCompoundAction runs; read by InCompoundAction.
        /// </summary>
        private bool _bInOnAfterEndCompoundAction;
        private Project _project;
        private Utilities.WeakMulticastDelegate _ehActionPerformed;
        private Utilities.WeakMulticastDelegate _ehActionUndone;
        private Utilities.WeakMulticastDelegate _ehActionRedone;
        private Utilities.WeakMulticastDelegate _ehBeforeBeginCompoundAction;
        private Utilities.WeakMulticastDelegate _ehAfterEndCompoundAction;
        private Utilities.WeakMulticastDelegate _ehAfterEndCompoundAction2;
        private Utilities.WeakMulticastDelegate _ehBeforeActionUndo;
        private Utilities.WeakMulticastDelegate _ehBeforeActionRedo;
        private Utilities.WeakMulticastDelegate _ehActionUndoFailed;
        private Utilities.WeakMulticastDelegate _ehActionRedoFailed;

        /// <summary>
        /// Each call does at most one optimization step on the first action found that is
        /// optimizable and not yet optimized, searching the undo stack and then the redo stack, so
        /// repeated calls spread the work out. Nothing happens while a compound is open or an undo
        /// or redo is running.
        /// </summary>
        internal void OptimizeMemoryOneStep()
        {
            if (!InCompoundAction && !InUndo && !InRedo)
            {
                foreach (Core.Objects.IUndoableAction action in _undoActionStack)
                {
                    if (action is IMemoryOptimizableUndoableAction && !((IMemoryOptimizableUndoableAction)action).IsMemoryOptimized)
                    {
                        ((IMemoryOptimizableUndoableAction)action).OptimizeMemoryOneStep();
                        // Returns right after one step; actions that are not
                        // IMemoryOptimizableUndoableAction are skipped.
                        return;
                    }
                }
                foreach (Core.Objects.IUndoableAction action in _redoActionStack)
                {
                    if (action is IMemoryOptimizableUndoableAction && !((IMemoryOptimizableUndoableAction)action).IsMemoryOptimized)
                    {
                        ((IMemoryOptimizableUndoableAction)action).OptimizeMemoryOneStep();
                        return;
                    }
                }
            }
        }
    }
#endregion

#region CompoundUndoableAction

    // =================================================================
    // Class         : CompoundUndoableAction
    // -----------------------------------------------------------------
    // Description   : This class represents a compound undoable action. If a client
    //                 performs a series of actions that should be handled as a single action for
    //                 undo/redo actions, it can call the BeginCompoundAction() method of the 
    //                 IUndoManager. Then the action is created in this class. Following actions
    //                 are added as instance of IUndoableAction to this compound action. After
    //                 all actions are finished, the client calls the EndCompoundAction() method
    //                 of the IUndoManager. Then the compound action is complete and can be added
    //                 to the undo manager for undo/redo actions.
    // -----------------------------------------------------------------

    internal class CompoundUndoableAction : IMemoryOptimizableUndoableAction
    {

        // ---------------------------------------------------------------------------------------
        
        internal CompoundUndoableAction(string stDescription)
        {
            // The description is fixed at creation; the compound starts with no actions.
            this._stDescription = stDescription;
        }

        // ---------------------------------------------------------------------------------------

        internal int NumberActionsInList { get { return this._undoableActionList.Count; } }

        // ---------------------------------------------------------------------------------------

        #region IUndoableAction Members

        public string Description
        {
            // The description given to the outermost BeginCompoundAction.
            get { return this._stDescription; }
        }

        // ---------------------------------------------------------------------------------------

        public object Undo()
        {
            // Undoes in reverse order of recording and returns the result of the last one undone,
            // which is the first one recorded. Example: list [a, b, c] undoes c, b, a and returns
            // a's result; an empty list returns null.
            object result = null;
            for (int i = this._undoableActionList.Count - 1; i >= 0; i--)
            {
                // An exception here stops the loop, and actions later in the list stay undone.
                result = this._undoableActionList[i].Undo();
            }
            return result;
        }

        // ---------------------------------------------------------------------------------------

        public object Redo()
        {
            // Redoes in recording order and returns the last result. Example: for [a, b, c] it
            // returns c's result.
            object result = null;
            for (int i = 0; i < this._undoableActionList.Count; ++i)
            {
                result = this._undoableActionList[i].Redo();
            }
            return result;
        }
        
        // ---------------------------------------------------------------------------------------

        public bool Merge(Core.Objects.IUndoableAction action)
        {
            // doesn't merge anymore
            return false;
        }

        #endregion

        // ---------------------------------------------------------------------------------------

        internal void AddAction(Core.Objects.IUndoableAction action)
        {
            // Null is rejected here too, although UndoManager.AddAction already checks for it.
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            this._undoableActionList.Add(action);
        }

        /// <summary>
        /// Throws on an empty list. Otherwise it disposes the newest entry before removing it, so
        /// the compound no longer owns it.
        /// </summary>
        internal void RemoveLastAction()
        {
            if (this._undoableActionList.Count == 0)
                throw new InvalidOperationException("No action available for removal.");

            Core.Objects.IUndoableAction action = this._undoableActionList[this._undoableActionList.Count - 1];
            if (action is IDisposable)
                ((IDisposable)action).Dispose();
            this._undoableActionList.RemoveAt(this._undoableActionList.Count - 1);
        }

        // ---------------------------------------------------------------------------------------
        #region Members

        private string _stDescription;
        private Utilities.LList<Core.Objects.IUndoableAction> _undoableActionList = new Utilities.LList<Core.Objects.IUndoableAction>();

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Disposes every child but keeps them in the list.
        /// </summary>
        public void Dispose()
        {
            foreach (Core.Objects.IUndoableAction action in this._undoableActionList)
            {
                if (action is IDisposable)
                    ((IDisposable)action).Dispose();
            }
        }

        #endregion

        /// <summary>
        /// True when no child is optimizable and still unoptimized, so an empty compound or one
        /// without optimizable children reports true.
        /// </summary>
        public bool IsMemoryOptimized
        {
            get 
            {
                foreach (Core.Objects.IUndoableAction action in this._undoableActionList)
                {
                    if (action is IMemoryOptimizableUndoableAction && !((IMemoryOptimizableUndoableAction)action).IsMemoryOptimized)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// One step on the first child that still needs it, matching the one-step-per-call rule
        /// UndoManager relies on; nothing happens when IsMemoryOptimized is already true.
        /// </summary>
        public void OptimizeMemoryOneStep()
        {
            foreach (Core.Objects.IUndoableAction action in this._undoableActionList)
            {
                if (action is IMemoryOptimizableUndoableAction && !((IMemoryOptimizableUndoableAction)action).IsMemoryOptimized)
                {
                    ((IMemoryOptimizableUndoableAction)action).OptimizeMemoryOneStep();
                    return;
                }
            }
        }
    }
#endregion
}
