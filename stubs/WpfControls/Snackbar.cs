// Stand-in for MaterialDesignThemes.Wpf (not served): the snackbar, its message queue, the dialog host and pack icon kinds, as plain WPF.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf;

public interface ISnackbarMessageQueue
{
    void Enqueue(object content, object? actionContent, Action actionHandler);
    void Enqueue<TArgument>(object content, object? actionContent, Action<TArgument?> actionHandler, TArgument? actionArgument);
}

public sealed class SnackbarMessageQueue : ISnackbarMessageQueue
{
    internal readonly Queue<(object Content, object? Action, Action Handler)> Pending = new();
    public SnackbarMessageQueue(TimeSpan messageDuration) => MessageDuration = messageDuration;
    public TimeSpan MessageDuration { get; }
    internal event Action? Enqueued;
    public void Enqueue(object content, object? actionContent, Action actionHandler)
    {
        Pending.Enqueue((content, actionContent, actionHandler));
        Enqueued?.Invoke();
    }
    public void Enqueue<TArgument>(object content, object? actionContent, Action<TArgument?> actionHandler, TArgument? actionArgument)
        => Enqueue(content, actionContent, () => actionHandler(actionArgument));
}

/// <summary>Shows the queue's messages one at a time: the text and an action button, hidden after the queue's duration.</summary>
public class Snackbar : ContentControl
{
    public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
        new PropertyMetadata(null, (d, e) => ((Snackbar)d).Attach(e.OldValue as SnackbarMessageQueue, e.NewValue as SnackbarMessageQueue)));
    private readonly DispatcherTimer _timer = new();

    public Snackbar()
    {
        Visibility = Visibility.Collapsed;
        _timer.Tick += (_, _) => ShowNext();
    }

    public SnackbarMessageQueue? MessageQueue
    {
        get => (SnackbarMessageQueue?)GetValue(MessageQueueProperty);
        set => SetValue(MessageQueueProperty, value);
    }

    private void Attach(SnackbarMessageQueue? old, SnackbarMessageQueue? queue)
    {
        if (old != null) old.Enqueued -= OnEnqueued;
        if (queue != null) queue.Enqueued += OnEnqueued;
    }

    private void OnEnqueued() => Dispatcher.BeginInvoke(() => { if (!_timer.IsEnabled) ShowNext(); });

    private void ShowNext()
    {
        _timer.Stop();
        if (MessageQueue is not { } queue || queue.Pending.Count == 0) { Visibility = Visibility.Collapsed; return; }
        var (content, action, handler) = queue.Pending.Dequeue();
        var panel = new DockPanel();
        if (action != null)
        {
            var button = new Button { Content = action };
            button.Click += (_, _) => { handler(); ShowNext(); };
            DockPanel.SetDock(button, Dock.Right);
            panel.Children.Add(button);
        }
        panel.Children.Add(new TextBlock { Text = content?.ToString(), TextWrapping = TextWrapping.Wrap });
        Content = panel;
        Visibility = Visibility.Visible;
        _timer.Interval = queue.MessageDuration;
        _timer.Start();
    }
}

/// <summary>A host whose content is shown only while <see cref="IsOpen"/> is set.</summary>
public class DialogHost : ContentControl
{
    /// <summary>
    /// In MaterialDesignThemes the host's Content stays visible and IsOpen shows a separate
    /// DialogContent over it. This stub has no DialogContent and collapses the whole host while
    /// IsOpen is false.
    /// </summary>
    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(DialogHost),
        new PropertyMetadata(false, (d, e) => ((DialogHost)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));
    public DialogHost() => Visibility = Visibility.Collapsed;
    public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
}

/// <summary>
/// The stub defines only these five icon kinds, while MaterialDesignThemes defines many more.
/// </summary>
public enum PackIconKind { Alert, AlertCircle, HelpCircle, Information, Shield }
