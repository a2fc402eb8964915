namespace ELREVIA.Installer.WPF.ViewModels.Messages
{
    /// <summary>Asks the installations page to reload its installation data.</summary>
    public sealed class UpdateCurrentInstallationInformationMessage
    {
    }
}
