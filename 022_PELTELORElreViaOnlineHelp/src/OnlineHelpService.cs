using System;

using PELTELOR.ElreVia.Core.OnlineHelp;
using PELTELOR.ElreVia.HtmlHelp;

namespace PELTELOR.ElreVia.OnlineHelp
{
    /// <summary>
    /// The built-in help service: shows the page in the help client that Common.StartOnlineHelp chooses.
    /// </summary>
    internal class OnlineHelpService : IOnlineHelpService
    {
        public void ShowIndex() { Show(client => client.ShowIndex()); }

        public void ShowContents() { Show(client => client.ShowContents()); }

        public void ShowSearch() { Show(client => client.ShowSearch()); }

        private static void Show(Action<IOnlineHelpClient> show)
        {
            // Without a client the start failure has already been reported.
            IOnlineHelpClient client = Common.StartOnlineHelp();
            if (client == null) return;
            try { show(client); }
            catch (Exception e) { Common.CannotNavigateOnlineHelp(e.Message); }
        }
    }
}
