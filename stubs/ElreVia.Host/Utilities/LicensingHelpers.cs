// Stand-in for the IDE host framework: the file stream of AuthFile, directory and enumerable helpers.
using System.Collections.Generic;
using System.IO;

namespace PELTELOR.ElreVia.Utilities
{
    public class AuthFileStream : FileStream
    {
        public AuthFileStream(string stPath, FileMode mode) : base(stPath, mode) { }
        public AuthFileStream(string stPath, FileMode mode, FileAccess access, FileShare share) : base(stPath, mode, access, share) { }
    }

    public static class FileSystemHelper
    {
        public static void CreateDirectoryIfNotExisting(string stPath)
        {
            if (!Directory.Exists(stPath))
                Directory.CreateDirectory(stPath);
        }
    }

    public static class EnumerableExtensions
    {
        public static LList<T> ToLList<T>(this IEnumerable<T> items) => new LList<T>(items);

        /// <summary>Adds the items; null adds nothing.</summary>
        public static void AddRange<T>(this ISet<T> set, IEnumerable<T> items)
        {
            if (items != null)
                set.UnionWith(items);
        }

        public static IEnumerable<T> ToEnumerable<T>(this T item) { yield return item; }
    }
}
