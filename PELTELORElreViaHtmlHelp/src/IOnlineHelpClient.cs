namespace PELTELOR.ElreVia.HtmlHelp
{
    /// <summary>
    /// Shows a place of the online help: in the help viewer program or on the help web server.
    /// </summary>
    public interface IOnlineHelpClient
    {
        void ShowIndex();
        void ShowContents();
        void ShowSearch();
    }
}
