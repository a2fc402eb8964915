// Stand-in for the help viewer program (OnlineHelp2.exe). It takes --pid --rootchm --syncfile --culture
// --extensionfolder [--fallbackrootchm] [--logfile]. Once ready it listens on 127.0.0.1, writes its port to
// "OnlineHelp2.<pid>.port" in the temp folder and deletes the sync file. Each request line ("index",
// "contents", "search") shows that tab of the root help file in its window, is written to the log file
// and answered "ok"; "detach" or the end of the process <pid> ends it. It has no help files to render.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

static class OnlineHelp2
{
    static string s_stLogFile;

    [STAThread]
    static int Main(string[] args)
    {
        string Get(string stName) => args.Where(a => a.StartsWith("--" + stName + "=")).Select(a => a.Substring(stName.Length + 3).Trim('"')).FirstOrDefault();
        int nPid = int.Parse(Get("pid"));
        string stRootChm = Get("rootchm"), stSyncFile = Get("syncfile");
        s_stLogFile = Get("logfile");
        // Logged before the window exists: its handle may be created early, and the sync file it then
        // removes tells the IDE that the viewer has started.
        Log($"start {stRootChm}");
        var form = new Form { Text = "Online Help", Width = 600, Height = 400 };
        var label = new Label { Dock = DockStyle.Fill, Text = stRootChm };
        form.Controls.Add(label);
        form.HandleCreated += (s, e) =>
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string stPortFile = Path.Combine(Path.GetTempPath(), $"OnlineHelp2.{nPid}.port");
            File.WriteAllText(stPortFile, ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            form.FormClosed += (s2, e2) => { listener.Stop(); File.Delete(stPortFile); };
            if (stSyncFile != null) File.Delete(stSyncFile);
            new Thread(() => Serve(listener, form, label, stRootChm)) { IsBackground = true }.Start();
        };
        var timer = new System.Windows.Forms.Timer { Interval = 1000 };
        timer.Tick += (s, e) => { try { Process.GetProcessById(nPid); } catch (ArgumentException) { form.Close(); } };
        timer.Start();
        Application.Run(form);
        return 0;
    }

    static void Log(string stLine)
    {
        if (!string.IsNullOrEmpty(s_stLogFile)) File.AppendAllText(s_stLogFile, stLine + Environment.NewLine);
    }

    static void Serve(TcpListener listener, Form form, Label label, string stRootChm)
    {
        try
        {
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                using (var reader = new StreamReader(client.GetStream()))
                using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
                {
                    string stRequest;
                    while ((stRequest = reader.ReadLine()) != null)
                    {
                        if (stRequest == "detach")
                        {
                            writer.WriteLine("ok");
                            form.BeginInvoke(new Action(form.Close));
                            return;
                        }
                        if (stRequest != "index" && stRequest != "contents" && stRequest != "search")
                        {
                            writer.WriteLine($"Unknown request: {stRequest}");
                            continue;
                        }
                        Log($"{stRequest} {stRootChm}");
                        form.BeginInvoke(new Action(() => label.Text = $"{stRootChm} ({stRequest})"));
                        writer.WriteLine("ok");
                    }
                }
            }
        }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }
}
