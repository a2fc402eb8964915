// Stand-in for the IDE host framework's Windows calls (kernel32). On Linux the process keeps the
// standard streams it was started with: there is no console to attach, so no handle is replaced.
using System;
using Microsoft.Win32.SafeHandles;

namespace PELTELOR.ElreVia.PInvoke
{
    public enum StdHandleType { Input = -10, Output = -11, Error = -12 }

    public static class Kernel32
    {
        public static SafeFileHandle GetStdHandle(StdHandleType type) => new SafeFileHandle(new IntPtr(-1), false);

        /// <summary>The standard streams already are the parent's console.</summary>
        public static bool AttachConsole(int nProcessId) => true;

        public static bool AllocConsole() => false;

        public static bool SetStdHandle(StdHandleType type, SafeFileHandle handle) => false;
    }
}
