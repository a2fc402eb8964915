/*
 * An undoable action that can also be disposed and have its memory use reduced one step per call.
 */
using System;
using Core = PELTELOR.ElreVia.Core;

namespace PELTELOR.ElreVia.ObjectManager
{
    internal interface IMemoryOptimizableUndoableAction : Core.Objects.IUndoableAction, IDisposable
    {
        bool IsMemoryOptimized { get; }

        void OptimizeMemoryOneStep();
    }
}
