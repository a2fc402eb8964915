/*
 * Runs ElreVia.exe under mono once per help command and checks the log of help actions it writes
 * and the addresses the fake xdg-open received. Each test gets its own temp folder, which holds
 * the fake browser script, the options file that names the help server, and the log. The
 * constructor sets the folder up and Dispose removes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Runs the help commands in ElreVia.exe (no UI), with the options in a fresh user folder, the help server
// stand-in for the web help and a browser that notes the address it is given.
public class OnlineHelpTests : IDisposable
{
    static readonly string s_bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
    /// <summary>
    /// The build configuration is the name of the folder above the test's output folder: for a base
    /// directory ending in Debug/net48/ it is Debug.
    /// </summary>
    static readonly string s_config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
    static readonly string s_exe = Path.Combine(s_bin, "023_PELTELORElreViaMain", "bin", s_config, "net48", "ElreVia.exe");
    readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public OnlineHelpTests()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "bin"));
        // The script appends its first argument as a line to the browser file, so a test sees
        // every address that was opened, and no file at all if none was.
        File.WriteAllText(Path.Combine(_dir, "bin", "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{_dir}/browser'\n");
        // chmod has to finish before the script is used, hence WaitForExit.
        Process.Start("chmod", $"+x \"{_dir}/bin/xdg-open\"").WaitForExit();
    }

    public void Dispose() => Directory.Delete(_dir, true);

    void SetServer(string stServer)
    {
        Directory.CreateDirectory(Path.Combine(_dir, "ELREVIA", "Options"));
        // A single options line of GUID, value name, type and value that sets the help server
        // address.
        File.WriteAllText(Path.Combine(_dir, "ELREVIA", "Options", "HKLM.txt"), $"{{AB91AD5B-A221-457b-B0A7-04DEC62342CB}}|Server|System.String|{stServer}\n");
    }

    string RunHelp(string stCommand)
    {
        var info = new ProcessStartInfo("mono", $"\"{s_exe}\" --noUI --profile=ELREVIA --culture=en-US \"--onlinehelplogfile={_dir}/log\" \"--executecommand=help {stCommand}\"")
        { UseShellExecute = false, RedirectStandardError = true, WorkingDirectory = _dir };
        // XDG_CONFIG_HOME points at the test folder, where SetServer writes the options. The extra
        // PATH entry comes first, so the fake xdg-open is found before any real one.
        info.EnvironmentVariables["XDG_CONFIG_HOME"] = _dir;
        info.EnvironmentVariables["PATH"] = Path.Combine(_dir, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        using (var p = Process.Start(info))
        {
            // Standard error is read to the end before waiting, so a full pipe cannot block the
            // process. The run must then end within 60 seconds, exit with 0 and write no error.
            var stErr = p.StandardError.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            Assert.True(p.ExitCode == 0, stErr);
            Assert.DoesNotContain("Error", stErr);
        }
        return File.ReadAllText(Path.Combine(_dir, "log"));
    }

    static string Chm => Path.Combine(Path.GetDirectoryName(s_exe), "Online Help", "en", "ELREVIA.chm");

    [Fact]
    public void HelpIndexOpensTheWebHelpPage()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "site", "en"));
        var server = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(s_bin, "stubs", "HelpServer", "bin", s_config, "net48", "HelpServer.exe")}\" \"--root={_dir}/site\"")
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        try
        {
            // The help server's first output line is its base address, which ends in a slash as
            // the expected URLs show.
            var stServer = server.StandardOutput.ReadLine();
            SetServer(stServer);
            Assert.Equal($"index {stServer}en/genindex.html\n", RunHelp("index"));
            Assert.Equal($"{stServer}en/genindex.html\n", File.ReadAllText(Path.Combine(_dir, "browser")));
        }
        finally { server.StandardInput.Close(); server.WaitForExit(10000); }
    }

    [Fact]
    public void HelpContentsOpensTheViewerWithoutAServer() =>
        Assert.Equal($"start {Chm}\ncontents {Chm}\n", RunHelp("contents"));

    [Fact]
    public void HelpSearchFallsBackToTheViewerWhenTheServerIsDown()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The port comes from a listener that is stopped at once, so nothing listens on it and the
        // configured help server cannot be reached.
        int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        SetServer($"http://127.0.0.1:{nPort}/");
        Assert.Equal($"start {Chm}\nsearch {Chm}\n", RunHelp("search"));
        Assert.False(File.Exists(Path.Combine(_dir, "browser")));
    }
}
