namespace Deployment.Repository;

/// <summary>Failures of installing from repositories, as the installer reports them (with their arguments).</summary>
public enum Error
{
    InstallationDirectoryDoesNotExist,
    InstallationFailed,
    DeploymentDataCreationFailed
}
