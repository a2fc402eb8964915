// Stand-in for the IDE host framework: the main window.
using System;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Core.Views
{
    public interface IFrame
    {
        Form Form { get; }
        /// <summary>The open views that the factory with that type GUID made.</summary>
        IView[] GetViews(Guid viewFactoryGuid);
        /// <summary>Shows the factory's open view, or creates and shows one.</summary>
        IView OpenView(Guid viewFactoryGuid, string stParameters);
        IView ActiveView { get; set; }
        /// <summary>The editor view shown last of the open ones; null when none is open.</summary>
        IEditorView EditorViewInFront { get; }
        /// <summary>Opens the editor of that object at that position; null when the object does not exist.</summary>
        IView OpenEditorView(int nProjectHandle, Guid objectGuid, long nPosition);
        /// <summary>The open editor views of that object.</summary>
        IEditorView[] GetEditorViews(int nProjectHandle, Guid objectGuid);
        /// <summary>Opens the editor of that object made by that view factory (Guid.Empty: the host's own).</summary>
        IView OpenEditorView(Objects.IMetaObjectStub metaObjectStub, Guid viewFactoryGuid, string stParameters);
        void CloseView(IView view);
        IViewFactoryManager ViewFactoryManager { get; }
    }
}
