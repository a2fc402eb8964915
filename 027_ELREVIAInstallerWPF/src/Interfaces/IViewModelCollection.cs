using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ELREVIA.Installer.WPF.Utils;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace ELREVIA.Installer.WPF.Interfaces
{
    /// <summary>
    /// A UI-bound collection that is fed by an observable source; changes should be made through
    /// the Dispatcher.
    /// </summary>
    public interface IViewModelCollection<TModel> : IObserver<TModel>, ICleanup, IEnumerable<TModel>
    {
        /// <summary>
        /// Gets the number of items in the collection.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Gets the entries in this list.
        /// </summary>
        ReadOnlyObservableCollection<TModel> Items { get; }

        /// <summary>
        /// Gets or sets the selected item, selects the first one if none is selected at first.
        /// </summary>
        TModel SelectedItem { get; set; }

        /// <summary>
        /// Gets a value indicating whether the observation has finished.
        /// </summary>
        bool IsCompleted { get; }

        /// <summary>
        /// Gets or sets the comparer or sorting method.
        /// </summary>
        Comparison<TModel> Comparison { get; set; }

        /// <summary>
        /// Gets the error message if the observation has faulted; otherwise <see langword="null" />.
        /// </summary>
        string? Error { get; }

        /// <summary>
        /// Gets an accessor to the shared dispatcher.
        /// </summary>
        IDispatcher? Dispatcher { get; }

        /// <inheritdoc cref="IObservable{T}.Subscribe(IObserver{T})"/>
        /// <param name="source">Item source</param>
        /// <param name="onCompleted">Optional callback for asynchronous sources</param>
        void Initialize(IObservable<TModel> source, Action? onCompleted = default);

        /// <summary>
        /// Adds the given items to the collection.
        /// </summary>
        /// <param name="source">Items to add</param>
        void Initialize(IEnumerable<TModel> source = default);

        /// <summary>
        /// Adds the given model to the collection.
        /// </summary>
        /// <param name="item">Item to add</param>
        void Add(TModel item);

        /// <summary>
        /// Removes the given model from the collection.
        /// </summary>
        /// <param name="item">Item to remove</param>
        bool Remove(TModel item);

        /// <summary>
        /// Replaces the given value in the collection. Can be used for updating tiles in the installation list.
        /// </summary>
        /// <param name="oldValue"></param>
        /// <param name="value"></param>
        void Replace(TModel oldValue, TModel value);

        /// <summary>
        /// Purges all items from this collection.
        /// </summary>
        void Clear();

        /// <summary>
        /// an action triggered on <see cref="SelectedItem"/> changed
        /// </summary>
        event Action<PropertyChangedMessage<TModel>> SelectedItemChanged;

        /// <summary>
        /// Raised when items are added, removed, replaced or cleared.
        /// </summary>
        event System.Collections.Specialized.NotifyCollectionChangedEventHandler? ItemsChanged;
    }
}
