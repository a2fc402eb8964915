namespace ValreFen.CLI.Data
{
	using ELREVIA.Installer;
	using Newtonsoft.Json;

	/// <summary>
	/// Represents the unique key and version of a setup.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public sealed class SetupIdData
	{
		/// <summary>
		/// Gets the setup key.
		/// </summary>
		/// <value>
		/// The setup unique key.
		/// </value>
		[JsonProperty(nameof(Key))]
		public SetupKeyData Key { get; }

		/// <summary>
		/// Gets the setup version.
		/// </summary>
		/// <value>
		/// The setup version.
		/// </value>
		[JsonProperty(nameof(Version))]
		public SetupVersionData Version { get; }
	}
}
