// Stand-in for the licence gateway server (ticket information, activation, return and confirmation scripts
// under /gateways/). It knows no ticket and refuses every request with HTTP 403 and its reason as text;
// it makes no licence and passes no check. It listens on 127.0.0.1 only.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace LicenseGateway
{
    public sealed class LicenseGatewayServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly Thread _thread;

        public LicenseGatewayServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int nPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + nPort;
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>The server's address, without a trailing slash.</summary>
        public string Url { get; }

        /// <summary>The reason the server gives for refusing a request about that ticket.</summary>
        public static string Refusal(string stTicketId) => $"The license server does not know the ticket '{stTicketId}'. No license is activated.";

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                string stBody;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    stBody = reader.ReadToEnd();
                var answer = Encoding.UTF8.GetBytes(Refusal(HttpUtility.ParseQueryString(stBody)["ticketId"]));
                context.Response.StatusCode = 403;
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
