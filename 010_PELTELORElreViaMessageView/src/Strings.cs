namespace PELTELOR.ElreVia.MessageView {
	/// <summary>
	/// Names the string resources (Strings.resx) that the engine's resource manager reads.
	/// </summary>
	internal static class Strings {
	}
}
