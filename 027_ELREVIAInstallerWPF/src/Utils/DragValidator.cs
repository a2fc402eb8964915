/*
 * Decides whether a drag carries a file this installer accepts: exactly one path, either a
 * .package zip that contains a root "manifest.xml" entry or any .msi file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;

namespace ELREVIA.Installer.WPF.Utils;

public static class DragValidator
{
    public static bool IsValidDrop(IDataObject eventData)
    {
        if (eventData.GetDataPresent(DataFormats.FileDrop, false)
            && eventData.GetData(DataFormats.FileDrop, false) is string[] paths
            && paths.Length == 1)
        {
            try
            {
                // The extension comparison is case-sensitive. Any other extension, or any
                // exception while opening the zip, gives false.
                if (Path.GetExtension(paths[0]) is ".package")
                {
                    using var zip = ZipFile.OpenRead(paths[0]);
                    return zip.Entries.Any(entry => entry.FullName == "manifest.xml");
                }
                else if (Path.GetExtension(paths[0]) is ".msi")
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        } return false;
    }
}
