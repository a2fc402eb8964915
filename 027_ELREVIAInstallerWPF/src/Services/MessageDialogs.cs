/*
 * Maps the program's dialog type and button choice onto a message box shown by
 * IDialogService.ShowMessage. It then turns the box's nullable bool answer into a flag result.
 */
using System.Windows;

namespace ELREVIA.Installer.WPF.Services;

public enum MessageDialogType { Information, Question, Caution, Warning, Error }

public enum MessageDialogButton { OK, YesNo, YesNoCancel }

/// <summary>
/// Flags lets a caller test several answers in one check, for example Yes | No.
/// </summary>
[Flags]
public enum MessageDialogResult { None = 0, OK = 1, Yes = 2, No = 4, Cancel = 8 }

/// <summary>Message dialogs with a result flag, shown through <see cref="IDialogService.ShowMessage"/>.</summary>
public static class MessageDialogs
{
    /// <summary>Shows the message; <paramref name="onAnswer"/> gets true (OK/Yes), false (No) or null (Cancel).</summary>
    public static async Task<MessageDialogResult> ShowMessageDialogAsync(this IDialogService dialogService, string title, string message, MessageDialogType type,
        MessageDialogButton button = MessageDialogButton.OK, Func<bool?, Task>? onAnswer = null)
    {
        // Caution and Warning share the warning icon; any other value gets the information icon.
        var image = type switch
        {
            MessageDialogType.Question => MessageBoxImage.Question,
            MessageDialogType.Caution or MessageDialogType.Warning => MessageBoxImage.Warning,
            MessageDialogType.Error => MessageBoxImage.Error,
            _ => MessageBoxImage.Information
        };
        // The first flag is true only for YesNoCancel, and the second is true for every choice
        // except OK.
        var answer = dialogService.ShowMessage(message, title, button is MessageDialogButton.YesNoCancel, button is not MessageDialogButton.OK, image);
        // The callback is awaited before the result is returned.
        if (onAnswer is not null) await onAnswer(answer).ConfigureAwait(true);
        // true maps to OK when the choice was OK and to Yes otherwise; for example, YesNo answered
        // true gives Yes.
        return answer switch
        {
            true => button is MessageDialogButton.OK ? MessageDialogResult.OK : MessageDialogResult.Yes,
            false => MessageDialogResult.No,
            null => MessageDialogResult.Cancel
        };
    }
}
