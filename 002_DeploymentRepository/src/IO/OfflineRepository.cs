namespace Deployment.Repository.IO;

/// <summary>A local folder that keeps downloaded artifacts, so that they are not downloaded again, and the folder an operation's paths refer to.</summary>
public sealed class OfflineRepository
{
    internal OfflineRepository(string folder) => Folder = folder;

    public string Folder { get; }
    public string? RootFolder { get; set; }
}

public static class OfflineRepositoryReader
{
    /// <summary>The offline repository in the folder (created when missing).</summary>
    public static OfflineRepository DefaultRepository(string folder) => new(Directory.CreateDirectory(folder).FullName);
}
