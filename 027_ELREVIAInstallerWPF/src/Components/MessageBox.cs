/*
 * A message window built in code: the text, prefixed by the image's name, sits above a
 * right-aligned row with one button per requested result; clicking a button stores that result and
 * closes the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Components;

public enum Messageboxresult { None, OK, Cancel, Yes, No }

/// <summary>A message window with the given buttons; <see cref="Result"/> is the button pressed (None when closed otherwise).</summary>
public sealed class MessageBox : Window
{
    public MessageBox(string message, string title, MessageBoxImage image, Messageboxresult[] buttons)
    {
        Title = title;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Null when no window of the application is active, so the box then has no owner.
        Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var button in buttons)
        {
            var b = new Button { Content = button.ToString(), MinWidth = 80, Margin = new Thickness(4) };
            b.Click += (_, _) => { Result = button; Close(); };
            buttonPanel.Children.Add(b);
        }
        // For MessageBoxImage.Question the text reads "Question: " followed by the message.
        var text = image == MessageBoxImage.None ? message : $"{image}: {message}";
        Content = new StackPanel
        {
            Margin = new Thickness(12),
            Children = { new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 600 }, buttonPanel },
        };
    }

    /// <summary>
    /// Stays None, its default, when the window closes without a button.
    /// </summary>
    public Messageboxresult Result { get; private set; }
}
