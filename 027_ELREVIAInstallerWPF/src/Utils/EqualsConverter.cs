/*
 * XAML converters that turn a bound value into a bool: equality with the converter parameter, null
 * checks, and their negations. Each negated form calls the positive converter's shared Instance
 * and flips the result.
 */
using System;
using System.Text;

namespace ELREVIA.Installer.WPF.Utils;

public sealed class EqualsConverter : MarkupConverter<EqualsConverter>
{
    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A null value gives false even when the parameter is also null. Otherwise the value's own
        // Equals decides, so an int 1 compared with the string parameter "1" gives false.
        return value is null ? false : value.Equals(parameter);
    }
}

public sealed class NotEqualsConverter : MarkupConverter<NotEqualsConverter>
{
    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return !(bool)EqualsConverter.Instance.Convert(value, targetType, parameter, culture);
    }
}

public sealed class IsNullConverter : MarkupConverter<IsNullConverter>
{
    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return value == null;
    }
}

public sealed class IsNotNullConverter : MarkupConverter<IsNotNullConverter>
{
    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return !(bool)IsNullConverter.Instance.Convert(value, targetType, parameter, culture);
    }
}
