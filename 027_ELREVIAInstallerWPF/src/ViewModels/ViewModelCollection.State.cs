/*
 * Holds the state of the collection. The list field is its only storage, and items is a lazily
 * made read-only wrapper around it. Changes go through SortedView, which runs them on the
 * dispatcher and keeps Comparison order. Selection changes are reported with the value last
 * reported as their old value.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace ELREVIA.Installer.WPF.ViewModels;

public partial class ViewModelCollection<TModel>
{
    private readonly ObservableCollection<TModel> list = new();
    private ReadOnlyObservableCollection<TModel>? _items;
    private SortedView? _view;
    private TModel selectedItem = default!;
    private TModel reportedSelectedItem = default!;
    private Comparison<TModel>? comparison;
    private IDisposable? sourceSubscription;
    private Action onCompleted = () => { };

    private ReadOnlyObservableCollection<TModel> items => _items ??= new(list);
    private SortedView view => _view ??= new(this);

    /// <summary>
    /// Does nothing for an equal value; onChanged runs only when broadcast is true.
    /// </summary>
    private bool Set<T>(ref T field, T value, bool broadcast = false, Action<T>? onChanged = null, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        if (broadcast)
            onChanged?.Invoke(value);
        return true;
    }

    private void triggerOnSelectedItemChanged(TModel value)
    {
        // The old value sent is the last one reported, not necessarily the field's previous value;
        // it is updated only after the message goes out.
        SelectedItemChanged?.Invoke(new PropertyChangedMessage<TModel>(this, nameof(SelectedItem), reportedSelectedItem, value));
        reportedSelectedItem = value;
    }

    private void PropagatePropertyChanged()
    {
        OnPropertyChanged(nameof(IsCompleted));
        OnPropertyChanged(nameof(Count));
        OnPropertyChanged(nameof(Items));
    }

    /// <summary>The list as the UI sees it: changed on the dispatcher's thread, kept in <see cref="Comparison"/> order, first item selected.</summary>
    private sealed class SortedView(ViewModelCollection<TModel> owner)
    {
        public int Count => owner.list.Count;

        public void Add(TModel item) => owner.Dispatcher.Invoke(() =>
        {
            // Steps back past every item that compares greater, so equal items keep their
            // insertion order; for example, adding 4 to [1, 3, 5] moves from index 3 to 2 and
            // gives [1, 3, 4, 5]. Without a comparison the item is appended.
            var index = owner.list.Count;
            if (owner.comparison is { } compare)
                while (index > 0 && compare(owner.list[index - 1], item) > 0) index--;
            owner.list.Insert(index, item);
            // When no item is selected (null), the first one added becomes the selection.
            if (owner.selectedItem is null)
                owner.SelectedItem = item;
            owner.OnPropertyChanged(nameof(Count));
        });

        public bool Remove(TModel item) => owner.Dispatcher.Invoke(() =>
        {
            var removed = owner.list.Remove(item);
            owner.OnPropertyChanged(nameof(Count));
            return removed;
        });

        public void Replace(TModel oldValue, TModel value) => owner.Dispatcher.Invoke(() =>
        {
            var index = owner.list.IndexOf(oldValue);
            // If the old value is not listed, the new one is appended at the end without regard to
            // the comparison.
            if (index < 0) owner.list.Add(value); else owner.list[index] = value;
            if (EqualityComparer<TModel>.Default.Equals(owner.selectedItem, oldValue))
                owner.SelectedItem = value;
        });

        public void Clear() => owner.Dispatcher.Invoke(() =>
        {
            owner.list.Clear();
            owner.OnPropertyChanged(nameof(Count));
        });
    }
}
