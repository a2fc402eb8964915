using System.Collections.Concurrent;
using System.Reactive.Linq;

namespace Deployment.Repository;

/// <summary>
/// Keeps each name's values from its first complete enumeration until Clear; a failed enumeration is not kept.
/// </summary>
public class CachedValues<T>
{
    private readonly ConcurrentDictionary<string, IObservable<IList<T>>> _values = new();

    public IObservable<T> GetDataAsObservable(string name, Func<IObservable<T>> source) =>
        Observable.Defer(() => _values.GetOrAdd(name, _ => source().ToList()
                .Do(_ => { }, _ => _values.TryRemove(name, out IObservable<IList<T>>? _))
                .Replay(1).AutoConnect()))
            .SelectMany(values => values);

    public void Clear() => _values.Clear();
}
