/*
 * Picks a repository's display text: a FileRepository shows its Path, any other IRepository shows
 * its DisplayName, and all other values show "Repository". The FileRepository case comes first, so
 * it wins when both cases match.
 */
using System;
using Deployment.Repository.Setup;
using System.Windows.Markup;
using ELREVIA.Installer.Files;
using Deployment.Repository.Inventory;
using Deployment.Repository.Package;

namespace ELREVIA.Installer.WPF.Utils;

public sealed class RepositoryDisplayNameConverter : MarkupConverter<RepositoryDisplayNameConverter>
{
    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo? culture)
    {
        return value switch
        {
            FileRepository fileRepository => fileRepository.Path,
            IRepository repository => repository.DisplayName,
            _ => "Repository"
        };
    }
}
