namespace ValreFen.CLI.Data;

using Newtonsoft.Json;

/// <summary>
/// Represents the id of a package.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public sealed class PackageIdData
{
	/// <summary>
	/// Gets the key.
	/// </summary>
	[JsonProperty(nameof(Key))]
	public PackageKeyData Key { get; }

	/// <summary>
	/// Gets the version.
	/// </summary>
	[JsonProperty(nameof(Version))]
	public PackageVersionData Version { get; }
}
