/*
 * Adds two attached properties, Html and Uri, so XAML can drive a WebView2 through bindings.
 * Setting either one runs a change callback. The callback makes sure the control's CoreWebView2
 * exists and then shows the HTML string or navigates to the address. A null value leaves the
 * current page untouched.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace ELREVIA.Installer.WPF.Utils;

[ExcludeFromCodeCoverage]
public static class WebbrowserExtension
{
    /// <summary>
    /// The change callbacks run only when the value actually changes, so setting the same string
    /// again does not reload the page.
    /// </summary>
    public static readonly DependencyProperty HtmlProperty = DependencyProperty.RegisterAttached("Html", typeof(string), typeof(WebbrowserExtension), new PropertyMetadata(OnHtmlChanged));
    public static readonly DependencyProperty UriProperty = DependencyProperty.RegisterAttached("Uri", typeof(string), typeof(WebbrowserExtension), new PropertyMetadata(OnUriChanged));

    [AttachedPropertyBrowsableForType(typeof(WebView2))]
    public static string GetHtml(WebView2 webBrowser)
    {
        return (string)webBrowser.GetValue(HtmlProperty);
    }

    public static void SetHtml(WebView2 webBrowser, string value)
    {
        webBrowser.SetValue(HtmlProperty, value);
    }

    [AttachedPropertyBrowsableForType(typeof(WebView2))]
    public static string GetUri(WebView2 webBrowser)
    {
        return (string)webBrowser.GetValue(UriProperty);
    }

    public static void SetUri(WebView2 webBrowser, string value)
    {
        webBrowser.SetValue(UriProperty, value);
    }

    /// <summary>
    /// Runs as async void from the property callback. The awaited initialization must finish before
    /// NavigateToString, which needs the CoreWebView2 to exist.
    /// </summary>
    private static async void OnHtmlChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
    {
        var webBrowser = (WebView2)dependencyObject;
        // A null new value, such as when the property is cleared, leaves the current page as it is.
        var html = dependencyPropertyChangedEventArgs.NewValue?.ToString();
        if (html == null)
        {
            return;
        }

        await webBrowser.EnsureCoreWebView2Async(null);
        webBrowser.NavigateToString(html);
    }

    /// <summary>
    /// Follows the same order as OnHtmlChanged. The string must parse as an absolute address for
    /// the System.Uri constructor before it is set as Source.
    /// </summary>
    private static async void OnUriChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
    {
        var webBrowser = (WebView2)dependencyObject;
        var uri = dependencyPropertyChangedEventArgs.NewValue?.ToString();
        if (uri == null)
        {
            return;
        }

        await webBrowser.EnsureCoreWebView2Async(null);
        webBrowser.Source = new System.Uri(uri);
    }
}
