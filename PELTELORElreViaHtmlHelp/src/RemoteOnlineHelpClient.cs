using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace PELTELOR.ElreVia.HtmlHelp
{
    /// <summary>
    /// Talks to the running help viewer program: once ready, the viewer listens on 127.0.0.1 and writes its
    /// port to GetPortFile(the id of the process that started it). Each request is one line ("index",
    /// "contents", "search", "detach"); the viewer answers "ok" or the reason of its failure.
    /// </summary>
    public class RemoteOnlineHelpClient : IOnlineHelpClient
    {
        private readonly string _stRemoteOnlineHelp;
        private TcpClient _client;
        private StreamReader _reader;
        private StreamWriter _writer;

        public RemoteOnlineHelpClient(string stRemoteOnlineHelp)
        {
            _stRemoteOnlineHelp = stRemoteOnlineHelp;
        }

        public static string GetPortFile(int nProcessId)
        {
            return Path.Combine(Path.GetTempPath(), string.Format("OnlineHelp2.{0}.port", nProcessId));
        }

        public void Attach()
        {
            int nPort = int.Parse(File.ReadAllText(GetPortFile(Process.GetCurrentProcess().Id)).Trim());
            _client = new TcpClient("127.0.0.1", nPort);
            NetworkStream stream = _client.GetStream();
            _reader = new StreamReader(stream);
            _writer = new StreamWriter(stream) { AutoFlush = true };
        }

        public void Detach()
        {
            if (_client == null) return;
            try { Send("detach"); }
            finally { _client.Close(); _client = null; }
        }

        public void ShowIndex() { Send("index"); }

        public void ShowContents() { Send("contents"); }

        public void ShowSearch() { Send("search"); }

        private void Send(string stRequest)
        {
            if (_client == null) throw new InvalidOperationException(string.Format("Not attached to {0}.", _stRemoteOnlineHelp));
            _writer.WriteLine(stRequest);
            string stReply = _reader.ReadLine();
            if (stReply != "ok") throw new InvalidOperationException(stReply ?? string.Format("{0} closed the connection.", _stRemoteOnlineHelp));
        }
    }
}
