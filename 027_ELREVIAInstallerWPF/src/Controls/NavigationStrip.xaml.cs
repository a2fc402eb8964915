/*
 * Holds a WebView2 reference in a dependency property, so XAML can bind the strip to its target
 * view.
 */
using Microsoft.Web.WebView2.Wpf;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Controls
{
    /// <summary>
    /// Interaction logic for NavigationStrip.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class NavigationStrip : UserControl
    {
        /// <summary>
        /// Changes to Target call OnTargetChanged; the default value is null.
        /// </summary>
        public static readonly DependencyProperty TargetProperty = DependencyProperty.Register(nameof(Target), typeof(WebView2), typeof(NavigationStrip), new PropertyMetadata(new PropertyChangedCallback(OnTargetChanged)));

        public WebView2 Target
        {
            get => (WebView2)GetValue(TargetProperty);
            set => SetValue(TargetProperty, value);
        }
    }
}
