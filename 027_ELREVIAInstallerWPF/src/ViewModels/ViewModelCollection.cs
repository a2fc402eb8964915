/*
 * Holds a list of models for binding. The list is filled at once from an enumerable, or item by
 * item from an observable that it subscribes to as observer. IsCompleted turns true when an
 * enumerable source is given or when the observable completes. Errors appear as the Error text and
 * run an optional retry. Cleanup disposes the subscription before the base cleanup.
 */
using System.Collections.ObjectModel;
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Utils;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace ELREVIA.Installer.WPF.ViewModels;

public partial class ViewModelCollection<TModel> : ViewModelBase, IViewModelCollection<TModel>, IObserver<TModel>
{
    public int Count => view.Count;
    public ReadOnlyObservableCollection<TModel> Items => items;

    public TModel SelectedItem
    {
        get => selectedItem;
        set => Set(ref selectedItem, value, true, value => triggerOnSelectedItemChanged(value));
    }

    public bool IsCompleted { get; private set; }

    public Comparison<TModel>? Comparison
    {
        get => comparison;
        set => Set(ref comparison, value);
    }

    public string Error { get; private set; } = "";

    public IDispatcher Dispatcher { get; set; }

    public event Action<PropertyChangedMessage<TModel>>? SelectedItemChanged;

    public ViewModelCollection(IDispatcher currentDispatcherWrapper, IObservable<TModel> source, Action? onCompleted = null)
    {
        Dispatcher = currentDispatcherWrapper;
        Initialize(source, onCompleted);
    }

    public ViewModelCollection(IDispatcher dispatcher, IEnumerable<TModel> source)
    {
        Dispatcher = dispatcher;
        Initialize(source);
    }

    public ViewModelCollection(IDispatcher dispatcher)
    {
        Dispatcher = dispatcher;
        Initialize();
    }

    public void Initialize(IObservable<TModel> source, Action? onCompleted = null)
    {
        if(onCompleted != null)
            this.onCompleted = onCompleted;
        // The subscription is kept so that Cleanup can dispose it. Items then arrive through
        // OnNext, OnCompleted and OnError.
        sourceSubscription = source.Subscribe(this);
    }

    public void Initialize(IEnumerable<TModel>? source = null)
    {
        foreach (var model in source ?? Enumerable.Empty<TModel>())
        {
            view.Add(model);
        }
        // With no source the list starts empty and not completed, as with the dispatcher-only
        // constructor.
        IsCompleted = source != null;
        OnPropertyChanged(nameof(IsCompleted));
    }

    public void Add(TModel item)
    {
        view.Add(item);
    }

    public bool Remove(TModel item)
    {
        return view.Remove(item);
    }

    public void Replace(TModel oldValue, TModel value)
    {
        view.Replace(oldValue, value);
    }

    public virtual void Clear()
    {
        view.Clear();
    }

    public override void Cleanup()
    {
        sourceSubscription?.Dispose();
        base.Cleanup();
    }


    public virtual void OnNext(TModel value)
    {
        // A source given with options is kept whole and shown through its filter.
        if (SourceCollection is not null) { SourceCollection.Add(value); RefreshSourceCollection(_filter); }
        else view.Add(value);
        // Raised after every item, even one the filter hides, because Count reads the view.
        OnPropertyChanged(nameof(Count));
    }

    public virtual void OnCompleted()
    {
        IsCompleted = true;
        PropagatePropertyChanged();
        onCompleted();
    }

    public virtual void OnError(Exception error)
    {
        // Only the message is exposed for binding; _retry then runs if it is set.
        Error = error.Message;
        OnPropertyChanged(nameof(Error));
        _retry?.Invoke();
    }
}
