namespace ValreFen.CLI.Data
{
	using System.Collections.Generic;
	using Newtonsoft.Json;

	/// <summary>
	/// The add-on meta-data displayed as JSON in the command-line-interface.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public sealed class AddOnData
	{
		/// <summary>
		/// Gets the package id of the add-on.
		/// </summary>
		[JsonProperty(nameof(Package))]
		public PackageIdData Package { get; }

		/// <summary>
		/// Gets the name of the add-on.
		/// </summary>
		[JsonProperty(nameof(Name))]
		public string Name { get; }

		/// <summary>
		/// Gets the vendor of the add-on.
		/// </summary>
		[JsonProperty(nameof(Vendor))]
		public string Vendor { get; }

		/// <summary>
		/// Gets the description of the add-on.
		/// </summary>
		[JsonProperty(nameof(Description))]
		public string Description { get; }

		/// <summary>
		/// Gets the copyright statement of the add-on.
		/// </summary>
		[JsonProperty(nameof(Copyright))]
		public string Copyright { get; }

		/// <summary>
		/// Gets the local key of the add-on.
		/// </summary>
		[JsonProperty(nameof(LocalKey))]
		public long LocalKey { get; }

		/// <summary>
		/// Gets the date when the add-on was created.
		/// </summary>
		[JsonProperty(nameof(Timestamp))]
		public string Timestamp { get; }

		/// <summary>
		/// Gets the required installer version.
		/// </summary>
		[JsonProperty(nameof(RequiredInstallerVersion))]
		public PackageVersionData RequiredInstallerVersion { get; }

		/// <summary>
		/// Gets a list with package references used by the add-on.
		/// </summary>
		[JsonProperty(nameof(References))]
		public List<PackageReferenceData> References { get; }
	}
}
