using System;
using System.IO;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Utilities;

namespace LicenseManager
{
    internal static class LicenseHelper
    {
        static readonly Guid GUID_DIRECTORY = new Guid("{1DDA4C30-5300-43F9-896B-D656AD766D59}");

        /// <summary>A file in the product's temporary licence folder (the same folder the device licensing uses).</summary>
        internal static string GetTemporaryAbsoluteFilename(string stFileName)
        {
            string stPath = Path.Combine(Path.GetTempPath(), SystemInstances.Engine.OEMCustomization.ProductPathComponent, GUID_DIRECTORY.ToString());
            FileSystemHelper.CreateDirectoryIfNotExisting(stPath);
            return Path.Combine(stPath, stFileName);
        }
    }
}
