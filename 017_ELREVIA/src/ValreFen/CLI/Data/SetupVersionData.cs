namespace ValreFen.CLI.Data
{
	using System.Diagnostics;
	using ELREVIA.Installer;
	using Newtonsoft.Json;

	/// <summary>
	/// Represents the unique version of an installed product.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	[DebuggerDisplay("Patch {Patch} Hotfix {Hotfix} Build {Build}")]
	public sealed class SetupVersionData
	{
		/// <summary>
		/// Gets the patch number.
		/// </summary>
		[JsonProperty(nameof(Patch))]
		public int Patch { get; }

		/// <summary>
		/// Gets the hotfix number.
		/// </summary>
		[JsonProperty(nameof(Hotfix))]
		public int Hotfix { get; }

		/// <summary>
		/// Gets the build number.
		/// </summary>
		[JsonProperty(nameof(Build))]
		public int Build { get; }

		/// <summary>
		/// Gets the annotation, e.g. RTM.
		/// </summary>
		[JsonProperty(nameof(Annotation))]
		public string Annotation { get; }
	}
}
