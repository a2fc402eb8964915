/*
 * Refills an observable collection from a sequence.
 */
using System.Collections.ObjectModel;

namespace ELREVIA.Installer.WPF.Utils;

internal static class CollectionExtensions
{
    /// <summary>Replaces the collection's items with <paramref name="items"/>.</summary>
    public static void Import<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
    {
        // Clear raises one change, and each Add raises its own.
        collection.Clear();
        foreach (var item in items)
            collection.Add(item);
    }
}
