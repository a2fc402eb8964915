// Stand-in for the IDE host framework: keeps a dialog's size (and position) per dialog GUID for the session.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Controls.Common
{
    public static class DialogHelper
    {
        static readonly Dictionary<Guid, Rectangle> s_states = new Dictionary<Guid, Rectangle>();

        public static void StoreState(Form form, Guid guid) => s_states[guid] = form.Bounds;

        public static void RestoreState(Form form, Guid guid)
        {
            if (s_states.TryGetValue(guid, out var bounds))
                form.Size = bounds.Size;
        }

        public static void RestoreStateWithPosition(Form form, Guid guid)
        {
            if (s_states.TryGetValue(guid, out var bounds))
            {
                form.StartPosition = FormStartPosition.Manual;
                form.Bounds = bounds;
            }
        }
    }
}
