namespace Deployment.Search.Package.SearchCriteria
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Deployment.Repository;
    using Deployment.Repository.Package;
    using Deployment.Repository.Versioning;
    using Newtonsoft.Json;

    /// <summary>
    /// Package search criteria.
    /// </summary>
    public class PackageSearchCriteria : ISearchCriteria<PackageKey, SemanticVersion>
    {
        /// <summary>
        /// Gets or sets the package id.
        /// </summary>
        /// <value>
        /// The package id.
        /// </value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the package version range.
        /// </summary>
        /// <value>
        /// The package version range.
        /// </value>
        public VersionRange<SemanticVersion> VersionRange { get; set; }

        /// <summary>
        /// Gets the required installer version range or <c>null</c>, if any version can match.
        /// </summary>
        /// <value>
        /// The required installer version range or <c>null</c>, if any version can match.
        /// </value>
        public VersionRange<SemanticVersion> RequiredInstallerVersionRange { get; set; }

        /// <summary>
        /// Gets or sets the eTag for the package file.
        /// </summary>
        /// <value>
        /// The eTag for the package file.
        /// </value>
        public string ETag { get; set; }

        /// <summary>
        /// Gets or sets the name search criteria.
        /// </summary>
        /// <value>
        /// The name search criteria.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the vendor search criteria.
        /// </summary>
        /// <value>
        /// The vendor search criteria.
        /// </value>
        public string Vendor { get; set; }

        /// <summary>
        /// Gets or sets the copyright search criteria.
        /// </summary>
        /// <value>
        /// The copyright search criteria.
        /// </value>
        public string Copyright { get; set; }

        /// <summary>
        /// Gets or sets the description search criteria.
        /// </summary>
        /// <value>
        /// The description search criteria.
        /// </value>
        public string Description { get; set; }

        /// <summary>
        /// Gets a list of referred package attributes from package search criteria.
        /// </summary>
        /// <value>
        /// The references.
        /// </value>
        public ICollection<PackageSearchReference> References { get; set; }

        /// <summary>
        /// Gets the plugin attribute search criteria.
        /// </summary>
        /// <value>
        /// The plugin attribute search criteria.
        /// </value>
        public ICollection<PackageSearchPlugIn> PlugIns { get; set; }

        /// <summary>
        /// Gets or sets the tags for the package search criteria.
        /// </summary>
        /// <value>
        /// The tags for the package search criteria.
        /// </value>
        public ICollection<string> Tags { get; set; }

        /// <summary>
        /// Creates a package search criterion from a set of key-value-pairs.
        /// </summary>
        /// <param name="parameters">The key-values parameters.</param>
        /// <param name="artifactHandler">The artifact handler.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="parameters"/> is <c>null</c>.
        /// <br/>or<br/>
        /// <paramref name="artifactHandler"/> is <c>null</c>.
        /// </exception>
        public void MaterializeFromDictionary(IDictionary<string, string> parameters, IArtifactHandler<PackageKey, SemanticVersion> artifactHandler)
        {
            // Check arguments.
            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            if (artifactHandler == null)
            {
                throw new ArgumentNullException(nameof(artifactHandler));
            }

            // Copy all properties from dictionary to object.
            var jsonConverters = new JsonConverter[]
            {
                new SemanticVersionConverter(),
                new VersionRangeConverter<SemanticVersion>(artifactHandler.VersionComparer)
            };

            Id = MaterializeFromDictionary(parameters, "id");
            // Both bounds are built before the null check below, so a range object always exists
            // here even when neither key was present; a missing bound stays null rather than being
            // parsed.
            VersionRange = new VersionRange<SemanticVersion>(
                MaterializeFromDictionary<SemanticVersion>(parameters, "versionRangeFrom", (v) => new SemanticVersion(v)),
                MaterializeFromDictionary<SemanticVersion>(parameters, "versionRangeTo", (v) => new SemanticVersion(v)),
                artifactHandler.VersionComparer);

            // Same shape as the package range: "requiredInstallerVersionRangeFrom" and "...To" are
            // read independently, so a request may carry only one bound.
            RequiredInstallerVersionRange = new VersionRange<SemanticVersion>(
                MaterializeFromDictionary<SemanticVersion>(parameters, "requiredInstallerVersionRangeFrom", (v) => new SemanticVersion(v)),
                MaterializeFromDictionary<SemanticVersion>(parameters, "requiredInstallerVersionRangeTo", (v) => new SemanticVersion(v)),
                artifactHandler.VersionComparer);

            ETag = MaterializeFromDictionary(parameters, "etag");
            Name = MaterializeFromDictionary(parameters, "name");
            Vendor = MaterializeFromDictionary(parameters, "vendor");
            Copyright = MaterializeFromDictionary(parameters, "copyright");
            Description = MaterializeFromDictionary(parameters, "description");
            // Collections accept either the singular key holding one JSON value or the plural key
            // holding a JSON array; the singular key wins when both are present.
            References = MaterializeFromDictionary<PackageSearchReference>(parameters, "reference", "references", jsonConverters);
            PlugIns = MaterializeFromDictionary<PackageSearchPlugIn>(parameters, "plugIn", "plugIns", jsonConverters);
            // Tags go through the same JSON path as objects, so a single "tag" value is wrapped in
            // quotes before parsing.
            Tags = MaterializeFromDictionary<string>(parameters, "tag", "tags", jsonConverters);

            // Ensure the version ranges are null, when no range parameters were found.
            if (VersionRange.From == null && VersionRange.To == null)
            {
                VersionRange = null;
            }

            if (RequiredInstallerVersionRange.From == null && RequiredInstallerVersionRange.To == null)
            {
                RequiredInstallerVersionRange = null;
            }
        }

        /// <summary>
        /// Serializes the current package search criteria to a key-value-pair dictionary.
        /// </summary>
        /// <param name="parameters">The key-values parameters.</param>
        /// <param name="artifactHandler">The artifact handler.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="parameters"/> is <c>null</c>.
        /// <br/>or<br/>
        /// <paramref name="artifactHandler"/> is <c>null</c>.
        /// </exception>
        public void SerializeToDictionary(IDictionary<string, string> parameters, IArtifactHandler<PackageKey, SemanticVersion> artifactHandler)
        {
            // Check arguments.
            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            if (artifactHandler == null)
            {
                throw new ArgumentNullException(nameof(artifactHandler));
            }

            // Copy all properties from object to dictionary.
            var serializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore,
                Converters = new JsonConverter[]
                {
                    new SemanticVersionConverter(),
                    new VersionRangeConverter<SemanticVersion>(artifactHandler.VersionComparer)
                }
            };

            SerializeToDictionary(parameters, "id", Id);
            // Bounds are written with ToString and read back with the SemanticVersion string
            // constructor, so those two must stay inverse to each other.
            SerializeToDictionary(parameters, "versionRangeFrom", VersionRange?.From?.ToString());
            SerializeToDictionary(parameters, "versionRangeTo", VersionRange?.To?.ToString());
            SerializeToDictionary(parameters, "requiredInstallerVersionRangeFrom", RequiredInstallerVersionRange?.From?.ToString());
            SerializeToDictionary(parameters, "requiredInstallerVersionRangeTo", RequiredInstallerVersionRange?.To?.ToString());
            SerializeToDictionary(parameters, "etag", ETag);
            SerializeToDictionary(parameters, "name", Name);
            SerializeToDictionary(parameters, "vendor", Vendor);
            SerializeToDictionary(parameters, "copyright", Copyright);
            SerializeToDictionary(parameters, "description", Description);
            // An empty collection writes nothing, so it materializes back as null, not as an empty
            // collection.
            SerializeToDictionary(parameters, "reference", "references", References, serializerSettings);
            SerializeToDictionary(parameters, "plugIn", "plugIns", PlugIns, serializerSettings);
            SerializeToDictionary(parameters, "tag", "tags", Tags, serializerSettings);
        }

        /// <summary>
        /// A null value leaves any existing entry for the key untouched instead of removing it.
        /// </summary>
        private void SerializeToDictionary(
            IDictionary<string, string> parameters,
            string key,
            string value)
        {
            if (value != null)
            {
                parameters[key] = value;
            }
        }

        private void SerializeToDictionary<T>(
            IDictionary<string, string> parameters,
            string oneKey,
            string manyKey,
            ICollection<T> value,
            JsonSerializerSettings serializerSettings)
        {
            // Two or more items go under the plural key as a JSON array, e.g. tags ["a","b"]
            // become tags=["a","b"]; exactly one item goes under the singular key.
            if (value != null && value.Count > 1)
            {
                parameters[manyKey] = JsonConvert.SerializeObject(value, serializerSettings);
            }
            else if (value != null && value.Count == 1)
            {
                var item = value.Single();

                // A single string is stored raw, without JSON quotes, so "tag=beta" stays
                // readable; the reader re-adds the quotes before deserializing.
                if (item is string valueString)
                {
                    parameters[oneKey] = valueString;
                }
                else
                {
                    parameters[oneKey] = JsonConvert.SerializeObject(item, serializerSettings);
                }
            }
        }

        private string MaterializeFromDictionary(IDictionary<string, string> parameters, string key)
        {
            _ = parameters.TryGetValue(key, out var value);
            return value;
        }

        private T MaterializeFromDictionary<T>(IDictionary<string, string> parameters, string key, Func<string, T> parseFunc)
        {
            // A missing key yields default for T, which for the reference type SemanticVersion is
            // null, and parseFunc is never called.
            _ = parameters.TryGetValue(key, out var value);

            if (value == null)
            {
                return default;
            }

            return parseFunc(value);
        }

        private ICollection<T> MaterializeFromDictionary<T>(
            IDictionary<string, string> parameters,
            string oneKey,
            string manyKey,
            params JsonConverter[] jsonConverters)
        {
            // First attempt is for a single value.
            parameters.TryGetValue(oneKey, out var value);

            if (value != null)
            {
                if (typeof(T) == typeof(string))
                {
                    // Wrapping only in quotes means a raw tag containing a quote or backslash is
                    // read as JSON escape syntax, so it must arrive already escaped.
                    value = $"\"{value}\"";
                }

                var single = JsonConvert.DeserializeObject<T>(value, jsonConverters);
                return new[] { single };
            }

            // Second attempt is for a multiple values.
            parameters.TryGetValue(manyKey, out var multipleValues);

            if (multipleValues != null)
            {
                // The plural value must be a JSON array; the result is a T[], which is fixed size,
                // so callers cannot add to the returned collection.
                return JsonConvert.DeserializeObject<T[]>(multipleValues, jsonConverters);
            }

            // Neither key present gives null, which evaluators treat as "no criterion".
            return null;
        }
    }
}
