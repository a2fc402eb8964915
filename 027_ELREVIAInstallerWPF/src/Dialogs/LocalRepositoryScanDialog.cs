using System.Windows;
using ELREVIA.Installer.Services;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>The window that shows the scan of a local package file while it runs (shown without blocking, hidden when closed).</summary>
public sealed class LocalRepositoryScanDialog : Window
{
    public static class Container
    {
        public static LocalRepositoryScanDialog Instance { get; } = new();
    }

    private readonly RunningTaskDialog _content = new();

    private LocalRepositoryScanDialog()
    {
        Content = _content;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    public void Update(ObservableTask task, string file)
    {
        Title = file;
        _content.Task = task;
    }

    public new void ShowDialog() => Show();

    public new void Close() => Hide();
}
