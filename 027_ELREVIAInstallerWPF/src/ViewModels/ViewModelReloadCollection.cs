using System.Collections.Specialized;
using CommunityToolkit.Mvvm.Messaging;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Utils;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>
/// A list that is filled again from its source: on ReLoad, and (once registered) when its source was
/// reloaded (ReloadedMessage); a failed reload (ReloadFailedMessage) shows as Error. Items are matched by
/// key: new ones are added (made by the create function), unchanged ones kept, changed ones replaced, gone ones removed.
/// </summary>
public sealed class ViewModelReloadCollection<TModel> : ViewModelCollection<TModel> where TModel : class
{
    private Func<IEnumerable<TModel>> _source;
    private Func<TModel, object?> _keyOf = item => item;
    private Func<TModel, bool> _isUnchanged = _ => true;
    private Func<TModel, TModel> _create = item => item;

    /// <summary>The items given here are added at once; later changes go through Dispatcher.</summary>
    public ViewModelReloadCollection(IEnumerable<TModel> items) : this(items.ToList()) { }

    private ViewModelReloadCollection(List<TModel> items) : base(DirectDispatcher.Instance, items) => _source = () => items;

    public static ViewModelReloadCollection<TModel> From(IDispatcher dispatcher, IEnumerable<TModel> source, Func<TModel, object?> keyOf, Func<TModel, bool> isUnchanged, Func<TModel, TModel> create) =>
        new(source.Select(create).ToList()) { Dispatcher = dispatcher, _source = () => source, _keyOf = keyOf, _isUnchanged = isUnchanged, _create = create };

    public ViewModelReloadCollection<TModel> RegisterForFailureMessages(IMessenger messenger)
    {
        messenger.Register<ViewModelReloadCollection<TModel>, ReloadFailedMessage<TModel>>(this, static (r, m) => r.OnError(m.Exception));
        return this;
    }

    /// <summary>Fills the list from <paramref name="items"/> when the source was reloaded; empties it when <paramref name="loaded"/> holds nothing.</summary>
    public ViewModelReloadCollection<TModel> RegisterForSuccessMessages(IMessenger messenger, Func<IEnumerable<TModel>> items, Func<IEnumerable<object>>? loaded = null)
    {
        _source = items;
        messenger.Register<ViewModelReloadCollection<TModel>, ReloadedMessage<TModel>>(this, (r, _) => r.Reload(loaded is null || loaded().Any() ? items() : []));
        return this;
    }

    /// <summary>Tells the bindings that the items changed.</summary>
    public void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(Items));
        OnPropertyChanged(nameof(Count));
    }

    public Task ReLoad() => Dispatcher.InvokeAsync(() =>
    {
        try
        {
            Reload(_source());
        }
        catch (Exception ex)
        {
            OnError(ex);
        }
    });

    private void Reload(IEnumerable<TModel> fresh)
    {
        var current = Items.ToList();
        foreach (var item in fresh.ToList())
        {
            var key = _keyOf(item);
            var existing = current.FirstOrDefault(c => Equals(_keyOf(c), key));
            if (existing is null)
            {
                Add(_create(item));
                continue;
            }
            current.Remove(existing);
            if (!_isUnchanged(existing)) Replace(existing, _create(item));
        }
        foreach (var gone in current) Remove(gone);
    }
}
