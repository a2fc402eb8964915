// Stand-in for the IDE host framework: the online help service and the providers that create it.
namespace PELTELOR.ElreVia.Core.OnlineHelp
{
    public interface IOnlineHelpService
    {
        void ShowIndex();
        void ShowContents();
        void ShowSearch();
    }

    public interface IOnlineHelpServiceProvider
    {
        IOnlineHelpService Create();
    }
}
