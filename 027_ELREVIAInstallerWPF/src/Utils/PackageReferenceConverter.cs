/*
 * Shows a package reference as its name and version joined by an underscore, so Name "Core" with
 * Version "1.2" gives "Core_1.2". Any other value shows "-".
 */
using Deployment.Repository.Package;
using System;

namespace ELREVIA.Installer.WPF.Utils;

public sealed class PackageReferenceConverter : MarkupConverter<PackageReferenceConverter>
{
    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo? culture)
    {
        return value switch
        {
            IPackageReference packageReference => $"{packageReference.Name}_{packageReference.Version}",
            _ => "-"
        };
    }
}
