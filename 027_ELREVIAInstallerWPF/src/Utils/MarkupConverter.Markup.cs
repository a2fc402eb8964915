using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace ELREVIA.Installer.WPF.Utils;

/// <inheritdoc/>
/// <typeparam name="T">Type of this <see cref="IValueConverter"/></typeparam>
[ExcludeFromCodeCoverage]
public abstract partial class MarkupConverter<T> : MarkupExtension, IValueConverter, IMultiValueConverter
    where T : MarkupConverter<T>, new()
{
    #region MarkupExtension
    // we want to use XAML statics as converters
    // here "singleton" implementation with lazy construction
    internal static T Instance => _instance ??= new T();
    /// <summary>
    /// The instance is shared by every XAML use of the same converter type, so derived converters
    /// must not keep per-binding state.
    /// </summary>
    private static T? _instance = null!;

    /// <inheritdoc/>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => Instance;
    #endregion

    #region IValueConverter
    /// <inheritdoc/>
    public virtual object? ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException(
            $"{GetType().Name} has no {nameof(ConvertBack)} implementation.");
    #endregion

    #region IMultiValueConverter
    /// <inheritdoc/>
    public virtual object? Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException(
            $"{GetType().Name} has no <object> {nameof(Convert)} implementation.");

    /// <inheritdoc/>
    public virtual object[]? ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotImplementedException(
            $"{GetType().Name} has no <object> {nameof(ConvertBack)} implementation.");
    #endregion
}

/// <summary>
/// Abstract Markup Extension and Converter class.
/// Using an abstract C# class (instead of WPF StaticResource) to define funtionality
/// gives us generics, class inheritance and interfaces.
/// MarkupExtension allows us to use defined code directly in XAML
/// without the StaticResource "construction code" (two additional lines per line).
/// derives ONLY from <see cref="IValueConverter"/> (all derived can be used in OneWay bindings ONLY)
/// implements <see cref="IMultiValueConverter"/>, derived classes may override the method
/// </summary>
/// <remarks>
/// Best and "correct" WPF implementation: Converter = IValueConverter + MarkupExtension
/// can be used in OneWay and TwoWay bindings.
/// </remarks>
/// <typeparam name="T">Type of this <see cref="IValueConverter"/></typeparam>
public abstract partial class MarkupConverter<T> : MarkupExtension, IValueConverter
    where T: MarkupConverter<T>, new()
{
    /// <inheritdoc/>
    public abstract object? Convert(object value, Type targetType, object? parameter, CultureInfo culture);
}
