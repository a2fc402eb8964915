namespace ValreFen.CLI.Data;

using Newtonsoft.Json;

/// <summary>
/// Represents a version of an package.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public sealed class PackageVersionData
{
	/// <summary>
	/// Gets the major version.
	/// </summary>
	[JsonProperty(nameof(Major))]
	public int Major { get; }

	/// <summary>
	/// Gets the minor version.
	/// </summary>
	[JsonProperty(nameof(Minor))]
	public int Minor { get; }

	/// <summary>
	/// Gets the patch version.
	/// </summary>
	[JsonProperty(nameof(Patch))]
	public int Patch { get; }

	/// <summary>
	/// Gets the revision version.
	/// </summary>
	[JsonProperty(nameof(Revision))]
	public int Revision { get; }

	/// <summary>
	/// Gets the release.
	/// </summary>
	[JsonProperty(nameof(Release))]
	public string Release { get; }

	/// <summary>
	/// Gets the meta-data.
	/// </summary>
	[JsonProperty(nameof(Metadata))]
	public string Metadata { get; }
}
