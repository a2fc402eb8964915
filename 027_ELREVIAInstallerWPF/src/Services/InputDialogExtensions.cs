using System.Windows;
using System.Windows.Controls;
using ELREVIA.Installer.Implementations;
using ELREVIA.Installer.Models;
using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer.WPF.Services;

public static class InputDialogExtensions
{
    /// <summary>Asks the user for a text in a small dialog (title and question are task text keys; <paramref name="Installation"/>: the installation it is about); null when cancelled.</summary>
    public static Task<string?> ShowInputDialogAsync(this IMessenger messenger, string title, string question, Installation? Installation = null, string? InitialValue = null) =>
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var input = new TextBox { Text = InitialValue ?? "" };
            var ok = new Button { Content = "OK", IsDefault = true };
            var window = new Window
            {
                Title = LocalizableString.Make(title), SizeToContent = SizeToContent.WidthAndHeight, Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new StackPanel { Children = { new TextBlock { Text = $"{LocalizableString.Make(question)}\n{Installation?.InstallPath}" }, input, ok } },
            };
            ok.Click += (_, _) => window.DialogResult = true;
            return window.ShowDialog() == true ? input.Text : null;
        }).Task;
}
