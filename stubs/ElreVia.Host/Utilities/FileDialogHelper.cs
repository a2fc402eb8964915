// Stand-in for the IDE host framework: keeps a file dialog's folder and file name per dialog key for
// the process's lifetime.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Utilities
{
    public static class FileDialogHelper
    {
        static readonly Dictionary<Guid, string> s_lastFiles = new Dictionary<Guid, string>();

        /// <summary>Opens the dialog where the dialog of that key was last confirmed, and remembers the file it confirms now.</summary>
        public static void RestoreState(FileDialog dialog, Guid dialogGuid)
        {
            if (s_lastFiles.TryGetValue(dialogGuid, out var stLast))
            {
                dialog.InitialDirectory = Path.GetDirectoryName(stLast);
                dialog.FileName = Path.GetFileName(stLast);
            }
            dialog.FileOk += (s, e) => s_lastFiles[dialogGuid] = dialog.FileName;
        }
    }
}
