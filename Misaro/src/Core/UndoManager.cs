/*
 * Keeps a linear history of reversible actions in two stacks. Actions run through DoAndAdd or Redo
 * go onto the undo stack, and undone actions go onto the redo stack. CanDoChanged fires after each
 * change so callers can refresh their CanUndo and CanRedo state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Misaro.Core
{
    public class UndoManager
    {
        #region Singleton
        private static UndoManager _instance;
        public UndoManager Instance => _instance ?? (_instance = new UndoManager());
        public UndoManager() { }
        #endregion Singleton

        public event Action CanDoChanged;

        /// <summary>
        /// Holds undone actions that are waiting to be redone, with the most recent undo on top.
        /// </summary>
        private readonly Stack<DoUndoAction> _doStack = new Stack<DoUndoAction>();
        private readonly Stack<DoUndoAction> _undoStack = new Stack<DoUndoAction>();

        public bool CanUndo => _undoStack.Any();
        public bool CanRedo => _doStack.Any();

        public void DoAndAdd(DoUndoAction newAction)
        {
            newAction.DoAction();
            _undoStack.Push(newAction);
            // A new action makes the undone branch unreachable, so the redo history is discarded.
            _doStack.Clear();
            RaiseCanDoChanged();
        }

        public void Undo()
        {
            // Popping an empty stack throws InvalidOperationException, so check CanUndo before
            // calling.
            DoUndoAction lastAction = _undoStack.Pop();
            lastAction.UndoAction();
            _doStack.Push(lastAction);
            RaiseCanDoChanged();
        }

        public void Redo()
        {
            DoUndoAction lastAction = _doStack.Pop();
            lastAction.DoAction();
            _undoStack.Push(lastAction);
            RaiseCanDoChanged();
        }

        private void RaiseCanDoChanged()
        {
            if (CanDoChanged != null) CanDoChanged();
        }
    }

    public class DoUndoAction
    {
        public Action DoAction { get; private set; }
        public Action UndoAction { get; private set; }

        public DoUndoAction(Action doAction, Action undoAction) { DoAction = doAction; UndoAction = undoAction; }
    }
}
