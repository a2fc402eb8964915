// Stand-in for the IDE host framework: docking positions, the frame's view-closing event and the view
// factory manager (this host has no editor view factories of its own: it finds the plug-ins').
using System;
using System.ComponentModel;
using System.Linq;

namespace PELTELOR.ElreVia.Core.Views
{
    [Flags]
    public enum DockingPosition { Float = 1, Left = 2, Right = 4, Top = 8, Bottom = 16, All = Float | Left | Right | Top | Bottom }

    public class ViewCancelEventArgs : CancelEventArgs
    {
        public ViewCancelEventArgs(IView view) { View = view; }
        public IView View { get; }
    }

    public delegate void ViewCancelEventHandler(object sender, ViewCancelEventArgs e);

    public interface IFrame4 : IFrame
    {
        event ViewCancelEventHandler ViewClosing;
    }

    public interface IViewFactoryManager
    {
        /// <summary>The type GUID of the editor view factory for objects of that type; Guid.Empty when no plug-in offers one.</summary>
        Guid GetDefaultEditorViewFactory(Type objectType, Type[] embeddedObjectTypes);
    }

    class HostViewFactoryManager : IViewFactoryManager
    {
        public Guid GetDefaultEditorViewFactory(Type objectType, Type[] embeddedObjectTypes) =>
            Components.ComponentManager.Singleton.PlugInCache.GetTypes(typeof(IEditorViewFactory).FullName)
                .FirstOrDefault(g => objectType != null && Components.ComponentManager.Singleton.CreateInstance<IEditorViewFactory>(g).ObjectType.IsAssignableFrom(objectType));
    }
}
