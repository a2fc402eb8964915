using System.Reactive.Linq;

namespace ELREVIA.Installer.WPF.ViewModels;

public partial class ViewModelCollection<TModel>
{
    /// <summary>How a source fills the list: what runs when it completes, how long it may take (default: no limit), which of its items are shown.</summary>
    public sealed class SourceOptions
    {
        public Action? onCompleted;
        public TimeSpan timeout;
        public Func<IEnumerable<TModel>, IEnumerable<TModel>>? filter;
    }

    /// <summary>The keys of the items the source gave (kept by the derived list).</summary>
    protected readonly HashSet<object> _knownKeys = new();
    private Func<IEnumerable<TModel>, IEnumerable<TModel>> _filter = items => items;
    private Action? _retry;

    /// <summary>Every item the source gave, before the filter; null before a source was given.</summary>
    protected List<TModel>? SourceCollection { get; private set; }

    public void Initialize(IObservable<TModel> source, SourceOptions options)
    {
        SourceCollection = new();
        _filter = options.filter ?? _filter;
        Initialize(options.timeout == default ? source : source.Timeout(options.timeout), options.onCompleted);
    }

    public void Initialize(IEnumerable<TModel> source, SourceOptions options)
    {
        SourceCollection = source.ToList();
        RefreshSourceCollection(options.filter ?? _filter);
        IsCompleted = true;
        PropagatePropertyChanged();
        options.onCompleted?.Invoke();
    }

    /// <summary>Shows the items of the source that <paramref name="filter"/> lets through.</summary>
    protected void RefreshSourceCollection(Func<IEnumerable<TModel>, IEnumerable<TModel>> filter)
    {
        _filter = filter;
        view.Clear();
        foreach (var item in filter(SourceCollection ?? []).ToList())
            view.Add(item);
    }

    /// <summary>After an error of the source, waits <paramref name="interval"/> and calls <paramref name="retryAction"/> (which gives the list a new source).</summary>
    protected void SetRetryOnError<T>(TimeSpan interval, Action<T>? retryAction) where T : ViewModelCollection<TModel> =>
        _retry = retryAction is null ? null : () => Task.Delay(interval).ContinueWith(_ => retryAction((T)this), TaskScheduler.Default);

    protected void ClearErrorState()
    {
        Error = "";
        OnPropertyChanged(nameof(Error));
    }
}
