/*
 * Creates help services by delegating to Common.CreateOnlineHelpService, so the OEM service
 * override applies here too.
 */
namespace PELTELOR.ElreVia.OnlineHelp
{
    using PELTELOR.ElreVia.Core.OnlineHelp;
    using PELTELOR.ElreVia.Core.Components;
    
    [TypeGuid("{0E4A4978-352E-4187-B7F7-027CA04B1F10}")]
    public class OnlineHelpServiceProvider : IOnlineHelpServiceProvider
    {
        public IOnlineHelpService Create()
        {
            return Common.CreateOnlineHelpService();
        }
    }
}
