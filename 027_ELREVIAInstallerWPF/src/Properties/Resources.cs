/*
 * Fixed English strings returned by static properties. Some are format templates whose numbered
 * placeholders are to be filled in with string.Format; others are file names and a file dialog
 * filter.
 */
namespace ELREVIA.Installer.WPF.Properties;

/// <summary>The window program's user-visible strings.</summary>
internal static class Resources
{
    public static string About => "About";
    public static string AddOnFileInstallationCanceled => "The installation of the add-on file was cancelled.";
    public static string CopyrightTemplate => "Copyright © {0}, version {1}";
    public static string Error => "Error";
    public static string LicenseFileName => "Licenses.txt";
    /// <summary>
    /// Ends with a colon and a space so the error text can be appended directly, e.g. "...could not
    /// be installed: Access denied".
    /// </summary>
    public static string ErrorInstallingAddOnFile => "The add-on file could not be installed: ";
    public static string Information => "Information";
    /// <summary>
    /// One placeholder, for the add-on.
    /// </summary>
    public static string InstalledPackageInformation => "The add-on {0} is installed already.";
    public static string InstallPackageFileSelectInstallation => "Select the installation to install the add-on file into.";
    public static string OpenProjectManagedInstallationnstallationPageSelectInstallation => "Select the installation to open the project with.";
    /// <summary>
    /// {0} takes the other version and {1} the installation, e.g. "2.0" and "Main" give "Another
    /// version of this add-on, 2.0, is installed in Main."
    /// </summary>
    public static string PackageVersionConflict => "Another version of this add-on, {0}, is installed in {1}.";
    public static string add_on_configuration_filename => "AddOnConfiguration.xml";
    public static string add_on_installation_confirmation => "Install the following add-ons?";
    /// <summary>
    /// One placeholder, for the add-on.
    /// </summary>
    public static string add_on_no_signature => "The add-on {0} has no signature.";
    public static string add_on_removal_confirmation => "Remove the following add-ons?";
    public static string add_on_update_confirmation => "Update the following add-ons?";
    public static string confirm_installation_modification => "Apply the following changes to the installation?";
    public static string confirm_warnings => "Continue despite these warnings?";
    public static string confirmation_warning => "Packages without a valid signature are about to be installed.";
    public static string confirmation_warning_title => "Warning";
    public static string header_confirm_install => "Confirm installation";
    public static string header_confirm_installation_modification => "Confirm changes";
    public static string header_installation_confirmations => "Installation";
    public static string ic_signing_status_unknown => "ShieldAlert";
    public static string install_new_versions_confirmation => "Install the new versions?";
    public static string install_plan_serialization_failed => "The installer plan could not be read.";
    public static string install_plan_serialization_success => "The installer plan was saved.";
    public static string installation_failed => "The installation failed.";
    public static string installation_name => "Installation name";
    public static string installation_name_must_be_unique => "An installation with this name exists already.";
    public static string invalid_add_on_configuration_file => "The add-on configuration file is not valid.";
    public static string invalid_character_in_installation_name => "The name contains a character that is not allowed.";
    public static string plan_execution_failed => "The changes could not be applied.";
    public static string plan_execution_passed => "The changes were applied.";
    public static string repository_server_error_title => "Repository server";
    public static string repository_server_nonrecoverable_error => "The repository server reported an error that cannot be recovered from.";
    public static string required_field => "This field is required.";
    public static string retry => "RETRY";
    public static string select_configuration_failed => "The configuration could not be read.";
    public static string setup_removal_confirmation => "Remove the installation?";
    public static string signing_status_unknown => "The signature has not been checked.";
    public static string uninitialized_task => "The task has not been started.";
    /// <summary>
    /// File dialog filter syntax: the shown text and the pattern are separated by "|"; more pairs
    /// would follow after a further "|".
    /// </summary>
    public static string xml_filter => "XML files (*.xml)|*.xml";
}
