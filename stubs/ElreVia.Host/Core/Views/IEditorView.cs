// Stand-in for the IDE host framework: a view that edits one object with an editor.
using System;

namespace PELTELOR.ElreVia.Core.Views
{
    public interface IEditorView : IView
    {
        IEditor Editor { get; }
        int ProjectHandle { get; }
        Guid ObjectGuid { get; }
    }
}
