namespace ELREVIA.Installer.Files;

/// <summary>A repository kept in a folder of the file system (named as its callers name it).</summary>
public interface FileRepository
{
    /// <summary>The repository's folder.</summary>
    string Path { get; }
}
