// Stand-in for the IDE host framework: the frame, a plain window (its title names the primary project)
// with one menu that lists the registered commands and runs the chosen one; the views it opens are tabs below the menu.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.Core.Views
{
    [TypeGuid("{F9E83065-701C-4cb4-90D4-DDC4C1FB8EB6}")]
    class HostFrame : IFrame4
    {
        readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        readonly List<KeyValuePair<Guid, IView>> _views = new List<KeyValuePair<Guid, IView>>();

        public HostFrame()
        {
            var primary = SystemInstances.Engine.Projects.PrimaryProject;
            Form = new Form { Text = "ELREVIA - " + ComponentManager.Singleton.ActiveProfileName + (primary == null ? "" : " - " + primary.Name), Width = 800, Height = 600 };
            var menu = new ToolStripMenuItem("&Commands");
            foreach (var command in ((HostEngine)SystemInstances.Engine).Commands)
            {
                var item = new ToolStripMenuItem(command.Name) { ToolTipText = command.ToolTipText };
                item.Click += (s, e) =>
                {
                    // No arguments: the user cancelled the command's own dialog.
                    try { var arguments = command.CreateBatchArguments(); if (arguments != null) command.ExecuteBatch(arguments); }
                    catch (Exception ex) { SystemInstances.MessageService.Error(ex.Message, "CommandFailed"); }
                };
                // Asked when the menu opens: a command may look at the frame, which exists only then.
                menu.DropDownOpening += (s, e) => { item.Visible = command.IsVisible(false); item.Enabled = command.Enabled; };
                menu.DropDownItems.Add(item);
                command.AddedToUI();
            }
            var strip = new MenuStrip();
            strip.Items.Add(menu);
            Form.MainMenuStrip = strip;
            Form.Controls.Add(_tabs);
            Form.Controls.Add(strip);
        }

        public Form Form { get; }

        public IEditorView[] GetEditorViews(int nProjectHandle, Guid objectGuid) =>
            _views.Select(v => v.Value).OfType<IEditorView>().Where(v => v.ProjectHandle == nProjectHandle && v.ObjectGuid == objectGuid).ToArray();
        public IView[] GetViews(Guid viewFactoryGuid) => _views.Where(v => v.Key == viewFactoryGuid).Select(v => v.Value).ToArray();

        public IView OpenView(Guid viewFactoryGuid, string stParameters)
        {
            var view = GetViews(viewFactoryGuid).FirstOrDefault();
            if (view == null)
            {
                view = ComponentManager.Singleton.CreateInstance<IViewFactory>(viewFactoryGuid).Create(stParameters);
                if (view == null) return null;
                Add(viewFactoryGuid, view);
            }
            ActiveView = view;
            return view;
        }

        public IView ActiveView
        {
            get { return _views.Select(v => v.Value).FirstOrDefault(v => v.Control.Parent == _tabs.SelectedTab); }
            set
            {
                if (value == null) return;
                _tabs.SelectedTab = (TabPage)value.Control.Parent;
                value.Control.Focus();
            }
        }

        public IEditorView EditorViewInFront => ActiveView as IEditorView ?? _views.Select(v => v.Value).OfType<IEditorView>().LastOrDefault();

        public IView OpenEditorView(int nProjectHandle, Guid objectGuid, long nPosition)
        {
            var objectManager = SystemInstances.ObjectManager;
            if (objectManager == null || !objectManager.ExistsObject(nProjectHandle, objectGuid)) return null;
            var stub = objectManager.GetMetaObjectStub(nProjectHandle, objectGuid);
            var factoryGuid = ViewFactoryManager.GetDefaultEditorViewFactory(stub.ObjectType, stub.EmbeddedObjectTypes);
            var view = factoryGuid != Guid.Empty ? ComponentManager.Singleton.CreateInstance<IEditorViewFactory>(factoryGuid).Create(nProjectHandle, objectGuid)
                : (IView)new EditorView(objectManager.GetFullName(nProjectHandle, objectGuid), nPosition);
            Add(Guid.Empty, view);
            ActiveView = view;
            return view;
        }

        /// <summary>
        /// Unlike the IFrame summary, which opens the editor made by the given view factory, this
        /// stub ignores viewFactoryGuid and stParameters: it opens the object through the handle
        /// overload, which picks the default factory itself, and always at position 0.
        /// </summary>
        public IView OpenEditorView(Objects.IMetaObjectStub metaObjectStub, Guid viewFactoryGuid, string stParameters) =>
            OpenEditorView(metaObjectStub.ProjectHandle, metaObjectStub.ObjectGuid, 0);

        public event ViewCancelEventHandler ViewClosing;

        /// <summary>Asks the ViewClosing handlers, then removes the view's tab.</summary>
        public void CloseView(IView view)
        {
            var e = new ViewCancelEventArgs(view);
            ViewClosing?.Invoke(this, e);
            if (e.Cancel) return;
            _views.RemoveAll(v => v.Value == view);
            var page = view.Control.Parent as TabPage;
            page?.Controls.Remove(view.Control);
            if (page != null) _tabs.TabPages.Remove(page);
        }

        public IViewFactoryManager ViewFactoryManager { get; } = new HostViewFactoryManager();

        void Add(Guid viewFactoryGuid, IView view)
        {
            var page = new TabPage(view.Caption);
            view.Control.Dock = DockStyle.Fill;
            page.Controls.Add(view.Control);
            _tabs.TabPages.Add(page);
            _views.Add(new KeyValuePair<Guid, IView>(viewFactoryGuid, view));
        }

        /// <summary>This host has no editors of its own: the editor view names the object and the position it shows.</summary>
        class EditorView : IView
        {
            internal EditorView(string stObject, long nPosition)
            {
                Caption = stObject;
                Control = new Label { Text = $"{stObject} @ {nPosition}" };
            }

            public Control Control { get; }
            public string Caption { get; }
        }
    }
}
