/*
 * Converters that map a bound value to a Visibility. The plain pair looks only at null. The
 * NullOrEmpty pair treats null and the empty string alike: the non-inverted one shows the element
 * in that case and the inverted one collapses it.
 */
using static ELREVIA.Installer.WPF.Resources;
using System;
using System.Globalization;
using System.Security.Policy;
using System.Windows;

namespace ELREVIA.Installer.WPF.Utils;

public sealed class NullToVisibilityConverter : MarkupConverter<NullToVisibilityConverter>
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo? culture)
    {
        // Collapsed rather than Hidden, so a null value takes up no layout space.
        if (value is null)
            return Visibility.Collapsed;
        return Visibility.Visible;
    }
}

public sealed class NullOrEmptyToVisibilityConverter : MarkupConverter<NullOrEmptyToVisibilityConverter>
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo? culture)
    {
        // The value is cast to string, so a non-null value that is not a string throws
        // InvalidCastException here.
        if (value is null || string.IsNullOrEmpty((string)value))
            return Visibility.Visible;
        return Visibility.Collapsed;
    }
}

public sealed class NullOrEmptyToVisibilityInvertedConverter : MarkupConverter<NullOrEmptyToVisibilityInvertedConverter>
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo? culture)
    {
        if (value is null || string.IsNullOrEmpty((string)value))
            return Visibility.Collapsed;
        return Visibility.Visible;
    }
}

public sealed class NullToVisibilityInvertedConverter : MarkupConverter<NullToVisibilityInvertedConverter>
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo? culture)
    {
        // The inverse of NullToVisibilityConverter: visible only while the value is null.
        if (value is null)
            return Visibility.Visible;
        return Visibility.Collapsed;
    }
}
