/*
 * Provides a fixed set of three package identifiers as Guid values. All builds a new array on
 * every read.
 */
using System;

namespace ELREVIA.InstallerIntegration.ProjectInspectionData
{
    static class PackageBlackList
    {
        private static Guid ApAddonToolkit => new Guid("B16AAEBB-AB28-4626-98FF-409F367CCEC5");
        private static Guid CompatibilityPackage => new Guid("2AA2AE82-3AF4-4B69-81F1-02FF88EB8867");
        private static Guid PackageManagerPackage => new Guid("d7f04bac-d3d4-441a-a18e-efe106654794");

        internal static Guid[] All => new Guid[] { ApAddonToolkit, CompatibilityPackage, PackageManagerPackage };
    }
}
