using System.Xml.Linq;

namespace ValreFen.Utilities.Components;

/// <summary>The installation types a project was made with, from the package manifest in its archive (elements InstallationTypeInfo with Profile and ToolsVersion).</summary>
public sealed class ProjectInspectionData
{
    public ProjectInspectionData(string xml) =>
        installationTypeInfo = XDocument.Parse(xml).Descendants().Where(e => e.Name.LocalName.Equals(nameof(InstallationTypeInfo), StringComparison.OrdinalIgnoreCase))
            .Select(e => new InstallationTypeInfo(Value(e, nameof(InstallationTypeInfo.Profile)), Value(e, nameof(InstallationTypeInfo.ToolsVersion)))).ToArray();

    public InstallationTypeInfo[] installationTypeInfo { get; }

    /// <summary>An attribute or child element of that name.</summary>
    private static string? Value(XElement e, string name) =>
        e.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value ?? e.Elements().FirstOrDefault(c => c.Name.LocalName == name)?.Value;
}

public sealed record InstallationTypeInfo(string? Profile, string? ToolsVersion);
