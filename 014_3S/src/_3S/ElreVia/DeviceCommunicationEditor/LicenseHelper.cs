/*
 * Collects license constants and helpers shared by the device license code. The helpers resolve
 * the license server address, either from OEM customization or from a default string. They also
 * manage a temporary folder under the system temp path, named by GUID_DIRECTORY.
 * GetTemporaryAbsoluteFilename creates that folder when needed, and DeleteTemporaryFiles empties
 * and removes it.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;

using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.DeviceCommunicationEditor
{
    internal class LicenseHelper
	{
		#region Static Fields and Constants

		internal static readonly Color COLOR_EGG = Color.FromArgb(255, 255, 225);

		/// <summary>
		/// Names the temporary subfolder; GetTemporaryAbsoluteFilename and DeleteTemporaryFiles
		/// must build the same path from it.
		/// </summary>
		internal static readonly Guid GUID_DIRECTORY = new Guid("{1DDA4C30-5300-43F9-896B-D656AD766D59}");

		// RTS firm code
		internal const uint FIRMCODE_RTS = 101599;
		// ElreVia AP access protection firm code
		internal const uint FIRMCODE_3S_ACCESS_PROTECTION = 101598;
		// ElreVia AP feature licenses firm code
		internal const uint FIRMCODE_3S_FEATURE_LICENSES = 101597;
		// PELTELOR firm code
		internal const uint FIRMCODE_3S_SOFTLICENSE = 5000304;
		// ufc firm code
		internal const uint FIRMCODE_3S_UFC = 6000437;
		// Product code for patch protection
		internal const uint PATCHPROTECTION_PRODUCTCODE = 13;

		/// <summary>
		/// Lists the RTS, access-protection and feature-license codes; the soft-license and UFC
		/// codes are not included.
		/// </summary>
		internal static readonly uint[] FIRMCODES_3S = new uint[] { FIRMCODE_RTS, FIRMCODE_3S_ACCESS_PROTECTION, FIRMCODE_3S_FEATURE_LICENSES };

		internal static readonly string LICENSE_SERVER_3S = Strings.LicenseServer3S;

		internal const ushort SERVICE_GROUP_LICENSE = 122;

		internal const ushort COMMAND_GET_LICENSE_FILE_INFO = 1;
		internal const ushort COMMAND_SET_LICENSE_FILE_INFO = 2;

		internal const ushort TAG_LIC_FIRMCODES = 16;
		internal const ushort TAG_LIC_FILE_NAME = 17;
		internal const ushort TAG_LIC_SERVICE_RESULT = 2;
		internal const ushort TAG_GLOBAL_ERROR = 65407;

		internal const ushort ERROR_OK = 0;
		internal const ushort ERROR_GENERAL_FAILURE = 1;
		internal const ushort ERROR_NO_DONGLE = 2;
		#endregion

		#region Static Properties and Methods

		internal static string DefaultLicenseServer
		{
			get
			{
				string stServer;
				if (APEnvironment.Engine.OEMCustomization.HasValue("LicenseManager", "DefaultLicenseServer"))
					stServer = APEnvironment.Engine.OEMCustomization.GetStringValue("LicenseManager", "DefaultLicenseServer");
				else
					stServer = LicenseHelper.LICENSE_SERVER_3S;
				
				// Trailing slashes are removed, so callers can append "/gateways/" without
				// doubling the slash; for example, "server//" becomes "server".
				return stServer.TrimEnd(new char[] { '/' });
			}			
		}

		internal static string GetTemporaryAbsoluteFilename(string stFileName)
		{
			// The path is temp\ProductPathComponent\GUID\stFileName, and the folder is created
			// when it does not exist yet.
			string stPath = Path.Combine(Path.Combine(Path.GetTempPath(), APEnvironment.Engine.OEMCustomization.ProductPathComponent), GUID_DIRECTORY.ToString());

			FileSystemHelper.CreateDirectoryIfNotExisting(stPath);
			
			return Path.Combine(stPath, stFileName);
		}

		internal static string LicenseServerDefault
		{
			get
			{
				// This reads a different OEM key from DefaultLicenseServer and trims nothing. A
				// non-string OEM value yields null.
				if(APEnvironment.Engine.OEMCustomization.HasValue("LicenseManager", "DeviceLicensingDefaultServer"))
					return APEnvironment.Engine.OEMCustomization.GetValue("LicenseManager", "DeviceLicensingDefaultServer") as string;

				return LicenseHelper.LICENSE_SERVER_3S;
			}
		}

		internal static void DeleteTemporaryFiles()
		{
			try
			{
				string stDirectory = Path.GetTempPath();
				stDirectory = Path.Combine(stDirectory, APEnvironment.Engine.OEMCustomization.ProductPathComponent);
				stDirectory = Path.Combine(stDirectory, LicenseHelper.GUID_DIRECTORY.ToString());

				if (Directory.Exists(stDirectory))
				{
					string[] aFiles = Directory.GetFiles(stDirectory);
					foreach (string stFile in aFiles)
					{
						// Resetting the attributes first lets read-only files be deleted.
						AuthFile.SetAttributes(stFile, FileAttributes.Normal);
						AuthFile.Delete(stFile);
					}

					// The delete is not recursive. Any exception, including one from a remaining
					// subfolder, ends the cleanup and is only written to debug output.
					Directory.Delete(stDirectory);
				}
			}
			catch (Exception ex)
			{
				Debug.WriteLine("Error while cleaning temporary files: " + ex.Message);
			}
		}

		#endregion
	}
}
