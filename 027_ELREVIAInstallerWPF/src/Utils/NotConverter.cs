/*
 * Negates a value whose string form parses as a bool, such as "True"; anything else, null
 * included, is returned unchanged.
 */
using System;

namespace ELREVIA.Installer.WPF.Utils;

public sealed class NotConverter : MarkupConverter<NotConverter>
{
    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if(bool.TryParse(value?.ToString(), out var result))
            return !result;
        return value;
    }
}
