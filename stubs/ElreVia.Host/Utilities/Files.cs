// Stand-in for the IDE host framework: file helpers (AuthFile, LongPath) and the chunked memory stream.
using System.IO;

namespace PELTELOR.ElreVia.Utilities
{
    /// <summary>File operations of the host; the host's access checks are not part of this stand-in, so these are the plain file calls.</summary>
    public static class AuthFile
    {
        public static AuthFileStream Create(string stPath) => new AuthFileStream(stPath, FileMode.Create);
        public static string ReadAllText(string stPath, System.Text.Encoding encoding) => File.ReadAllText(stPath, encoding);
        public static void WriteAllText(string stPath, string stContents) => File.WriteAllText(stPath, stContents);
        public static void SetAttributes(string stPath, FileAttributes attributes) => File.SetAttributes(stPath, attributes);
        public static AuthFileStream OpenRead(string stPath) => new AuthFileStream(stPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        public static AuthFileStream Open(string stPath, FileMode mode, FileAccess access, FileShare share) => new AuthFileStream(stPath, mode, access, share);
        public static FileAttributes GetAttributes(string stPath) => File.GetAttributes(stPath);
        public static void WriteAllLines(string stPath, System.Collections.Generic.IEnumerable<string> lines) => File.WriteAllLines(stPath, lines);
        public static System.DateTime GetCreationTimeUtc(string stPath) => File.GetCreationTimeUtc(stPath);
        public static System.DateTime GetLastAccessTimeUtc(string stPath) => File.GetLastAccessTimeUtc(stPath);
        public static System.DateTime GetLastWriteTimeUtc(string stPath) => File.GetLastWriteTimeUtc(stPath);
        public static void SetCreationTimeUtc(string stPath, System.DateTime time) => File.SetCreationTimeUtc(stPath, time);
        public static void SetLastAccessTimeUtc(string stPath, System.DateTime time) => File.SetLastAccessTimeUtc(stPath, time);
        public static void SetLastWriteTimeUtc(string stPath, System.DateTime time) => File.SetLastWriteTimeUtc(stPath, time);
        public static AuthFileStream OpenWrite(string stPath) => new AuthFileStream(stPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
        public static bool Exists(string stPath) => File.Exists(stPath);
        public static void Delete(string stPath) => File.Delete(stPath);
        public static void Copy(string stSource, string stDest, bool bOverwrite) => File.Copy(stSource, stDest, bOverwrite);
        public static string GetSignatureFileName(string stPath) => stPath + ".signature";
        public static byte[] ReadAllBytes(string stPath) => File.ReadAllBytes(stPath);
        public static System.Security.AccessControl.FileSecurity GetAccessControl(string stPath) => File.GetAccessControl(stPath);
        public static void SetCreationTime(string stPath, System.DateTime time) => File.SetCreationTime(stPath, time);
        public static void SetLastWriteTime(string stPath, System.DateTime time) => File.SetLastWriteTime(stPath, time);
        public static void SetLastAccessTime(string stPath, System.DateTime time) => File.SetLastAccessTime(stPath, time);

        /// <summary>Writes (or overwrites) a zip file holding each file under the entry name of the same index.</summary>
        public static void PackIntoZip(string stZipFile, string[] astFiles, string[] astEntryNames)
        {
            using (var zip = new System.IO.Compression.ZipArchive(File.Create(stZipFile), System.IO.Compression.ZipArchiveMode.Create))
                for (int i = 0; i < astFiles.Length; i++)
                    System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(zip, astFiles[i], astEntryNames[i]);
        }
    }

    public static class LongPath
    {
        public static string GetExtension(string stPath) => Path.GetExtension(stPath);
        /// <summary>
        /// Unlike Combine and GetFullPath, this and the other LongPath calls convert no backslash,
        /// so on Unix-like systems a backslash stays part of the name (GetFileName("a\\b") gives
        /// "a\\b").
        /// </summary>
        public static string GetFileName(string stPath) => Path.GetFileName(stPath);
        /// <summary>Like the Windows path functions, takes '\\' as a folder separator too.</summary>
        public static string Combine(string stPath1, string stPath2) => Path.Combine(stPath1, stPath2).Replace('\\', Path.DirectorySeparatorChar);
        public static string GetDirectoryName(string stPath) => Path.GetDirectoryName(stPath);
        public static string GetFileNameWithoutExtension(string stPath) => Path.GetFileNameWithoutExtension(stPath);
        /// <summary>
        /// As in Combine, a backslash counts as a folder separator here, whereas .NET's
        /// Path.GetFullPath on Unix-like systems keeps it as an ordinary file-name character.
        /// </summary>
        public static string GetFullPath(string stPath) => Path.GetFullPath(stPath.Replace('\\', Path.DirectorySeparatorChar));
        public static bool IsPathRooted(string stPath) => Path.IsPathRooted(stPath);
    }

    /// <summary>A memory stream for large contents.</summary>
    public class ChunkedMemoryStream : MemoryStream
    {
    }
}
