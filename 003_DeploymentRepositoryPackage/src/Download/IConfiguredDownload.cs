namespace Deployment.Repository.Package.Download;

/// <summary>A package download whose additional destination (a folder relative to the installation, for additional packages) can be set.</summary>
public interface IConfiguredDownload
{
    string? AdditionalDestination { get; set; }
}
