// Stand-in for the IDE host framework: the long-path file and directory helpers and the repository file
// helpers (the plain file calls: Mono has no path length limit to work around).
using System.IO;

namespace PELTELOR.ElreVia.Utilities
{
    public static class LongPathFile
    {
        public static bool Exists(string stPath) => File.Exists(stPath);
        public static byte[] ReadAllBytes(string stPath) => File.ReadAllBytes(stPath);
        public static string[] ReadAllLines(string stPath) => File.ReadAllLines(stPath);
        public static FileStream Open(string stPath, FileMode mode, FileAccess access, FileShare share, int nBufferSize, FileOptions options) => new FileStream(stPath, mode, access, share, nBufferSize, options);

        /// <summary>Deletes the file; with bThrowOnError false a failure is ignored.</summary>
        public static void Delete(string stPath, bool bThrowOnError, bool bRemoveReadOnly)
        {
            try
            {
                if (bRemoveReadOnly && File.Exists(stPath))
                    File.SetAttributes(stPath, FileAttributes.Normal);
                File.Delete(stPath);
            }
            catch (IOException) when (!bThrowOnError) { }
            catch (System.UnauthorizedAccessException) when (!bThrowOnError) { }
        }
    }

    public static class LongPathDirectory
    {
        public static bool Exists(string stPath) => Directory.Exists(stPath);
        public static string[] GetFiles(string stPath, string stPattern, SearchOption option) => Directory.GetFiles(stPath, stPattern, option);
        public static string[] GetDirectories(string stPath, string stPattern, SearchOption option) => Directory.GetDirectories(stPath, stPattern, option);

        /// <summary>Deletes the folder; with bThrowOnError false a failure is ignored.</summary>
        public static void Delete(string stPath, bool bRecursive, bool bThrowOnError, bool bRemoveReadOnly, bool bDeleteOnReboot)
        {
            try { Directory.Delete(stPath, bRecursive); }
            catch (IOException) when (!bThrowOnError) { }
            catch (System.UnauthorizedAccessException) when (!bThrowOnError) { }
        }
    }

    public static class FileSystemRepository
    {
        public static FileStream OpenRead(string stPath) => File.OpenRead(stPath);
        public static FileStream OpenWrite(string stPath) => File.Create(stPath);
        public static void CreateDirectoryIfNotExisting(string stPath) => Directory.CreateDirectory(stPath);
    }
}
