/*
 * Holds prompt and error texts for container selection and ticket activation;
 * Error_ContainerDoesNotFitToTicket needs one format argument.
 */
namespace LicenseManager
{
    internal static class Strings
    {
        internal static string NoContainerSelected => "Please select a license container.";
        internal static string Error_AllLicensesAlreadyActivated => "All licenses of the ticket are already activated.";
        internal static string Error_ContainerDoesNotFitToTicket => "The licenses of the ticket cannot be activated on the container '{0}'.";
    }
}
