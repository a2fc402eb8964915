/*
 * Adds MaxOrDefault, which scans a sequence once and returns its largest element, or default(T)
 * when the sequence is empty.
 */
namespace ELREVIA.Installer;

public static class Linq
{
    public static T? MaxOrDefault<T>(this IEnumerable<T> source, IComparer<T>? comparer = default)
    {
        comparer ??= Comparer<T>.Default;

        using IEnumerator<T> enumerator = source.GetEnumerator();

        if (!enumerator.MoveNext())
        {
            return default;
        }

        var result = enumerator.Current;

        while (enumerator.MoveNext())
        {
            // Only a strictly greater element replaces the result, so ties keep the earliest one:
            // for 3, 7, 7, 2 the first 7 is returned.
            if (comparer.Compare(enumerator.Current, result) > 0)
            {
                result = enumerator.Current;
            }
        }

        return result;
    }
}
