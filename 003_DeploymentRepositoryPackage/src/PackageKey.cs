using Deployment.Repository.Versioning;
using Newtonsoft.Json;

namespace Deployment.Repository.Package
{
    /// <summary>
    /// Identifies a package by its Guid, its textual id (Id2), or both.
    /// </summary>
    public class PackageKey : IEquatable<PackageKey>
    {
        public PackageKey() { }

        /// <summary>
        /// For "ID/VERSION" texts: an id that parses as a Guid sets Id, any other sets Id2; the
        /// version is carried along and is no part of the key's identity.
        /// </summary>
        public PackageKey(string id, SemanticVersion version)
        {
            if (Guid.TryParse(id, out Guid guid)) Id = guid; else Id2 = id;
            Version = version;
        }

        public Guid? Id { get; set; }

        public string Id2 { get; set; }

        [JsonIgnore]
        public SemanticVersion Version { get; }

        public bool Equals(PackageKey other) => other is not null && Id == other.Id && string.Equals(Id2, other.Id2, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as PackageKey);

        public override int GetHashCode() => HashCode.Combine(Id, Id2);

        public override string ToString() => Id is null ? Id2 : Id2 is null ? Id.ToString() : $"{Id};{Id2}";
    }
}
