using System.Collections;
using System.Collections.Specialized;

namespace ELREVIA.Installer.WPF.ViewModels;

public partial class ViewModelCollection<TModel>
{
    /// <summary>A list on the application's dispatcher that tells <paramref name="onAdd"/> of each item added and <paramref name="onRemove"/> of each removed.</summary>
    public ViewModelCollection(Action<TModel>? onAdd = null, Action<TModel>? onRemove = null) : this(new Utils.ApplicationDispatcher())
    {
        list.CollectionChanged += (_, e) =>
        {
            foreach (var item in e.OldItems?.Cast<TModel>() ?? []) onRemove?.Invoke(item);
            foreach (var item in e.NewItems?.Cast<TModel>() ?? []) onAdd?.Invoke(item);
        };
    }

    public event NotifyCollectionChangedEventHandler? ItemsChanged
    {
        add => list.CollectionChanged += value;
        remove => list.CollectionChanged -= value;
    }

    public IEnumerator<TModel> GetEnumerator() => list.ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
