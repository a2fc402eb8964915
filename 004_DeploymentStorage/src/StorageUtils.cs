namespace Deployment.Storage;

/// <summary>
/// Utility functions for implementing <see cref="IStorage"/> objects.
/// </summary>
public static class StorageUtils
{
    /// <summary>
    /// Validates a storage key.
    /// </summary>
    /// <param name="key">The key to be validated.</param>
    /// <param name="checkDirectoryDelimiters">Whether directory delimiters prefixes and suffixes should be checked.</param>
    /// <param name="paramName">The name of the parameter.</param>
    public static void ValidateKey(string key, bool checkDirectoryDelimiters, string paramName)
    {
        if (key is null) { throw new ArgumentNullException(paramName); }
        if (key.Length == 0) { throw new ArgumentException("Key is empty.", paramName); }
        if (checkDirectoryDelimiters)
        {
            if (key.Contains("\\")) { throw new ArgumentException(@"Key contains \.", paramName); }
            if (key.StartsWith("/")) { throw new ArgumentException($"Key starts with a directory delimiter.", paramName); }
            if (key.EndsWith("/")) { throw new ArgumentException($"Key ends with a directory delimiter.", paramName); }
        }
    }

    /// <summary>
    /// Split a storage key into prefix and file.
    /// </summary>
    /// <param name="storageKey">Storage key to be split.</param>
    /// <param name="prefix">Prefix.</param>
    /// <param name="file">File.</param>
    /// <param name="fileWithoutExtension">File name without extension.</param>
    /// <param name="extension">File extension.</param>
    public static void SplitStorageKey(string? storageKey, out string? prefix, out string? file, out string? fileWithoutExtension, out string? extension)
    {
        // Every out value starts as null, so a null key yields null for all four.
        prefix = default;
        file = default;
        fileWithoutExtension = default;
        extension = default;
        if (storageKey is null) { return; }
        var segments = storageKey.Split('/');
        // For "a/b/c.txt" the prefix is "a/b"; a key without "/" yields an empty prefix, not null.
        prefix = string.Join("/", segments.Take(segments.Length - 1));
        file = segments.Last();
        if (file.IndexOf('.') >= 0)
        {
            // Only the last dot separates the extension: "x.tar.gz" gives "x.tar" and "gz", and
            // ".env" gives an empty name and "env".
            var nameParts = file.Split('.');
            fileWithoutExtension = string.Join(".", nameParts.Take(nameParts.Length - 1));
            extension = nameParts.Last();
        }
        else
        {
            fileWithoutExtension = file;
            // An empty extension means no dot was found, unlike a trailing dot, which also gives
            // an empty extension but keeps the name before it.
            extension = "";
        }
    }

    /// <summary>
    /// Combines a storage object key's prefix with its file name.
    /// </summary>
    /// <param name="prefix">Prefix.</param>
    /// <param name="file">File name.</param>
    /// <returns>Concatenated storage object key.</returns>
    public static string CombineStorageKey(string? prefix, string file)
    {
        // Slashes at both ends are trimmed, so a null or empty prefix gives just the file: (null,
        // "f") gives "f" and ("a/", "f") gives "a/f".
        return ((prefix?.TrimEnd('/') + "/" + file).Trim('/'));
    }
}
