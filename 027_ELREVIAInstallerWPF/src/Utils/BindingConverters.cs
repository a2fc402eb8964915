using MaterialDesignThemes.Wpf;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace ELREVIA.Installer.WPF.Utils;

/// <summary>
/// <see cref="IValueConverter"/> keeping a boolean visibility value, by converting the
/// boolean to Visible or Collapsed depending on the boolean value and the converter parameter.
/// </summary>

public sealed class BoolToVisibilityConverter : MarkupConverter<BoolToVisibilityConverter>
{
    /// <summary>
    /// Convert the boolean value to a Visible or collapsed value depending on the value and the converter parameter.
    /// </summary>
    /// <param name="value"></param>
    /// <param name="targetType"></param>
    /// <param name="parameter">the "invert" string value is recognized to reverse the conversion</param>
    /// <param name="culture"></param>
    /// <returns></returns>
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => (bool)value ^ ((parameter as string) == "invert") ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>
/// Mirror of BoolToVisibilityConverter: true gives Collapsed and false gives Visible, and the
/// "invert" parameter flips that back again.
/// </summary>
public sealed class BoolToVisibilityInvertedConverter : MarkupConverter<BoolToVisibilityInvertedConverter>
{
    /// <summary>
    /// Convert the boolean value to a Visible or collapsed value depending on the value and the converter parameter.
    /// </summary>
    /// <param name="value"></param>
    /// <param name="targetType"></param>
    /// <param name="parameter">the "invert" string value is recognized to reverse the conversion</param>
    /// <param name="culture"></param>
    /// <returns></returns>
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => (bool)value ^ ((parameter as string) == "invert") ? Visibility.Collapsed: Visibility.Visible;
}

/// <summary>
/// Null becomes an empty string, so a binding never gets null from this converter.
/// </summary>
public sealed class ToStringConverter : MarkupConverter<ToStringConverter>
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value?.ToString() ?? string.Empty;
}

/// <summary>
/// <see cref="IValueConverter"/> converting a <see cref="MessageBoxImage"/> to the matching <see cref="PackIconKind"/>.
/// </summary>
public sealed class MessageBoxImageToPackIconKindConverter : MarkupConverter<MessageBoxImageToPackIconKindConverter>
{
    /// <summary>
    /// Any MessageBoxImage value not listed gets the shield icon, and a value that is not a
    /// MessageBoxImage passes through unchanged.
    /// </summary>
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is MessageBoxImage messageBoxImage
            ? messageBoxImage switch
            {
                MessageBoxImage.Error => PackIconKind.AlertCircle,
                MessageBoxImage.Question => PackIconKind.HelpCircle,
                MessageBoxImage.Warning => PackIconKind.Alert,
                MessageBoxImage.Information => PackIconKind.Information,
                _ => PackIconKind.Shield
            }
            : value;
}
