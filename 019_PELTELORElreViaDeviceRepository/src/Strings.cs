namespace PELTELOR.ElreVia.DeviceRepository
{
	/// <summary>Names the string resources (Strings.resx) for the resource manager.</summary>
	internal class Strings
	{
	}
}
