namespace ValreFen.CLI.Data
{
	using System.Collections.Generic;
	using Newtonsoft.Json;

	/// <summary>
	/// The add-on meta-data displayed as JSON in the command-line-interface.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn, ItemNullValueHandling = NullValueHandling.Ignore)]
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
		public string Name { get; set; }

		/// <summary>
		/// Gets the vendor of the add-on.
		/// </summary>
		[JsonProperty(nameof(Vendor))]
		public string Vendor { get; set; }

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

		/// <summary>
		/// Gets or sets the id of the add-on.
		/// </summary>
		[JsonProperty(nameof(Id))]
		public string Id { get; set; }

		/// <summary>
		/// Gets or sets the version of the add-on.
		/// </summary>
		[JsonProperty(nameof(Version))]
		public string Version { get; set; }

		/// <summary>
		/// Gets or sets the category of the add-on.
		/// </summary>
		[JsonProperty(nameof(Category))]
		public string Category { get; set; }

		/// <summary>
		/// Gets or sets the hash of the add-on package.
		/// </summary>
		[JsonProperty(nameof(Hash))]
		public string Hash { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether a newer version of the add-on is available.
		/// </summary>
		[JsonProperty(nameof(IsOutdated))]
		public bool IsOutdated { get; set; }
	}
}
