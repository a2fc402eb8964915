/*
 * Back and forward buttons for the WebView2 in Target. When Target changes, the
 * NavigationCompleted subscription moves from the old browser to the new one and the buttons
 * refresh, and every completed navigation refreshes them again; clicks act on the current Target,
 * or do nothing when it is null.
 */
using System.Windows;
using Microsoft.Web.WebView2.Wpf;

namespace ELREVIA.Installer.WPF.Controls;

public partial class NavigationStrip
{
    public NavigationStrip() => InitializeComponent();

    /// <summary>Follows the target browser's history so the back and forward buttons are enabled only when they can act.</summary>
    private static void OnTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var strip = (NavigationStrip)d;
        // Unsubscribing keeps a replaced browser from still updating this strip.
        if (e.OldValue is WebView2 old) old.NavigationCompleted -= strip.Target_NavigationCompleted;
        if (e.NewValue is WebView2 target) target.NavigationCompleted += strip.Target_NavigationCompleted;
        strip.UpdateButtons();
    }

    private void Target_NavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e) => UpdateButtons();

    private void UpdateButtons()
    {
        btnBack.IsEnabled = Target?.CanGoBack ?? false;
        btnForward.IsEnabled = Target?.CanGoForward ?? false;
    }

    private void Back_Click(object sender, RoutedEventArgs e) => Target?.GoBack();

    private void Forward_Click(object sender, RoutedEventArgs e) => Target?.GoForward();
}
