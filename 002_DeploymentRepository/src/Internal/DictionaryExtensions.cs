/*
 * Computes a SHA-256 fingerprint of a string dictionary by writing it as sorted key=value pairs
 * joined with semicolons, then hex-encoding the digest in lowercase.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Deployment.Repository.Internal
{
    internal static class DictionaryExtensions
    {
        public static string? CalculateHash(this IDictionary<string, string?> dictionary)
        {
            // Sorting makes the hash independent of enumeration order: {b:"2", a:"1"} serializes
            // to "a=1;b=2" and yields 64 hex characters.
            var orderedKeys = dictionary.Keys.OrderBy(k => k);

            var sb = new StringBuilder();
            foreach (var key in orderedKeys)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(key);
                sb.Append('=');
                // A null value appends nothing, so a null value and an empty value produce the
                // same hash.
                sb.Append(dictionary[key]);
            }

            using var sha = SHA256.Create();

            var serialized = Encoding.UTF8.GetBytes(sb.ToString());
            var hash = sha.ComputeHash(serialized);
            return System.BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }
}
