/*
 * Builds a deployment failure whose message is chosen by its Error and filled with its arguments
 * through ErrorMessages.Message, while keeping both for callers.
 */
using Deployment.Repository;

namespace ELREVIA.Installer.Infastructure.Errors;

/// <summary>An installation from the repositories failed; <see cref="Wrapper"/> tells how.</summary>
public sealed class DeploymentException(Error error, object[]? arguments) : Exception(error.Message(arguments))
{
    public Error Wrapper { get; } = error;
    public object[]? Arguments { get; } = arguments;
}

public static class ErrorMessages
{
    /// <summary>
    /// Any Error other than the two named gets the deployment-data message; e.g. InstallationFailed
    /// with ["42"] gives "The add-on 42 could not be installed."
    /// </summary>
    public static string Message(this Error error, object[]? arguments) => string.Format(error switch
    {
        Error.InstallationDirectoryDoesNotExist => "The target directory holds no installation; give the product id to create one.",
        Error.InstallationFailed => "The add-on {0} could not be installed.",
        _ => "The deployment data could not be written."
    }, arguments ?? []);
}
