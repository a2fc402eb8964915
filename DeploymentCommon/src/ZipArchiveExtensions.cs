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

    /// <summary>
    /// Copies the named entry into the destination archive under the same name; does nothing
    /// when the source has no such entry.
    /// </summary>
    public static async Task CopyToAsync(this ZipArchive source, ZipArchive destination, string entryName, CancellationToken cancellationToken = default)
    {
        var entry = source.SafeGetEntry(entryName);
        if (entry == null) return;
        using var input = entry.Open();
        using var output = destination.CreateEntry(entry.FullName).Open();
        await input.CopyToAsync(output, cancellationToken);
    }

    public static ZipArchiveEntry CreateEntry(this ZipArchive archive, string entryName, byte[] content)
    {
        var entry = archive.CreateEntry(entryName);
        using var output = entry.Open();
        output.Write(content, 0, content.Length);
        return entry;
    }
}
