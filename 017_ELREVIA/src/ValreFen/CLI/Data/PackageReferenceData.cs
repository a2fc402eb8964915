namespace ValreFen.CLI.Data;

using Newtonsoft.Json;

/// <summary>
/// Represents a reference to a specific version or version range of a package.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public sealed class PackageReferenceData
{
	/// <summary>
	/// Gets or sets the package key.
	/// </summary>
	[JsonProperty(nameof(Key))]
	public PackageKeyData Key { get; set; }

	/// <summary>
	/// Gets or sets the inclusive minimum of the actual package version.
	/// </summary>
	[JsonProperty(nameof(MinimumVersion))]
	public PackageVersionData MinimumVersion { get; set; }

	/// <summary>
	/// Gets or sets the maximum expected version of the actual package version.
	/// </summary>
	[JsonProperty(nameof(MaximumVersion))]
	public PackageVersionData MaximumVersion { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the reference is optional.
	/// </summary>
	[JsonProperty(nameof(Optional))]
	public bool Optional { get; set; }
}
