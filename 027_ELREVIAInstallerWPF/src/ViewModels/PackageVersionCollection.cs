using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>The versions of a package an add-on may be installed in, newest first; the selected one is installed.</summary>
public sealed class PackageVersionCollection() : ViewModelCollection<SemanticVersion>(new Utils.ApplicationDispatcher())
{
    /// <summary>onCompleted gets the source, this list and the number of versions shown; filter picks the versions shown.</summary>
    public sealed class Options
    {
        public Action<IEnumerable<SemanticVersion>, PackageVersionCollection, int>? onCompleted;
        public Func<SemanticVersion, bool>? filter;
    }

    public void Initialize(IEnumerable<SemanticVersion> source, Options options)
    {
        var versions = source.ToList();
        Initialize(versions, new SourceOptions { filter = items => items.Where(options.filter ?? (_ => true)) });
        options.onCompleted?.Invoke(versions, this, Count);
    }

    /// <summary>Tells the bindings that the versions or the selection changed.</summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(Items));
        OnPropertyChanged(nameof(SelectedItem));
    }
}
