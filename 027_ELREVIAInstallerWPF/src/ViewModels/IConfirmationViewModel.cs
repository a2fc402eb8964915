/*
 * Confirmation dialog state: info and warning texts, whether warnings exist, and the user's
 * confirmation flag.
 */
namespace ELREVIA.Installer.WPF.ViewModels
{
    public interface IConfirmationViewModel
    {
        bool IsConfirmed { get; set; }

        bool HasWarnings { get; }

        string? InfoHeader { get; }

        string? WarningHeader { get; }

        string? WarningConfirmationText { get; }

        string? GetInfoText();
        string? GetWarningText();
    }
}
