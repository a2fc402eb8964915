// Stand-in for the installation manager's command-line program (IPMCLI.exe) beside ElreVia.exe.
// --cdi completes the deferred installations in "DeferredInstall" beside it: with none pending there is
// nothing to do; pending ones cannot be installed without the installation manager, so it fails.
// -cldi="true" discards the pending deferred installations.
using System;
using System.IO;
using System.Linq;

static class IPMCLI
{
    static int Main(string[] args)
    {
        var stFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeferredInstall");
        if (args.Any(a => a.TrimStart('-').StartsWith("cldi=", StringComparison.OrdinalIgnoreCase)))
        {
            if (Directory.Exists(stFolder))
                Directory.Delete(stFolder, true);
            return 0;
        }
        if (!args.Any(a => a.TrimStart('-') == "cdi"))
        {
            Console.Error.WriteLine("Usage: IPMCLI --cdi [--af=<folder>] [--callingProcessId=<id>] | -cldi=\"true\"");
            return 1;
        }
        if (Directory.Exists(stFolder) && Directory.EnumerateFiles(stFolder, "*.plugin.dll*", SearchOption.AllDirectories).Any())
        {
            Console.WriteLine("The installation manager is not available: the deferred installations in " + stFolder + " cannot be completed.");
            return 1;
        }
        return 0;
    }
}
