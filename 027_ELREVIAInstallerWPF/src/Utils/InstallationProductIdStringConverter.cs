/*
 * Display converters for product data. The first shows an Installation's product ids through
 * ToPrettyString. The second resolves a ProductId's display name through IInstallationPartModel,
 * taken from the application service provider. Any other input, null included, shows "-".
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Core.Util;
using System.Collections.Concurrent;
using ELREVIA.Installer.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.Utils;

public sealed class InstallationProductIdStringConverter : MarkupConverter<InstallationProductIdStringConverter>
{
    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo? culture)
    {
        return value switch
        {
            Installation installation => installation.ProductIds.ToPrettyString(),
            _ => "-"
        };
    }
}

public sealed class ProductIdDisplayNameConverter : MarkupConverter<ProductIdDisplayNameConverter>
{
    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo? culture)
    {
        // GetRequiredService throws if IInstallationPartModel is not registered, and
        // CreateModelDisplayCache is called on every conversion.
        return value switch
        {
            ProductId productId => App.ServiceProvider.GetRequiredService<IInstallationPartModel>().CreateModelDisplayCache(productId).ProductIdModel.DisplayName,
            _ => "-"
        };
    }
}
