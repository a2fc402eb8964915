namespace ValreFen.CLI.Data
{
	using Newtonsoft.Json;

	/// <summary>
	/// Represents information about the installations settings for display in JSON format.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public sealed class InstallationSettingsData
	{
		/// <summary>
		/// Gets the file name of the installation setup channel.
		/// </summary>
		[JsonProperty(nameof(SetupChannel))]
		public string SetupChannel { get; }

		/// <summary>
		/// Gets the file name of the installation add-on channel.
		/// </summary>
		[JsonProperty(nameof(AddOnChannel))]
		public string AddOnChannel { get; }
	}
}
