/*
 * Gives license manager code the message service, the active profile name, and factories that
 * ComponentManager uses to build the license repository and its service from fixed type guids.
 */
using System;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.LicenseManagement;

namespace LicenseManager
{
    internal static class APEnvironment
    {
        static readonly Guid GUID_LICENSE_REPOSITORY_SERVICE = new Guid("{D08F44F0-2832-4D92-A074-C03FF4893BCA}");
        static readonly Guid GUID_LICENSE_REPOSITORY = new Guid("{8E9708A1-9E3E-4AF4-AA0F-C123090391AA}");

        internal static IMessageService MessageService => SystemInstances.MessageService;

        internal static string ProfileName => ComponentManager.Singleton.ActiveProfileName;

        internal static ILicenseRepository CreateLicenseRepository() => ComponentManager.Singleton.CreateInstance<ILicenseRepository>(GUID_LICENSE_REPOSITORY);

        /// <summary>The repository service of the active profile, or null when it has none.</summary>
        internal static ILicenseRepositoryService TryCreateLicenseRepositoryService()
        {
            // An ArgumentException from CreateInstance becomes null; any other exception passes
            // through to the caller.
            try { return ComponentManager.Singleton.CreateInstance<ILicenseRepositoryService>(GUID_LICENSE_REPOSITORY_SERVICE); }
            catch (ArgumentException) { return null; }
        }
    }
}
