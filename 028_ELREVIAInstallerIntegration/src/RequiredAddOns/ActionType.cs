/*
 * Kinds of change that a queued required-add-ons action records.
 */
namespace ELREVIA.InstallerIntegration.RequiredAddOns
{
    enum ActionType
    {
        ObjectAdded,
        ObjectModified,
        ObjectRemoved,
        ExternalType
        
    }

}
