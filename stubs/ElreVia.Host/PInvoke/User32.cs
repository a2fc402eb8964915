// Stand-in for the IDE host framework's Windows calls (user32).
using System.Threading;

namespace PELTELOR.ElreVia.PInvoke
{
    public static partial class User32
    {
        /// <summary>Waits a short while for window messages; the caller then pumps them.</summary>
        public static void WaitMessage() => Thread.Sleep(10);
    }
}
