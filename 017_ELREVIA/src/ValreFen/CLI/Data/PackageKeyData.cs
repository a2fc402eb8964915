namespace ValreFen.CLI.Data;

using System;
using Newtonsoft.Json;

/// <summary>
/// Represents a package key, which can either be a <see cref="Guid"/> or <see cref="string"/>.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public sealed class PackageKeyData
{
	/// <summary>
	/// Gets the package id as <see cref="Guid"/>.
	/// </summary>
	[JsonProperty(nameof(Id))]
	public Guid Id { get; }

	/// <summary>
	/// Gets the package id as <see cref="string"/>.
	/// </summary>
	[JsonProperty(nameof(Id2))]
	public string Id2 { get; }
}
