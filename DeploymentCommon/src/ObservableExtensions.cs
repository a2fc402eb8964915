using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;

namespace Deployment.Common;

public static class ObservableExtensions
{
    /// <summary>
    /// All elements as a list once the sequence completes; an empty sequence gives an empty list.
    /// </summary>
    public static Task<IList<T>> FromObservableAsync<T>(this IObservable<T> source) => source.ToList().ToTask();

    /// <summary>
    /// The source's elements, or the other sequence when the source completes without any.
    /// </summary>
    public static IObservable<T> SwitchIfEmpty<T>(this IObservable<T> source, Func<IObservable<T>> other) =>
        Observable.Create<T>(observer =>
        {
            var any = false;
            return source.Do(_ => any = true).Concat(Observable.Defer(() => any ? Observable.Empty<T>() : other())).Subscribe(observer);
        });
}
