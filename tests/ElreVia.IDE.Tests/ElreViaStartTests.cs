using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

// Starts ElreVia.exe with mono the way a user does (under xvfb-run) and checks what it prints and returns.
public class ElreViaStartTests
{
    static readonly string s_exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..",
        "023_PELTELORElreViaMain", "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48", "ElreVia.exe"));

    static Process Start(string args) =>
        Process.Start(new ProcessStartInfo("mono", $"\"{s_exe}\" {args}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });

    static (int code, string stdout, string stderr) Run(string args)
    {
        using (var p = Start(args))
        {
            var err = p.StandardError.ReadToEndAsync();
            var stdout = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            // Mono's X11 start-up may warn on stderr when the display's locale is unset; that is not the IDE's output.
            return (p.ExitCode, stdout, err.Result.Replace("Could not set X locale modifiers\n", ""));
        }
    }

    [Fact]
    public void NoUIWithoutProfileFails() => Assert.Equal((1, "", "Please specify a profile: --profile=\"<profile name>\".\n"), Run("--noUI"));

    [Fact]
    public void NoUIWithUnknownProfileFails() => Assert.Equal((1, "", "Invalid profile: 'Nope'.\n"), Run("--noUI --profile=Nope"));

    [Fact]
    public void NoUIWithProfileStartsAndShutsDown() => Assert.Equal((0, "", ""), Run("--noUI --profile=ELREVIA"));

    [Fact]
    public void NoUIWithUnknownBatchCommandFails() =>
        Assert.Equal((1, "", "ELREVIA could not be run: Unknown command: no such\n"), Run("--noUI --profile=ELREVIA \"--executecommand=no such\""));

    [Fact]
    public void CultureSetsTheUICulture() => Assert.Equal((1, "", "Ungültiges Profil: 'Nope'.\n"), Run("--noUI --culture=de-DE --profile=Nope"));

    [Fact]
    public void InvalidCultureIsReported()
    {
        var (code, _, stderr) = Run("--noUI --culture=xx-bogus --profile=ELREVIA");
        Assert.Equal(1, code);
        Assert.Contains("xx-bogus", stderr);
    }

    [Fact]
    public void CorruptedInstallationDoesNotStart()
    {
        var stCorrupted = Path.Combine(Path.GetDirectoryName(s_exe), "Corrupted");
        File.WriteAllText(stCorrupted, "");
        try
        {
            // Were it to start, the unknown command would fail with exit code 1.
            Assert.Equal((0, "The ELREVIA installation is corrupted. Please repair or reinstall ELREVIA.\n", ""),
                Run("--noUI --profile=ELREVIA --executecommand=bogus"));
        }
        finally { File.Delete(stCorrupted); }
    }

    [Fact]
    public void FrameWindowOpensAndClosesCleanly()
    {
        // A profile of its own gives the frame a title that no other test process on the display shows.
        var stProfiles = Path.Combine(Path.GetDirectoryName(s_exe), "Profiles");
        File.Copy(Path.Combine(stProfiles, "ELREVIA.profile"), Path.Combine(stProfiles, "WindowTest.profile"), true);
        using (var p = Start("--profile=WindowTest"))
        {
            var display = XOpenDisplay(null);
            Assert.NotEqual(IntPtr.Zero, display);
            IntPtr window = IntPtr.Zero;
            for (int i = 0; i < 300 && window == IntPtr.Zero && !p.HasExited; i++, Thread.Sleep(100))
                window = FindWindow(display, XDefaultRootWindow(display), "ELREVIA - WindowTest");
            Assert.NotEqual(IntPtr.Zero, window);
            var e = new XClientMessageEvent { type = 33, window = window, format = 32,
                message_type = XInternAtom(display, "WM_PROTOCOLS", false), l0 = XInternAtom(display, "WM_DELETE_WINDOW", false) };
            XSendEvent(display, window, false, IntPtr.Zero, ref e);
            XFlush(display);
            XCloseDisplay(display);
            Assert.True(p.WaitForExit(30000));
            Assert.Equal(0, p.ExitCode);
        }
    }

    static IntPtr FindWindow(IntPtr display, IntPtr parent, string stTitle)
    {
        XQueryTree(display, parent, out _, out _, out var children, out int n);
        try
        {
            for (int i = 0; i < n; i++)
            {
                var w = Marshal.ReadIntPtr(children, i * IntPtr.Size);
                if (XFetchName(display, w, out var name) != 0 && name != IntPtr.Zero)
                {
                    bool bMatch = Marshal.PtrToStringAnsi(name) == stTitle;
                    XFree(name);
                    if (bMatch) return w;
                }
                var found = FindWindow(display, w, stTitle);
                if (found != IntPtr.Zero) return found;
            }
            return IntPtr.Zero;
        }
        finally { if (children != IntPtr.Zero) XFree(children); }
    }

    [StructLayout(LayoutKind.Sequential, Size = 192)]
    struct XClientMessageEvent
    {
        public int type; public IntPtr serial; public int send_event; public IntPtr display; public IntPtr window;
        public IntPtr message_type; public int format; public IntPtr l0, l1, l2, l3, l4;
    }

    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
    [DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport("libX11.so.6")] static extern int XQueryTree(IntPtr display, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out int n);
    [DllImport("libX11.so.6")] static extern int XFetchName(IntPtr display, IntPtr w, out IntPtr name);
    [DllImport("libX11.so.6")] static extern int XFree(IntPtr data);
    [DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr display, string name, bool bOnlyIfExists);
    [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr display, IntPtr w, bool bPropagate, IntPtr mask, ref XClientMessageEvent e);
    [DllImport("libX11.so.6")] static extern int XFlush(IntPtr display);
    [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);
}
