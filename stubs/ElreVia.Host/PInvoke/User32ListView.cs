// Stand-in for the IDE host framework's Windows calls (user32) on list views: the messages are answered
// from the WinForms list view itself; this host's list view has no separate header window, and mouse
// hover tracking is not offered.
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.PInvoke
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int left, top, right, bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int x, y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct TRACKMOUSEEVENTS { public uint cbSize; public uint dwFlags; public IntPtr hWnd; public uint dwHoverTime; }

    [StructLayout(LayoutKind.Sequential)]
    public struct LVHITTESTINFO { public POINT pt; public uint flags; public int iItem; public int iSubItem; public int iGroup; }

    public static partial class User32
    {
        const int LVM_GETHEADER = 0x101F, LVM_SUBITEMHITTEST = 0x1039;

        /// <summary>LVM_GETHEADER: no header window (zero); other messages are not handled (zero).</summary>
        public static IntPtr SendMessage(IntPtr hWnd, int nMsg, int wParam, int lParam) => IntPtr.Zero;

        /// <summary>LVM_SUBITEMHITTEST: the item and column at the point, -1 where there is none.</summary>
        public static IntPtr SendMessage(IntPtr hWnd, int nMsg, int wParam, ref LVHITTESTINFO info)
        {
            info.iItem = info.iSubItem = -1;
            if (nMsg != LVM_SUBITEMHITTEST || !(Control.FromHandle(hWnd) is ListView listView)) return IntPtr.Zero;
            int x = 0;
            for (int i = 0; i < listView.Columns.Count; x += listView.Columns[i].Width, i++)
                if (info.pt.x >= x && info.pt.x < x + listView.Columns[i].Width) info.iSubItem = i;
            var item = listView.GetItemAt(Math.Max(0, info.pt.x), info.pt.y);
            if (item != null) info.iItem = item.Index;
            return new IntPtr(info.iItem);
        }

        public static bool GetWindowRect(IntPtr hWnd, ref RECT rect)
        {
            var control = Control.FromHandle(hWnd);
            if (control == null) return false;
            var r = control.RectangleToScreen(control.ClientRectangle);
            rect = new RECT { left = r.Left, top = r.Top, right = r.Right, bottom = r.Bottom };
            return true;
        }

        public static bool TrackMouseEvent(ref TRACKMOUSEEVENTS tme) => false;
    }
}
