namespace PELTELOR.ElreVia.BuildCommands {
	/// <summary>
	/// Names the string resources (Strings.resx) that the engine's resource manager reads.
	/// </summary>
	internal static class Strings {
	}
}
