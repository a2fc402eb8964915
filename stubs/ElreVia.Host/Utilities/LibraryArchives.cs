// Stand-in for the IDE host framework: signed zip archives (compiled libraries), the password context of a
// project file being opened, and a guard against walking the same item twice.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace PELTELOR.ElreVia.Utilities
{
    /// <summary>A zip archive that may carry a signature (compiled libraries).</summary>
    public class AuthZipArchive : ZipArchive
    {
        public AuthZipArchive(Stream stream, ZipArchiveMode mode, bool bLeaveOpen) : base(stream, mode, bLeaveOpen) { }
    }

    /// <summary>The scope of opening one file whose project may ask for a password; this host asks for none.</summary>
    public sealed class PasswordContext : IDisposable
    {
        public PasswordContext(string stFile) { }
        public void Dispose() { }
    }

    public class EndlessRecursionAvoider
    {
        readonly HashSet<object> _visited = new HashSet<object>();
        /// <summary>True when the item was met before; the first call for an item records it.</summary>
        public bool IsAlreadyVisited(object item) => !_visited.Add(item);
    }
}
