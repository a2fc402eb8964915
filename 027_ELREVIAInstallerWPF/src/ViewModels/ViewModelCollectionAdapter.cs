using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.Messaging.Messages;
using ELREVIA.Installer.WPF.Utils;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>The operations of a list of view models made from a source of models that do not name the model type.</summary>
public interface IModelSourceOperations<TInterface>
{
    void Process();
    void SortAndFilter(Func<TInterface, object?> sortKey);
    void UpdateDisplayedItem(TInterface item, Func<TInterface, object?> displayKey);
}

/// <summary>A list of view models made from a source of models: one view model per model key.</summary>
public interface IModelSourceCollection<TInterface, TModel> : IModelSourceOperations<TInterface>
{
    void SetSource(IEnumerable<TModel> source, Func<TModel, object?> keyOf);
    void AddRange(IEnumerable<TModel> models);
}

/// <summary>
/// Shows the models of a live source as view models (made by <c>create</c>) in an inner collection: SetSource
/// and Process add a view model for each new model key and remove those whose model left the source; AddRange
/// replaces the view models of the given models' keys (e.g. with checked copies).
/// </summary>
public sealed class ViewModelCollectionAdapter<TCollection, TInterface, TImpl, TModel, TKey>(TCollection inner, Func<TInterface, TModel> modelOf, Func<TModel, TImpl> create)
    : IViewModelCollection<TInterface>, IModelSourceCollection<TInterface, TModel>
    where TCollection : ViewModelCollection<TInterface> where TImpl : TInterface
{
    private IEnumerable<TModel> _source = [];
    private Func<TModel, object?> _keyOf = model => model;

    public void SetSource(IEnumerable<TModel> source, Func<TModel, object?> keyOf)
    {
        _source = source;
        _keyOf = keyOf;
        Process();
    }

    public void AddRange(IEnumerable<TModel> models)
    {
        foreach (var model in models.ToList())
        {
            var existing = inner.FirstOrDefault(vm => Equals(_keyOf(modelOf(vm)), _keyOf(model)));
            if (existing is null) inner.Add(create(model)); else inner.Replace(existing, create(model));
        }
    }

    public void Process()
    {
        var models = _source.ToList();
        foreach (var vm in inner.Where(vm => !models.Any(m => Equals(_keyOf(m), _keyOf(modelOf(vm))))).ToList()) inner.Remove(vm);
        foreach (var model in models.Where(m => !inner.Any(vm => Equals(_keyOf(modelOf(vm)), _keyOf(m))))) inner.Add(create(model));
    }

    public void SortAndFilter(Func<TInterface, object?> sortKey) => inner.Comparison = (a, b) => Comparer.Default.Compare(sortKey(a), sortKey(b));

    /// <summary>The item shows its key (e.g. its installation's folder) itself: nothing is kept here.</summary>
    public void UpdateDisplayedItem(TInterface item, Func<TInterface, object?> displayKey) { }

    public int Count => inner.Count;
    public ReadOnlyObservableCollection<TInterface> Items => inner.Items;
    public TInterface SelectedItem { get => inner.SelectedItem; set => inner.SelectedItem = value; }
    public bool IsCompleted => inner.IsCompleted;
    public Comparison<TInterface> Comparison { get => inner.Comparison!; set => inner.Comparison = value; }
    public string? Error => inner.Error;
    public IDispatcher? Dispatcher => inner.Dispatcher;
    public void Initialize(IObservable<TInterface> source, Action? onCompleted = default) => inner.Initialize(source, onCompleted);
    public void Initialize(IEnumerable<TInterface>? source = default) => inner.Initialize(source);
    public void Add(TInterface item) => inner.Add(item);
    public bool Remove(TInterface item) => inner.Remove(item);
    public void Replace(TInterface oldValue, TInterface value) => inner.Replace(oldValue, value);
    public void Clear() => inner.Clear();
    public void Cleanup() => inner.Cleanup();
    public void OnCompleted() => inner.OnCompleted();
    public void OnError(Exception error) => inner.OnError(error);
    public void OnNext(TInterface value) => inner.OnNext(value);
    public IEnumerator<TInterface> GetEnumerator() => inner.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public event Action<PropertyChangedMessage<TInterface>> SelectedItemChanged { add => inner.SelectedItemChanged += value; remove => inner.SelectedItemChanged -= value; }
    public event NotifyCollectionChangedEventHandler? ItemsChanged { add => inner.ItemsChanged += value; remove => inner.ItemsChanged -= value; }
}

/// <summary>The source operations of a list that shows view models of models (see <see cref="IModelSourceCollection{TInterface, TModel}"/>).</summary>
public static class ModelSourceCollectionExtensions
{
    public static void SetSource<TInterface, TModel>(this IViewModelCollection<TInterface> collection, IEnumerable<TModel> source, Func<TModel, object?> keyOf) =>
        Source<TInterface, TModel>(collection).SetSource(source, keyOf);

    public static void AddRange<TInterface, TModel>(this IViewModelCollection<TInterface> collection, IEnumerable<TModel> models) =>
        Source<TInterface, TModel>(collection).AddRange(models);

    public static void SortAndFilter<TInterface>(this IViewModelCollection<TInterface> collection, Func<TInterface, object?> sortKey) =>
        Sources(collection).SortAndFilter(sortKey);

    public static void Process<TInterface>(this IViewModelCollection<TInterface> collection) => Sources(collection).Process();

    public static void UpdateDisplayedItem<TInterface>(this IViewModelCollection<TInterface> collection, TInterface item, Func<TInterface, object?> displayKey) =>
        Sources(collection).UpdateDisplayedItem(item, displayKey);

    private static IModelSourceCollection<TInterface, TModel> Source<TInterface, TModel>(IViewModelCollection<TInterface> collection) =>
        collection as IModelSourceCollection<TInterface, TModel> ?? throw new NotSupportedException($"{collection.GetType().Name} shows no models of type {typeof(TModel).Name}.");

    private static IModelSourceOperations<TInterface> Sources<TInterface>(IViewModelCollection<TInterface> collection) =>
        collection as IModelSourceOperations<TInterface> ?? throw new NotSupportedException($"{collection.GetType().Name} shows no models of a source.");
}
