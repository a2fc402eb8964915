namespace ValreFen.CLI.Data;

/// <summary>Product id of an installation for display: the id, the repository it came from and the id's kind.</summary>
public sealed class UniqueIdData
{
    public string? Id { get; set; }
    public string? Repo { get; set; }
    public string? Type { get; set; }
}

/// <summary>The uninstaller program of an installation for display.</summary>
public sealed record UninstallerData(string FilePath, string FileName, string? FileDescription, string FileType, string? LegalCopyright, string? ProductVersion, string? ProductName);
