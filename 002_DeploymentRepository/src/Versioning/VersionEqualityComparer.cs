/*
 * Tests versions for equality through an artifact handler's version comparer and hashes them
 * through the handler's dictionary form of a version, so both follow whatever rules that handler
 * defines.
 */
using Deployment.Repository.Internal;

namespace Deployment.Repository.Versioning
{
    /// <summary>
    /// Compares versions for equality.
    /// </summary>
    public class VersionEqualityComparer<TKey, TVersion> : System.Collections.Generic.IEqualityComparer<TVersion>
    {
        private readonly IArtifactHandler<TKey, TVersion> _handler;

        /// <summary>
        /// Initializes the comparer.
        /// </summary>
        /// <param name="handler">Underlying <see cref="IArtifactHandler{TKey,TVersion}"/>.</param>
        public VersionEqualityComparer(IArtifactHandler<TKey, TVersion> handler)
        {
            this._handler = handler ?? throw new System.ArgumentNullException(nameof(handler));
        }

        /// <inheritdoc/>
        public bool Equals(TVersion x, TVersion y)
        {
            return (this._handler.VersionComparer.Compare(x, y) == 0);
        }

        /// <inheritdoc/>
        public int GetHashCode(TVersion obj)
        {
            // Hashes the dictionary the handler fills for this version; versions that compare
            // equal must put the same entries in it, or hash-based collections keep them apart.
            var d = new System.Collections.Generic.Dictionary<string, string>();
            this._handler.PutVersionIntoDictionary(obj, d);
            return Internal.DictionaryExtensions.CalculateHash(d).GetHashCode();
        }
    }
}
