namespace ValreFen.CLI.Data
{
	using System.Diagnostics;
	using ELREVIA.Installer;
	using Newtonsoft.Json;

	/// <summary>
	/// Represents the unique key of an installed product.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	[DebuggerDisplay("{Product} {Generation} {Bit}Bit")]
	public sealed class SetupKeyData
	{
		/// <summary>
		/// Gets the bitness of the installed product (32Bit or 64Bit).
		/// </summary>
		[JsonProperty(nameof(Bit))]
		public int Bit { get; }

		/// <summary>
		/// Gets the name of the product when installed.
		/// </summary>
		[JsonProperty(nameof(Product))]
		public string Product { get; }

		/// <summary>
		/// Gets the generation.
		/// </summary>
		[JsonProperty(nameof(Generation))]
		public string Generation { get; }
	}
}
