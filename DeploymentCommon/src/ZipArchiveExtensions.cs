using System.IO.Compression;

namespace Deployment.Common;

/// <summary>
/// Extensions for <see cref="ZipArchive"/>.
/// </summary>
public static class ZipArchiveExtensions
{
    /// <summary>
    /// Gets an entry by its '/'-separated name, also when the archive stores it with '\'
    /// separators; null when there is no such entry.
    /// </summary>
    public static ZipArchiveEntry? SafeGetEntry(this ZipArchive archive, string entryName)
        => archive.GetEntry(entryName) ?? archive.GetEntry(entryName.Replace('/', '\\'));
}
