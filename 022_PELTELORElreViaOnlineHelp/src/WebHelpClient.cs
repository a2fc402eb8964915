using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

using PELTELOR.ElreVia.HtmlHelp;

namespace PELTELOR.ElreVia.OnlineHelp
{
    /// <summary>
    /// The help on the web server: a topic "x.chm::/page.htm" is the page "server/language/page.htm". A page
    /// is shown in the default browser and noted in the log file given by --onlinehelplogfile.
    /// </summary>
    internal class WebHelpClient : IOnlineHelpClient
    {
        internal const int OnlineTimeoutSeconds = 10;

        private readonly string _stServer;

        internal WebHelpClient(string stServer)
        {
            _stServer = stServer.TrimEnd('/');
        }

        internal bool IsTopicAvailable(string[] urls, CultureInfo activeCulture)
        {
            return urls.Any(stUrl => Responds(GetUrl(stUrl.Substring(stUrl.IndexOf("::/", StringComparison.Ordinal) + 3), activeCulture), true));
        }

        internal bool CheckOnlineAvailable
        {
            get { return Responds(_stServer, false); }
        }

        public void ShowIndex() { Show("index", GetUrl("genindex.html", null)); }

        public void ShowContents() { Show("contents", GetUrl("index.html", null)); }

        public void ShowSearch() { Show("search", GetUrl("search.html", null)); }

        private string GetUrl(string stPage, CultureInfo culture)
        {
            culture = culture ?? OptionsHelper.OnlineHelpCulture ?? Thread.CurrentThread.CurrentUICulture;
            return string.Format("{0}/{1}/{2}", _stServer, culture.TwoLetterISOLanguageName, stPage);
        }

        /// <summary>
        /// A protocol error (such as 404) proves that the server answers; bPageOnly asks for the page itself.
        /// </summary>
        private static bool Responds(string stUrl, bool bPageOnly)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(stUrl);
                request.Method = "HEAD";
                request.Timeout = OnlineTimeoutSeconds * 1000;
                using (request.GetResponse()) { }
                return true;
            }
            catch (WebException e)
            {
                return !bPageOnly && e.Status == WebExceptionStatus.ProtocolError;
            }
        }

        private static void Show(string stWhat, string stUrl)
        {
            string stLogFile = APEnvironment.Engine.CommandLineManager.GetOption("onlinehelplogfile");
            if (!string.IsNullOrEmpty(stLogFile))
            {
                File.AppendAllText(stLogFile, string.Format("{0} {1}{2}", stWhat, stUrl, Environment.NewLine));
            }
            // Windows opens a web address in the default browser itself; elsewhere xdg-open does.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                Process.Start(new ProcessStartInfo("xdg-open", "\"" + stUrl + "\"") { UseShellExecute = false });
            else
                Process.Start(stUrl);
        }
    }
}
