/*
 * Starts ElreVia.exe under mono as a separate process and checks its exit code, standard output
 * and standard error. ProjectWriter.exe builds the project files the tests open. Each test run
 * keeps its files in a fresh temporary folder, and the programs' local data is redirected there
 * through XDG_DATA_HOME. Most tests run in --noUI mode and compare the whole (code, stdout,
 * stderr) triple. One test opens the real frame window, finds it on the X display through Xlib by
 * its title, and asks it to close the way a window manager would.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

// Starts ElreVia.exe with mono the way a user does (under xvfb-run) and checks what it prints and returns.
public class ElreViaStartTests
{
    /// <summary>
    /// The path climbs five folders from the test binaries to the solution root. The configuration
    /// folder is the name of the folder above the tests' own, so for a layout such as
    /// bin/Debug/net48 the test looks in the program's Debug output.
    /// </summary>
    static readonly string s_exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..",
        "023_PELTELORElreViaMain", "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48", "ElreVia.exe"));

    /// <summary>
    /// A GUID-named folder per run keeps these files apart from earlier runs. It is created when
    /// the class is first touched, and every other path below hangs off it.
    /// </summary>
    static readonly string s_stDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "elrevia-start-tests", Guid.NewGuid().ToString())).FullName;
    /// <summary>
    /// The sample sources live beside the exe's build tree, four folders above its output folder.
    /// </summary>
    static readonly string s_stSample = Path.Combine(Path.GetDirectoryName(s_exe), "..", "..", "..", "..", "examples", "ProjectWriter", "Sample");
    // The programs' local data (the device repository's folder) is the tests' own.
    static readonly string s_stData = Path.Combine(s_stDir, "data");

    /// <summary>
    /// Output and error are redirected so Run can read them. Pointing XDG_DATA_HOME at the test
    /// folder keeps the device repository out of the user's real data folder. stExe swaps the
    /// program, which WriteProject uses to run ProjectWriter.exe.
    /// </summary>
    static Process Start(string args, string stExe = null) =>
        Process.Start(new ProcessStartInfo("mono", $"\"{stExe ?? s_exe}\" {args}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            EnvironmentVariables = { ["XDG_DATA_HOME"] = s_stData } });

    /// <summary>A project written by the example from the sample files and options named.</summary>
    static string WriteProject(string stName, params string[] files)
    {
        // Arguments starting with "--" pass through as options, and the rest are sample file
        // names. For example, ("Cell.project", "Counter.st") becomes "--profile=ELREVIA
        // <dir>/Cell.project <sample>/Counter.st". The writer must exit with 0 and print nothing.
        string stPath = Path.Combine(s_stDir, stName);
        Assert.Equal((0, "", ""), Run($"--profile=ELREVIA {stPath} " + string.Join(" ", files.Select(f => f.StartsWith("--") ? f : Path.Combine(s_stSample, f))), Path.Combine(Path.GetDirectoryName(s_exe), "ProjectWriter.exe")));
        return stPath;
    }

    static (int code, string stdout, string stderr) Run(string args, string stExe = null)
    {
        using (var p = Start(args, stExe))
        {
            // Error output is drained in the background while output is read here, so the child
            // never blocks on a full pipe that nobody reads.
            var err = p.StandardError.ReadToEndAsync();
            var stdout = p.StandardOutput.ReadToEnd();
            // A hanging program fails this assertion after 60 seconds instead of stalling the run.
            Assert.True(p.WaitForExit(60000));
            // Mono's X11 start-up may warn on stderr when the display's locale is unset; that is not the IDE's output.
            return (p.ExitCode, stdout, err.Result.Replace("Could not set X locale modifiers\n", ""));
        }
    }

    /// <summary>
    /// The expected messages include the trailing newline, so any change in wording or punctuation
    /// fails these tests.
    /// </summary>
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
    public void BatchCommandWorksOnTheProjectNamedOnTheCommandLine()
    {
        // The project holds three sample sources, and the batch command writes its metrics as CSV
        // into the test folder.
        string stProject = WriteProject("Cell.project", "Counter.st", "Main.st", "ST_Motor.st"), stCsv = Path.Combine(s_stDir, "m.csv");
        Assert.Equal((0, "", ""), Run($"--noUI --profile=ELREVIA {stProject} \"--executecommand=view standardmetrics {stCsv}\""));
        var lines = File.ReadAllLines(stCsv);
        // The file must have exactly three lines. The first line is not checked, and the other two
        // start with Counter and Main, each with 2 as its second field.
        Assert.True(lines.Length == 3 && lines[1].StartsWith("\"Counter\";2;") && lines[2].StartsWith("\"Main\";2;"));
    }

    [Fact]
    public void ProjectChangedByTheBatchCommandIsSaved()
    {
        // Copy.project gets no sample files, so it starts empty.
        string stXml = Path.Combine(s_stDir, "Types.xml"), stCopy = WriteProject("Copy.project"), stCopyXml = Path.Combine(s_stDir, "Copy.xml");
        Assert.Equal(0, Run($"--noUI --profile=ELREVIA {WriteProject("Types.project", "ST_Motor.st")} \"--executecommand=plcopenxml export {stXml}\"").code);
        // Each step is its own process, so the third export can only show ST_Motor if the import
        // in the second run was saved to disk.
        Assert.Equal(0, Run($"--noUI --profile=ELREVIA {stCopy} \"--executecommand=plcopenxml import {stXml}\"").code);
        Assert.Equal(0, Run($"--noUI --profile=ELREVIA {stCopy} \"--executecommand=plcopenxml export {stCopyXml}\"").code);
        Assert.Contains("<dataType name=\"ST_Motor\">", File.ReadAllText(stCopyXml));
    }

    [Fact]
    public void ArchiveCarriesTheDeviceDescriptionAndTheSavedPersistentList()
    {
        // Where the device repository's import puts a description: the folder <type>/<id>/<version> below its own.
        string stDescription = Directory.CreateDirectory(Path.Combine(s_stData, "ELREVIA", "Devices", "4096", "1234", "1.0.0.0")).FullName;
        // The type, id and version in the XML match both the folder path above and the --device
        // option below.
        File.WriteAllText(Path.Combine(stDescription, "device.xml"), "<DeviceDescription><DeviceIdentification><Type>4096</Type><Id>1234</Id><Version>1.0.0.0</Version>"
            + "</DeviceIdentification><DeviceInfo><Name>Ctrl</Name></DeviceInfo></DeviceDescription>");
        string stArchive = Path.Combine(s_stDir, "Plant.projectarchive");
        Assert.Equal((0, "", ""), Run($"--noUI --profile=ELREVIA {WriteProject("Plant.project", "--device=4096,1234,1.0.0.0", "--persistent")} \"--executecommand=file savearchive {stArchive}\""));
        using (var archive = ZipFile.OpenRead(stArchive))
        {
            // The one entry whose name starts with this GUID is itself a zip. Single fails when
            // there are none or several.
            using (var device = new ZipArchive(archive.Entries.Single(e => e.FullName.StartsWith("{0c63867f-2b92-4c54-9f06-a94c6a675069}")).Open()))
                Assert.Contains(device.Entries, e => e.Name == "device.xml");
            // The project as ElreVia.exe opened and saved it still holds the list.
            using (var project = new ZipArchive(archive.GetEntry("Plant.project").Open()))
            using (var names = new StreamReader(project.GetEntry("__shared_data_storage_string_table__.auxiliary").Open(), Encoding.UTF8))
                Assert.Contains("PersistentVars", names.ReadToEnd());
        }
        // Extracted into a folder that does not exist yet, without the description in the repository: the project opens and the description is back.
        Directory.Delete(stDescription, true);
        // The "Extracted" folder does not exist yet, so extractarchive has to create it.
        string stExtracted = Path.Combine(s_stDir, "Extracted", "Plant.project");
        Assert.Equal((0, "", ""), Run($"--noUI --profile=ELREVIA \"--executecommand=file extractarchive {stArchive} {stExtracted}\""));
        // Opening the extracted project puts the device description back into the repository
        // folder deleted above. This run also overwrites the archive from the first save.
        Assert.Equal((0, "", ""), Run($"--noUI --profile=ELREVIA {stExtracted} \"--executecommand=file savearchive {stArchive}\""));
        Assert.True(File.Exists(Path.Combine(stDescription, "device.xml")));
    }

    /// <summary>
    /// The expected message is built with "/" separators, matching the Linux paths that mono
    /// reports.
    /// </summary>
    [Fact]
    public void ExtractingAMissingArchiveFails() =>
        Assert.Equal((1, "", $"ELREVIA could not be run: Could not find file \"{s_stDir}/None.projectarchive\"\n"),
            Run($"--noUI --profile=ELREVIA \"--executecommand=file extractarchive {s_stDir}/None.projectarchive {s_stDir}/None/Plant.project\""));

    /// <summary>
    /// The same export succeeds in the save test above, where a project is named on the command
    /// line. Here no project is given and the command is refused as disabled.
    /// </summary>
    [Fact]
    public void DisabledBatchCommandIsRefused() =>
        Assert.Equal((1, "", "ELREVIA could not be run: The command 'plcopenxml export' is disabled.\n"),
            Run($"--noUI --profile=ELREVIA \"--executecommand=plcopenxml export {s_stDir}/x.xml\""));

    /// <summary>
    /// With de-DE the same invalid profile is reported in German, which shows the switch takes
    /// effect before profile checking.
    /// </summary>
    [Fact]
    public void CultureSetsTheUICulture() => Assert.Equal((1, "", "Ungültiges Profil: 'Nope'.\n"), Run("--noUI --culture=de-DE --profile=Nope"));

    [Fact]
    public void InvalidCultureIsReported()
    {
        // Only the exit code and the echoed culture name are checked, not the full message.
        var (code, _, stderr) = Run("--noUI --culture=xx-bogus --profile=ELREVIA");
        Assert.Equal(1, code);
        Assert.Contains("xx-bogus", stderr);
    }

    [Fact]
    public void CorruptedInstallationDoesNotStart()
    {
        // An empty file named Corrupted beside the exe is enough for the program to report a
        // corrupted installation on stdout and exit with 0.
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
        // Copying with overwrite set lets repeated runs reuse the copy left by an earlier one.
        File.Copy(Path.Combine(stProfiles, "ELREVIA.profile"), Path.Combine(stProfiles, "WindowTest.profile"), true);
        // The title names the primary project, the one named on the command line.
        using (var p = Start("--profile=WindowTest " + WriteProject("Window.project")))
        {
            // Under load, the other tests' processes may keep the display busy for a moment.
            var display = XOpenDisplay(null);
            // XOpenDisplay(null) uses the DISPLAY variable. It is retried up to 50 times, 100 ms
            // apart, which is about five seconds.
            for (int i = 0; i < 50 && display == IntPtr.Zero; i++, Thread.Sleep(100))
                display = XOpenDisplay(null);
            Assert.NotEqual(IntPtr.Zero, display);
            // The handler is installed before the tree walk, so windows vanishing mid-walk cannot
            // end the test process.
            XSetErrorHandler(s_ignoreXErrors);
            IntPtr window = IntPtr.Zero;
            // The search polls for up to about 30 seconds (300 × 100 ms) and stops early if the
            // program exits. The title combines the profile name and the project name.
            for (int i = 0; i < 300 && window == IntPtr.Zero && !p.HasExited; i++, Thread.Sleep(100))
                window = FindWindow(display, XDefaultRootWindow(display), "ELREVIA - WindowTest - Window");
            Assert.NotEqual(IntPtr.Zero, window);
            // Type 33 is X11's ClientMessage, and format 32 means the data is read as longs.
            // WM_PROTOCOLS with WM_DELETE_WINDOW is the close request a window manager sends.
            var e = new XClientMessageEvent { type = 33, window = window, format = 32,
                message_type = XInternAtom(display, "WM_PROTOCOLS", false), l0 = XInternAtom(display, "WM_DELETE_WINDOW", false) };
            // With no propagation and an empty event mask, the event goes to the client that owns
            // the window.
            XSendEvent(display, window, false, IntPtr.Zero, ref e);
            XFlush(display);
            XCloseDisplay(display);
            // Exiting with 0 within 30 seconds of the close request is what counts as a clean
            // shutdown.
            Assert.True(p.WaitForExit(30000));
            Assert.Equal(0, p.ExitCode);
        }
    }

    /// <summary>
    /// Walks the window tree depth-first from parent and returns the first window whose WM_NAME
    /// equals stTitle, or zero. A failed query, for example on a window already destroyed, also
    /// yields zero for that branch.
    /// </summary>
    static IntPtr FindWindow(IntPtr display, IntPtr parent, string stTitle)
    {
        // XQueryTree returns 0 on failure. The error handler turns the X error into that return
        // value.
        if (XQueryTree(display, parent, out _, out _, out var children, out int n) == 0)
            return IntPtr.Zero;
        try
        {
            for (int i = 0; i < n; i++)
            {
                // children is an array of n window ids, each the size of a pointer.
                var w = Marshal.ReadIntPtr(children, i * IntPtr.Size);
                if (XFetchName(display, w, out var name) != 0 && name != IntPtr.Zero)
                {
                    // The name is compared before XFree releases its memory.
                    bool bMatch = Marshal.PtrToStringAnsi(name) == stTitle;
                    XFree(name);
                    if (bMatch) return w;
                }
                // Each child is searched below even when its own name was read and did not match.
                var found = FindWindow(display, w, stTitle);
                if (found != IntPtr.Zero) return found;
            }
            return IntPtr.Zero;
        }
        finally { if (children != IntPtr.Zero) XFree(children); }
    }

    /// <summary>
    /// The fields follow Xlib's client message layout with long data (l0..l4). Size 192 pads it to
    /// a full 64-bit XEvent, which XSendEvent reads in full.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 192)]
    struct XClientMessageEvent
    {
        public int type; public IntPtr serial; public int send_event; public IntPtr display; public IntPtr window;
        public IntPtr message_type; public int format; public IntPtr l0, l1, l2, l3, l4;
    }

    // The other test processes' windows on the display may go away during the walk; an X error
    // then fails only that call, instead of Xlib's default handler ending the test process.
    delegate int XErrorHandler(IntPtr display, IntPtr error);
    /// <summary>
    /// A static field keeps the delegate alive while Xlib holds a pointer to it, and returning 0
    /// ignores the error.
    /// </summary>
    static readonly XErrorHandler s_ignoreXErrors = (display, error) => 0;
    [DllImport("libX11.so.6")] static extern IntPtr XSetErrorHandler(XErrorHandler handler);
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
