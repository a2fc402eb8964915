using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;

namespace Deployment.Storage;

/// <summary>
/// Extensions for <see cref="IStorage"/>.
/// </summary>
public static class StorageExtensions
{
    /// <summary>
    /// Asynchronously enumerates the storage objects of a storage.
    /// </summary>
    /// <param name="storage">The storage to be used.</param>
    /// <param name="prefix">The optional prefix to be used.</param>
    /// <param name="cancellationToken">The cancellation token to be used.</param>
    /// <returns>The enumerated objects' keys or an <see cref="OperationCanceledException"/> if the enumeration has been cancelled.</returns>
    public static Task<IEnumerable<string>> EnumerateObjectsAsync(this IStorage storage, string? prefix = null, CancellationToken cancellationToken = default)
    {
        // The whole listing is gathered in memory and the task completes only once the observable
        // completes; cancelling the token cancels the task.
        return storage.EnumerateObjects(prefix)
            .Aggregate(new List<string>(), (accumulator, nextKey) =>
            {
                accumulator.Add(nextKey);
                return accumulator;
            })
            .Select(list => (IEnumerable<string>)list)
            .ToTask(cancellationToken);
    }

    /// <summary>
    /// Calculates the combined ETag for a list of objects specified by the object keys.
    /// </summary>
    /// <param name="keys">The keys of the objects.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The combined ETag.</returns>
    public static async Task<string> CalculateCombinedETagAsync(this IStorage storage, IEnumerable<string> keys, CancellationToken cancellationToken = default)
    {
        // Duplicate keys are fetched again but count once, because the last ETag read wins.
        var eTags = new Dictionary<string, string>();
        foreach (var key in keys ?? throw new ArgumentNullException(nameof(keys)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var metadata = await storage.GetObjectMetadataAsync(key, cancellationToken);
            eTags[key] = metadata.ETag;
        }

        // Sorting makes the result independent of the order of the input keys.
        var sortedKeys = eTags.Keys.OrderBy(k => k);
        // For example, keys b and a with ETags 2 and 1 give the text "a=1;b=2" before hashing.
        var combinedText = string.Join(";", sortedKeys.Select(k => $"{k}={eTags[k]}"));
        using (var sha = SHA256.Create())
        {
            var bytes = Encoding.UTF8.GetBytes(combinedText);
            // The result is 64 lowercase hex characters; an empty key list hashes the empty
            // string.
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }
}
