/*
 * Boots the host in the test process, opens the message view through its command, and drives the
 * next, previous and go-to commands over three stored messages. Only the second message carries a
 * project handle and the GUID of an object added to a fresh project. So go-to is enabled only
 * while that message is selected, and it opens that object's view at the message position.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Views;
using Xunit;

// An object of a project that a message can point to.
[TypeGuid("{6A1E3C5B-7D9F-4B2A-8C4E-0F6A2B8D4C1E}")]
public class SourceObject : GenericObject2, IObject
{
    /// <summary>
    /// Each check accepts any name, parent and children, so the object manager can take this object
    /// as the POU in the test.
    /// </summary>
    public IMetaObject MetaObject { get; set; }
    public Guid Namespace => Guid.Empty;
    public IEmbeddedObject[] EmbeddedObjects => null;
    public bool CheckName(string stName) => true;
    public bool AcceptsChildObject(Type childObjectType) => true;
    public bool AcceptsParentObject(IObject parentObject) => true;
    public int CheckRelationships(IObject parentObject, IObject[] childObjects) => 0;
}

// Starts the host in the test process the way ElreVia.exe does (plug-ins and profile beside the test) and
// runs the message view's commands as the frame's menu does.
public class MessageViewTests
{
    class Category : IMessageCategory { public string Text => "Build"; }

    class Message : IMessage
    {
        /// <summary>
        /// Messages built with text alone have handle 0 and an empty GUID, and in the test go-to
        /// stays disabled for them.
        /// </summary>
        public Message(string stText, int nProjectHandle = 0, Guid objectGuid = default) { Text = stText; ProjectHandle = nProjectHandle; ObjectGuid = objectGuid; }
        public string Text { get; }
        public Severity Severity => Severity.Error;
        public int ProjectHandle { get; }
        public Guid ObjectGuid { get; }
        /// <summary>
        /// Every message reports position 7, which shows up in the opened view's text as "POU @ 7".
        /// </summary>
        public long Position => 7;
    }

    static IStandardCommand Command(string stGuid) => ComponentManager.Singleton.CreateInstance<IStandardCommand>(new Guid(stGuid));

    /// <summary>
    /// Runs a command as a batch call does, with no arguments.
    /// </summary>
    static void Run(string stGuid) => Command(stGuid).ExecuteBatch(new string[0]);

    const string VIEW = "{AC4E98FE-8FF9-4055-8002-93A451800BAC}", GOTO = "{15D4C1AB-A1F4-44f4-BB71-A46B8B7355DB}",
        NEXT = "{126CBD4C-05DA-4ac8-94E8-8B6F8BFF23A7}", PREV = "{213CEE13-E457-468b-9313-4279FC8E7134}";

    [Fact]
    public void MessagesAppearInTheViewAndTheCommandsMoveThroughThem()
    {
        // Start-up order: plug-in cache, profile, system instances, engine initialization, then
        // the frame, whose form is shown.
        new ComponentManager5().InitializePlugInCache(null, null, out _);
        ComponentManager.Singleton.ActiveProfileName = "ELREVIA";
        ComponentManager.Singleton.CreateSystemInstances(null);
        var engine = (IEngine9)SystemInstances.Engine;
        engine.Initialize(null, null, new string[0]);
        engine.Frame = ComponentManager.Singleton.CreateInstance<IFrame>(new Guid("{F9E83065-701C-4cb4-90D4-DDC4C1FB8EB6}"));
        engine.Frame.Form.Show();
        try
        {
            var storage = SystemInstances.MessageStorage;
            var category = new Category();
            // The object manager holds the object of the second message.
            var objectManager = SystemInstances.ObjectManager;
            int nProject = objectManager.NewProject(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName()));
            var objectGuid = objectManager.AddObject(nProject, Guid.Empty, Guid.NewGuid(),
new SourceObject(), "POU");
            storage.AddMessage(category, new Message("first"));
            storage.AddMessage(category, new Message("second", nProject, objectGuid));
            // With messages stored but the view not yet open, Next is disabled.
            Assert.False(Command(NEXT).Enabled);

            Run(VIEW);
            // A message added after the view has opened also appears in its list.
            storage.AddMessage(category, new Message("third"));
            var list = engine.Frame.ActiveView.Control.Controls.OfType<ListView>().Single();
            string Selected() => list.SelectedItems.Cast<ListViewItem>().Single().Text;
            Assert.Equal(new[] { "first", "second", "third" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));

            // With nothing selected, Next selects the first item. Go-to is enabled only on the
            // second item, the one that points at an object.
            Run(NEXT);
            Assert.Equal("first", Selected());
            Assert.False(Command(GOTO).Enabled);
            Run(NEXT);
            Assert.Equal("second", Selected());
            Assert.True(Command(GOTO).Enabled);
            Run(NEXT);
            Assert.Equal("third", Selected());
            // At the last item Next is disabled, while Previous still moves back.
            Assert.False(Command(NEXT).Enabled);
            Run(PREV);
            Assert.Equal("second", Selected());

            Run(GOTO);
            // Go-to opens the object's view, captioned with the object's name, and the view's text
            // gives that name and the message position.
            Assert.Equal("POU", engine.Frame.ActiveView.Caption);
            Assert.Equal("POU @ 7", engine.Frame.ActiveView.Control.Text);
        }
        finally { engine.Shutdown(); }
    }
}
