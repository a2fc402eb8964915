namespace ELREVIA.Installer.Services;

/// <summary>A plug-in or type GUID and the lowest version wanted ("GUID" or "GUID=VERSION").</summary>
public sealed record GuidAndVersion(Guid Guid, Version Version)
{
    public GuidAndVersion(string guid) : this(Guid.Parse(guid.Trim()), new Version()) { }
    public GuidAndVersion(string guid, string version) : this(Guid.Parse(guid.Trim()), Version.Parse(version.Trim())) { }
}
