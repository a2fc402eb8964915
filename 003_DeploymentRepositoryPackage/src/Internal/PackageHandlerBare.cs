/*
 * Acts as the artifact handler for packages: it converts package keys and semantic versions to and
 * from string dictionaries and semicolon-separated configuration strings, and it orders both. The
 * class serves as its own key comparer and version comparer. A key is valid when it has a GUID Id,
 * a non-empty Id2, or both. ValidatePackageKeyParts enforces this for dictionary input and output,
 * while configuration strings are checked inline.
 */
using Deployment.Common;
using Deployment.Repository.Versioning;
using System;
using System.Collections.Generic;

namespace Deployment.Repository.Package.Internal
{
    internal class PackageHandlerBare : IArtifactHandler<PackageKey, SemanticVersion>, IComparer<PackageKey>, IComparer<SemanticVersion>
    {
        public IComparer<PackageKey> KeyComparer => this;

        public IComparer<SemanticVersion> VersionComparer => this;

        public string UrlPart => "package";

        /// <summary>
        /// Nulls sort first, then keys are ordered by Id2 and then by the Id's string form, both
        /// ordinal; equal keys short-circuit to 0. A null Id2 sorts before any non-null one, so a
        /// key with only an Id precedes keys that have an Id2.
        /// </summary>
        public int Compare(PackageKey x, PackageKey y)
        {
            if (x == null)
            {
                return y == null ? 0 : -1;
            }

            if (y == null)
            {
                return 1;
            }

            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            if (x.Equals(y))
            {
                return 0;
            }

            int id2 = string.CompareOrdinal(x.Id2, y.Id2);
            if (id2 != 0)
            {
                return id2;
            }

            // GUIDs compare through their text, so the order follows the hex digits character by
            // character rather than any numeric value.
            return string.CompareOrdinal(x.Id?.ToString(), y.Id?.ToString());
        }

        public int Compare(SemanticVersion x, SemanticVersion y)
        {
            return SemanticVersionComparer.Instance.Compare(x, y);
        }

        public PackageKey GetKeyFromDictionary(IDictionary<string, string> dictionary)
        {
            if (dictionary == null) { throw new ArgumentNullException(nameof(dictionary)); }

            // Missing entries leave the strings null; validation then rejects a dictionary with
            // neither entry, an empty id2 or an unparsable id.
            dictionary.TryGetValue("id", out string idString);
            dictionary.TryGetValue("id2", out string id2);
            ValidatePackageKeyParts(idString, id2, out Guid? id);

            return new PackageKey() { Id = id, Id2 = id2 };
        }

        public PackageKey GetKeyFromConfigurationString(string s)
        {
            if (s == null) { throw new ArgumentNullException(nameof(s)); }

            // Examples: a GUID alone gives an Id-only key, "Tools" gives an Id2-only key, and
            // "<guid>;Tools" or "Tools;<guid>" give both. An empty string, more than two parts, or
            // two parts that match neither order all throw.
            string[] parts = s.Split(';');
            if (parts.Length == 1)
            {
                if (Guid.TryParse(parts[0], out Guid id))
                {
                    return new PackageKey() { Id = id };
                }
                else if (parts[0].Length > 0)
                {
                    return new PackageKey() { Id2 = parts[0] };
                }
            }
            else if (parts.Length == 2)
            {
                // Support both Guid-First and Guid-Last syntax.
                if (Guid.TryParse(parts[0], out Guid id) && parts[1].Length > 0)
                {
                    // If both parts parse as GUIDs this branch is taken, and the second one is
                    // kept as Id2 text.
                    return new PackageKey() { Id = id, Id2 = parts[1] };
                }
                else if (parts[0].Length > 0 && Guid.TryParse(parts[1], out id))
                {
                    return new PackageKey() { Id2 = parts[0], Id = id };
                }
            }

            throw new ArgumentException("Invalid configuration string.", nameof(s));
        }

        public SemanticVersion GetVersionFromDictionary(IDictionary<string, string> dictionary)
        {
            if (dictionary == null) { throw new ArgumentNullException(nameof(dictionary)); }

            dictionary.TryGetValue("version", out string versionString);
            if (versionString == null)
            {
                throw new ArgumentException("Version is missing.", nameof(dictionary));
            }

            // Any failure from the SemanticVersion constructor is replaced by ArgumentException;
            // the original exception is not attached.
            try
            {
                return new SemanticVersion(versionString);
            }
            catch
            {
                throw new ArgumentException("Invalid version.", nameof(dictionary));
            }
        }

        public SemanticVersion GetVersionFromConfigurationString(string s)
        {
            if (s == null) { throw new ArgumentNullException(nameof(s)); }

            try
            {
                return new SemanticVersion(s);
            }
            catch
            {
                throw new ArgumentException("Invalid version.", nameof(s));
            }
        }

        public void PutKeyIntoDictionary(PackageKey key, IDictionary<string, string> dictionary)
        {
            if (key == null) { throw new ArgumentNullException(nameof(key)); }
            if (dictionary == null) { throw new ArgumentNullException(nameof(dictionary)); }

            // Validation runs before any write, so an invalid key leaves the dictionary untouched.
            // Existing id or id2 entries are overwritten, and entries for parts the key lacks are
            // left as they were.
            ValidatePackageKeyParts(key.Id?.ToString(), key.Id2, out Guid? id);
            if (key.Id.HasValue)
            {
                dictionary["id"] = key.Id.ToString();
            }

            if (key.Id2 != null)
            {
                dictionary["id2"] = key.Id2;
            }
        }

        public void PutVersionIntoDictionary(SemanticVersion version, IDictionary<string, string> dictionary)
        {
            if (version == null) { throw new ArgumentNullException(nameof(version)); }
            if (dictionary == null) { throw new ArgumentNullException(nameof(dictionary)); }

            dictionary["version"] = version.ToString(false);
        }

        internal static void ValidatePackageKeyParts(string idString, string id2, out Guid? id)
        {
            if (id2 == null && idString == null)
            {
                throw new ArgumentException("Neither Id nor Id2 are specified.");
            }

            if (id2 == "") { throw new ArgumentException("Id2 is empty.", nameof(id2)); }

            id = null;
            if (idString != null)
            {
                if (Guid.TryParse(idString, out Guid id_))
                {
                    id = id_;
                }
                else
                {
                    throw new ArgumentException("Invalid Id.", nameof(idString));
                }
            }
        }
    }
}
