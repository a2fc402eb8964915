// Stand-in for the IDE host framework: sets the Windows high-DPI compatibility flags of the program.
// Outside Windows there are no such flags, so nothing changes and no restart is needed.
namespace PELTELOR.ElreVia.Utilities
{
    public static class HighDpiAppCompatHelper
    {
        public static void SetupAppCompat(out bool bNeedsRestart) => bNeedsRestart = false;
    }
}
