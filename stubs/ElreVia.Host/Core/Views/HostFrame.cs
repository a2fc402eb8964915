// Stand-in for the IDE host framework: the frame, a plain window with one menu that lists the
// registered commands and runs the chosen one.
using System;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.Core.Views
{
    [TypeGuid("{F9E83065-701C-4cb4-90D4-DDC4C1FB8EB6}")]
    class HostFrame : IFrame
    {
        public HostFrame()
        {
            Form = new Form { Text = "ELREVIA - " + ComponentManager.Singleton.ActiveProfileName, Width = 800, Height = 600 };
            var menu = new ToolStripMenuItem("&Commands");
            foreach (var command in ((HostEngine)SystemInstances.Engine).Commands)
            {
                if (!command.IsVisible(false)) continue;
                var item = new ToolStripMenuItem(command.Name) { ToolTipText = command.ToolTipText, Enabled = command.Enabled };
                item.Click += (s, e) =>
                {
                    try { command.ExecuteBatch(command.CreateBatchArguments()); }
                    catch (Exception ex) { SystemInstances.MessageService.Error(ex.Message, "CommandFailed"); }
                };
                menu.DropDownItems.Add(item);
                command.AddedToUI();
            }
            var strip = new MenuStrip();
            strip.Items.Add(menu);
            Form.MainMenuStrip = strip;
            Form.Controls.Add(strip);
        }

        public Form Form { get; }
    }
}
