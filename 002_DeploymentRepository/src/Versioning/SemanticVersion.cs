namespace Deployment.Repository.Versioning
{
    /// <summary>
    /// Represents a version of the <see href="http://semver.org/">Semantic Versioning</see> format.
    /// </summary>
    /// <remarks>
    /// Major, minor and patch versions are considered for comparison; SemVer metadata is considered equivalent.
    /// </remarks>
    public sealed class SemanticVersion : System.IEquatable<SemanticVersion>, System.IComparable<SemanticVersion>
    {
        /// <summary>
        /// Parses a <see cref="SemanticVersion"/> from a string.
        /// </summary>
        /// <param name="v">Textual version representation.</param>
        public SemanticVersion(string v)
        {
            if (v == null)
                throw new System.ArgumentNullException(nameof(v));

            // Parsing follows NuGet version rules, which accept more than strict SemVer, for
            // example a fourth revision component.
            if (!NuGet.Versioning.NuGetVersion.TryParse(v, out var nuGetVersion))
                throw new System.ArgumentException("Invalid version format.", nameof(v));

            this.NuGetVersion = nuGetVersion;
        }

        private SemanticVersion(NuGet.Versioning.NuGetVersion nuGetVersion)
        {
            this.NuGetVersion = nuGetVersion;
        }

        /// <summary>
        /// Tries to parse a <see cref="SemanticVersion"/> from a string.
        /// </summary>
        /// <param name="v">Textual version representation.</param>
        /// <param name="result">A <see cref="SemanticVersion"/> instance; or null if parsing failed.</param>
        /// <returns>true if the parsing succeeded.</returns>
        public static bool TryParse(string v, out SemanticVersion result)
        {
            // Unlike the constructor, a null string returns false instead of throwing.
            if (NuGet.Versioning.NuGetVersion.TryParse(v, out var nuGetVersion))
            {
                result = new SemanticVersion(nuGetVersion);
                return true;
            }
            else
            {
                result = null;
                return false;
            }
        }

        public static SemanticVersion Parse(string v) => new SemanticVersion(v);

        public static SemanticVersion Zero { get; } = new SemanticVersion("0.0.0");

        /// <summary>
        /// The lowest version there is: 0.0.0 with the lowest pre-release label.
        /// </summary>
        public static SemanticVersion MinSemanticVersion { get; } = new SemanticVersion("0.0.0-0");

        /// <summary>
        /// True when the given version is this version or higher, this one taken as the minimum.
        /// </summary>
        public bool Satisfies(string version) => Parse(version) >= this;

        internal NuGet.Versioning.NuGetVersion NuGetVersion { get; }

        /// <inheritdoc/>
        public int CompareTo(SemanticVersion other)
        {
            return SemanticVersionComparer.Instance.Compare(this, other);
        }

        /// <inheritdoc/>
        public bool Equals(SemanticVersion other)
        {
            // Equality goes through the comparer, so it includes release label and metadata, and a
            // null argument is unequal to any instance.
            return (CompareTo(other) == 0);
        }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            return Equals(obj as SemanticVersion);
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Equal versions must hash alike; this relies on the NuGet hash agreeing with the
            // comparer, which also compares metadata.
            return this.NuGetVersion.GetHashCode();
        }

        /// <summary>
        /// Returns a formatted string representation of the version.
        /// </summary>
        public override string ToString()
        {
            // Defaults to the text as originally parsed, metadata included, so JSON round trips
            // keep it.
            return ToString(true);
        }

        /// <summary>
        /// Returns a formatted string representation of the version.
        /// </summary>
        /// <param name="includeMetadata">true to include metadata in the string.</param>
        /// <returns><see cref="string"/> instance.</returns>
        public string ToString(bool includeMetadata)
        {
            // The normalized form drops metadata and pads missing components, so "1.0" becomes
            // "1.0.0".
            return includeMetadata ? this.NuGetVersion.OriginalVersion : this.NuGetVersion.ToNormalizedString();
        }

        /// <summary>
        /// Gets the value of the major version component.
        /// </summary>
        public int Major => this.NuGetVersion.Major;

        /// <summary>
        /// Gets the value of the minor version component.
        /// </summary>
        public int Minor => this.NuGetVersion.Minor;

        /// <summary>
        /// Gets the value of the patch version component.
        /// </summary>
        public int Patch => this.NuGetVersion.Patch;

        /// <summary>
        /// Gets the value of the revision component.
        /// </summary>
        public int Revision => this.NuGetVersion.Revision;

        /// <summary>
        /// Gets the version string that is the release label.
        /// </summary>
        /// <remarks>
        /// Empty string means that the version has no release label.
        /// </remarks>
        public string Release => this.NuGetVersion.Release;

        /// <summary>
        /// Gets the version metadata.
        /// </summary>
        /// <remarks>
        /// Since version metadata does not partake in version comparisons, the version metadata part of the versions will be concatenated.
        /// You should be careful not allow your logic depend on it, as there is no canonical way of sorting metadata.
        /// Metadata is to be used to differentiate builds that are considered the same version.
        /// </remarks>
        public string Metadata => this.NuGetVersion.Metadata;

        /// <summary>
        /// Tests for relation between two <see cref="SemanticVersion"/> instances.
        /// </summary>
        /// <param name="left">Operand.</param>
        /// <param name="right">Operand.</param>
        /// <returns><see langword="true"/> if expression is true.</returns>
        public static bool operator <(SemanticVersion left, SemanticVersion right)
        {
            return SemanticVersionComparer.Instance.Compare(left, right) < 0;
        }

        /// <summary>
        /// Tests for relation between two <see cref="SemanticVersion"/> instances.
        /// </summary>
        /// <param name="left">Operand.</param>
        /// <param name="right">Operand.</param>
        /// <returns><see langword="true"/> if expression is true.</returns>
        public static bool operator <=(SemanticVersion left, SemanticVersion right)
        {
            return SemanticVersionComparer.Instance.Compare(left, right) <= 0;
        }

        /// <summary>
        /// Tests for relation between two <see cref="SemanticVersion"/> instances.
        /// </summary>
        /// <param name="left">Operand.</param>
        /// <param name="right">Operand.</param>
        /// <returns><see langword="true"/> if expression is true.</returns>
        public static bool operator >(SemanticVersion left, SemanticVersion right)
        {
            return SemanticVersionComparer.Instance.Compare(left, right) > 0;
        }

        /// <summary>
        /// Tests for relation between two <see cref="SemanticVersion"/> instances.
        /// </summary>
        /// <param name="left">Operand.</param>
        /// <param name="right">Operand.</param>
        /// <returns><see langword="true"/> if expression is true.</returns>
        public static bool operator >=(SemanticVersion left, SemanticVersion right)
        {
            return SemanticVersionComparer.Instance.Compare(left, right) >= 0;
        }

        /// <summary>
        /// Tests for relation between two <see cref="SemanticVersion"/> instances.
        /// </summary>
        /// <param name="left">Operand.</param>
        /// <param name="right">Operand.</param>
        /// <returns><see langword="true"/> if expression is true.</returns>
        public static bool operator ==(SemanticVersion left, SemanticVersion right)
        {
            // Goes through the comparer, which accepts null operands, so comparing with null does
            // not throw.
            return SemanticVersionComparer.Instance.Compare(left, right) == 0;
        }

        /// <summary>
        /// Tests for relation between two <see cref="SemanticVersion"/> instances.
        /// </summary>
        /// <param name="left">Operand.</param>
        /// <param name="right">Operand.</param>
        /// <returns><see langword="true"/> if expression is true.</returns>
        public static bool operator !=(SemanticVersion left, SemanticVersion right)
        {
            return SemanticVersionComparer.Instance.Compare(left, right) != 0;
        }
    }
}
