// Stand-in for the IDE host framework: the editor view factories of the plug-ins. The frame opens an object
// with the factory whose object type the object has; objects of other types get the host's own view.
using System;

namespace PELTELOR.ElreVia.Core.Views
{
    public interface IEditorViewFactory
    {
        Type ObjectType { get; }
        IEditorView Create(int nProjectHandle, Guid objectGuid);
    }
}
