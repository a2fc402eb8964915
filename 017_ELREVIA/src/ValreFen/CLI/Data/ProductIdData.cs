namespace ValreFen.CLI.Data
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using ELREVIA.Installer;
	using Newtonsoft.Json;

	/// <summary>
	/// Represents the unique ID of a ELREVIA product for display in JSON format.
	/// </summary>
	/// <seealso cref="IProductId"/>
	[JsonObject(MemberSerialization.OptIn)]
	public sealed class ProductIdData : IProductId
	{
		/// <summary>
		/// Gets or sets the type of the product to install.
		/// </summary>
		[JsonProperty(nameof(ProductType))]
		public string ProductType { get; set; }

		/// <summary>
		/// Gets or sets the customization key.
		/// </summary>
		[JsonProperty(nameof(CustomizationKey))]
		public string CustomizationKey { get; set; }

		/// <summary>
		/// Gets or sets the bitness of installation.
		/// </summary>
		[JsonProperty(nameof(Bit))]
		public int Bit { get; set; }

		/// <summary>
		/// Gets or sets the generation number in the form of major.minor.
		/// </summary>
		[JsonProperty(nameof(Generation))]
		public Version Generation { get; set; }

		/// <summary>
		/// Gets or sets the version number part of the product key in the form of major.minor.
		/// </summary>
		[JsonProperty(nameof(Version))]
		public Version Version { get; set; }

		/// <summary>
		/// Gets or sets the version annotation part of the product key, e.g. RTM or SP2.
		/// </summary>
		[JsonProperty(nameof(VersionAnnotation))]
		public string VersionAnnotation { get; set; }

		/// <summary>
		/// Gets or sets the product name as string.
		/// </summary>
		[JsonProperty(nameof(ProductName))]
		public string ProductName { get; set; }

		/// <summary>
		/// Gets or sets the key string that contains both the product name and bitness of setup, e.g. ELREVIA_32_V35SP99.0001.
		/// </summary>
		[JsonProperty(nameof(KeyString))]
		public string KeyString { get; set; }

		/// <summary>
		/// Gets or sets the version string that contains the generation, patch, hotfix and build number parts, e.g. V35SP99.0001.3399.0001.
		/// </summary>
		[JsonProperty(nameof(VersionString))]
		public string VersionString { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether a product is modular.
		/// </summary>
		[JsonProperty(nameof(IsModular))]
		public bool IsModular { get; set; }

		/// <summary>
		/// Gets the product id as string.
		/// </summary>
		/// <returns>The product id string.</returns>
		public string ProductIdString() => VersionString;

		/// <inheritdoc/>
		public override int GetHashCode() => HashCode.Combine(KeyString, VersionString);

		/// <inheritdoc/>
		public override bool Equals(object obj) => obj is IProductId other && Equals(other);

		/// <summary>
		/// Determines whether key and version equal those of another product id.
		/// </summary>
		/// <param name="other">The other product id.</param>
		/// <returns><c>true</c> if both are equal; otherwise <c>false</c>.</returns>
		public bool Equals([AllowNull] IProductId other) => other is not null && Equals((IProductKey)other) && Equals((IProductVersion)other);

		/// <summary>
		/// Determines whether the key equals another product key.
		/// </summary>
		/// <param name="other">The other product key.</param>
		/// <returns><c>true</c> if both are equal; otherwise <c>false</c>.</returns>
		public bool Equals([AllowNull] IProductKey other) => other is not null && string.Equals(KeyString, other.KeyString, StringComparison.Ordinal);

		/// <summary>
		/// Determines whether the version equals another product version.
		/// </summary>
		/// <param name="other">The other product version.</param>
		/// <returns><c>true</c> if both are equal; otherwise <c>false</c>.</returns>
		public bool Equals([AllowNull] IProductVersion other) => other is not null && string.Equals(VersionString, other.VersionString, StringComparison.Ordinal);

		/// <summary>
		/// Compares key and version with another product id.
		/// </summary>
		/// <param name="other">The other product id.</param>
		/// <returns>The relative order of both product ids.</returns>
		public int CompareTo([AllowNull] IProductId other)
		{
			// A null id sorts before any real id, so a comparison against null always returns 1.
			if (other is null)
			{
				return 1;
			}

			// The key string is compared first and the version string only breaks ties. Both
			// comparisons are ordinal, so "V35SP10" sorts before "V35SP9".
			var result = CompareTo((IProductKey)other);

			// This keeps CompareTo in step with Equals(IProductId), which also requires both the
			// key string and the version string to match.
			return result != 0 ? result : CompareTo((IProductVersion)other);
		}

		/// <summary>
		/// Compares the key with another product key.
		/// </summary>
		/// <param name="other">The other product key.</param>
		/// <returns>The relative order of both keys.</returns>
		public int CompareTo([AllowNull] IProductKey other) => other is null ? 1 : string.CompareOrdinal(KeyString, other.KeyString);

		/// <summary>
		/// Compares the version with another product version.
		/// </summary>
		/// <param name="other">The other product version.</param>
		/// <returns>The relative order of both versions.</returns>
		public int CompareTo([AllowNull] IProductVersion other) => other is null ? 1 : string.CompareOrdinal(VersionString, other.VersionString);
	}
}
