// Stand-in for the help web server of the online help: serves the files of the folder --root=<folder> over
// HTTP on 127.0.0.1 (--port=<n>, a free port when left out). It prints "http://127.0.0.1:<port>/" once it
// listens, then one "<method> <path> <status>" line per request, and ends when its standard input closes.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

static class HelpServer
{
    static int Main(string[] args)
    {
        string Get(string stName) => args.Where(a => a.StartsWith("--" + stName + "=")).Select(a => a.Substring(stName.Length + 3)).FirstOrDefault();
        string stRoot = Path.GetFullPath(Get("root") ?? ".");
        int nPort = int.Parse(Get("port") ?? "0");
        if (nPort == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            nPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var listener = new HttpListener();
        string stPrefix = $"http://127.0.0.1:{nPort}/";
        listener.Prefixes.Add(stPrefix);
        listener.Start();
        Console.WriteLine(stPrefix);
        new Thread(() => { while (Console.In.Read() >= 0) { } listener.Stop(); }) { IsBackground = true }.Start();
        while (true)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception) { return 0; }
            var stPath = Path.GetFullPath(Path.Combine(stRoot, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/')));
            if (Directory.Exists(stPath)) stPath = Path.Combine(stPath, "index.html");
            bool bFound = stPath.StartsWith(stRoot) && File.Exists(stPath);
            context.Response.StatusCode = bFound ? 200 : 404;
            if (bFound)
            {
                var content = File.ReadAllBytes(stPath);
                context.Response.ContentType = "text/html";
                context.Response.ContentLength64 = content.Length;
                if (context.Request.HttpMethod != "HEAD") context.Response.OutputStream.Write(content, 0, content.Length);
            }
            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {context.Response.StatusCode}");
            context.Response.Close();
        }
    }
}
