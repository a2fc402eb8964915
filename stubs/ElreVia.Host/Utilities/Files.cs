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
        public static FileStream OpenRead(string stPath) => File.OpenRead(stPath);
        public static bool Exists(string stPath) => File.Exists(stPath);
        public static void Delete(string stPath) => File.Delete(stPath);
        public static void Copy(string stSource, string stDest, bool bOverwrite) => File.Copy(stSource, stDest, bOverwrite);
        public static string GetSignatureFileName(string stPath) => stPath + ".signature";
    }

    public static class LongPath
    {
        public static string GetExtension(string stPath) => Path.GetExtension(stPath);
    }

    /// <summary>A memory stream for large contents.</summary>
    public class ChunkedMemoryStream : MemoryStream
    {
    }
}
