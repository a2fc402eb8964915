/*
 * Attaches per-item handlers to a view-model collection's ItemsChanged event. Each change's new or
 * old items are passed one by one, with the collection as sender.
 */
using System.Collections.Specialized;
using ELREVIA.Installer.WPF.Interfaces;

namespace ELREVIA.Installer.WPF.Utils;

public sealed record AddingEventArgs<T>(T Value);
public sealed record AddedEventArgs<T>(T Value);
public sealed record RemovedEventArgs<T>(T Value);

/// <summary>Handlers for items entering and leaving a view-model collection (adding is told before added, both once the item is in the list).</summary>
public static class CollectionEvents
{
    /// <summary>
    /// Adding and added both fire on the same new items, in the order the handlers were registered.
    /// </summary>
    public static void WhenAdding<T>(this IViewModelCollection<T> collection, Action<object, AddingEventArgs<T>> handler) =>
        collection.ItemsChanged += (s, e) => { foreach (var item in New<T>(e)) handler(collection, new(item)); };

    public static void WhenAdded<T>(this IViewModelCollection<T> collection, Action<object, AddedEventArgs<T>> handler) =>
        collection.ItemsChanged += (s, e) => { foreach (var item in New<T>(e)) handler(collection, new(item)); };

    /// <summary>
    /// A change that carries no old items reports nothing.
    /// </summary>
    public static void WhenRemoved<T>(this IViewModelCollection<T> collection, Action<object, RemovedEventArgs<T>> handler) =>
        collection.ItemsChanged += (s, e) => { foreach (var item in e.OldItems?.Cast<T>() ?? []) handler(collection, new(item)); };

    /// <summary>
    /// A change with no new items, such as a removal or a reset, gives an empty sequence.
    /// </summary>
    private static IEnumerable<T> New<T>(NotifyCollectionChangedEventArgs e) => e.NewItems?.Cast<T>() ?? [];
}
