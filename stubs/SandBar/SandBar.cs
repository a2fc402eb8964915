// Stand-in for TD.SandBar (a menu library that is not served): a menu bar whose items pop up as a
// WinForms context menu; Show waits until the menu closes and returns the chosen item.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TD.SandBar
{
    public class MenuButtonItem
    {
        public MenuButtonItem(string stText) { Text = stText; }
        public string Text { get; set; }
        public object Tag { get; set; }
        public bool Enabled { get; set; } = true;
        public bool BeginGroup { get; set; }
        public Icon Icon { get; set; }
    }

    public class MenuBarItem : MenuButtonItem
    {
        public MenuBarItem(string stText) : base(stText) { }
        public List<MenuButtonItem> Items { get; } = new List<MenuButtonItem>();

        /// <summary>Shows the items at that point of the control; null when the menu closes without a choice.</summary>
        public MenuButtonItem Show(Control control, Point point)
        {
            MenuButtonItem clicked = null;
            using (var menu = new ContextMenuStrip())
            {
                foreach (var item in Items)
                {
                    if (item.BeginGroup && menu.Items.Count > 0) menu.Items.Add(new ToolStripSeparator());
                    var menuItem = new ToolStripMenuItem(item.Text, item.Icon?.ToBitmap()) { Enabled = item.Enabled };
                    var chosen = item;
                    menuItem.Click += (s, e) => clicked = chosen;
                    menu.Items.Add(menuItem);
                }
                bool bClosed = false;
                menu.Closed += (s, e) => bClosed = true;
                menu.Show(control, point);
                while (!bClosed && !control.IsDisposed)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(10);
                }
                Application.DoEvents();
            }
            return clicked;
        }
    }

    public class MenuBar : Control
    {
        public List<MenuBarItem> Items { get; } = new List<MenuBarItem>();
    }
}
