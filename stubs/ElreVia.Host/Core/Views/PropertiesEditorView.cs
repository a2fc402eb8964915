// Stand-in for the IDE host framework: the pages of an object's properties dialog and their factories, and
// the wizard pages that check their input before the dialog closes.
using System;
using System.Drawing;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.Core.Views
{
    public interface IPropertiesEditorView
    {
        void Initialize(IEditor editor);
        Control Control { get; }
    }

    public interface IPropertiesEditorViewFactory
    {
        IPropertiesEditorView Create(IMetaObjectStub mos);
        bool AcceptsObjectType(Type objectType, Type[] embeddedObjectTypes);
        string Name { get; }
        string Description { get; }
        Icon SmallIcon { get; }
        Icon LargeIcon { get; }
    }

    public interface IValidateableControl
    {
        /// <summary>False with a message and the control to focus when the input is not valid.</summary>
        bool Validate(ref string stMessage, ref Control failedControl);
    }
}
