/*
 * ValidatePath reports the first failing check, in a fixed order, as the message of a
 * PathValidationResult; a null message means the folder passed.
 */
namespace ELREVIA.Installer.Validation;

public sealed record PathValidationResult(string? Message)
{
    public bool Failed => Message is not null;
}

/// <summary>Checks a destination folder for a new installation.</summary>
public static class InstallationPathValidation
{
    /// <summary>
    /// A licence problem is reported even when no folder is given, and a path that names a file
    /// fails before InstallationFactory is asked.
    /// </summary>
    public static PathValidationResult ValidatePath(DirectoryInfo? folder, bool hasLicenseShowStopper) =>
        new(hasLicenseShowStopper ? "A licence problem stops the installation: no valid licence could be confirmed."
            : folder is null ? "The destination folder is not set."
            : File.Exists(folder.FullName) ? $"'{folder.FullName}' is a file."
            : Services.InstallationFactory.IsInstallation(folder.FullName) ? $"An installation already exists in '{folder.FullName}'."
            : null);
}
