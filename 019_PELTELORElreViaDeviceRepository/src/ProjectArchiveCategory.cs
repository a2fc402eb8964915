/*
 * Packs the device description directories used by the open projects into project archive items,
 * and installs them again when an archive is extracted. GetArchiveItemIds builds each item id from
 * five fields joined by a five-space separator: device name, id, version, type and ".zip".
 * SaveArchiveItem and ExtractArchiveItem parse those fields back to find the matching repository
 * entry. Saving zips the device directory to a temp file and copies it into the stream. Extracting
 * unzips the stream, compares each file's CRC-32 with the installed copy, asks before overwriting
 * and imports device.xml; FinishArchiveItems then saves the device cache and clears the static
 * record of items handled in that run.
 */
using System;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Reflection;
using System.Threading;
using System.ComponentModel;
using System.Security;

using PELTELOR.ElreVia;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Device;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.ProjectArchive;
using ICSharpCode.SharpZipLib.Checksum;

namespace PELTELOR.ElreVia.DeviceRepository
{
	[TypeGuidAttribute("{0C63867F-2B92-4c54-9F06-A94C6A675069}")]
	public class ProjectArchiveCategory : IProjectArchiveCategory2
	{
		/// <summary>
		/// Field separator inside item ids. RemoveSpaces strips this sequence from every field, so
		/// a field can never contain it. The format string in GetArchiveItemIds repeats it
		/// literally, so both must change together.
		/// </summary>
		private const string c_stArchiveItemSeperator = "     ";
		/// <summary>
		/// Last field of every item id, and the extension given to the temp zip during extraction.
		/// </summary>
		private const string DevZipExtension = ".zip";
		/// <summary>
		/// The one extracted file, matched case-insensitively, that is passed to the repository
		/// import.
		/// </summary>
		private const string c_stIECDescFile = "device.xml";

#region IProjectArchiveCategory Members

		public string Name
		{
			get { return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "ProjectArchiveCategoryName"); }
		}

		public string Description
		{
			get { return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "ProjectArchiveCategoryDescription"); }
		}

		public bool SelectByDefault
		{
			get { return true; }
		}

		/// <summary>
		/// Walks every device object in every open project and yields one id per distinct installed
		/// description it matches. Example id: "Dev     X1     1.0     7     .zip".
		/// </summary>
		public IEnumerable<string> GetArchiveItemIds(int nProjectHandle)
		{
			// Items are only offered for the primary project; any other handle gets an empty list,
			// even though the loop below scans all open projects.
			if (APEnvironment.Engine.Projects.PrimaryProject == null || APEnvironment.Engine.Projects.PrimaryProject.Handle != nProjectHandle)
			{
				return new string[0];
			}

			LList<string> tmpList = new LList<string>();

			IDeviceCollection devices = APEnvironment.DeviceRepository.GetAllDevices();
			foreach(IProject project in APEnvironment.Engine.Projects.Projects)
			{
				foreach(Guid guidObject in APEnvironment.ObjectMgr.GetAllObjects(project.Handle))
				{
					IMetaObjectStub stub = APEnvironment.ObjectMgr.GetMetaObjectStub(project.Handle, guidObject);
					if (stub != null && typeof(IDeviceObject).IsAssignableFrom(stub.ObjectType))
					{
						IMetaObject metaObject = APEnvironment.ObjectMgr.GetObjectToRead(project.Handle, guidObject);
						if (metaObject != null && typeof(IDeviceObject).IsAssignableFrom(metaObject.Object.GetType()))
						{
							IDeviceObject device = (IDeviceObject)metaObject.Object;
							// Devices with an empty namespace and module identifications are left
							// out.
							if (device.Namespace != System.Guid.Empty && !(device.DeviceIdentification is IModuleIdentification))
							{
								IDeviceIdentification devIdToFind = device.DeviceIdentification;
								// For IDeviceObject5 the non-simulation identification is used, so
								// the archive carries the real device rather than its simulated
								// variant.
								if (device is IDeviceObject5)
								{
									devIdToFind = ((IDeviceObject5)device).DeviceIdentificationNoSimulation;
								}
								foreach(IDeviceDescription description in devices)
								{
									// Name, id and version must all match the installed
									// description, ignoring case; the type is not compared here.
									if (string.Compare(description.DeviceInfo.Name, device.DeviceInfo.Name, StringComparison.InvariantCultureIgnoreCase) == 0
										&& string.Compare(description.DeviceIdentification.Id, devIdToFind.Id, StringComparison.InvariantCultureIgnoreCase) == 0
										&& string.Compare(description.DeviceIdentification.Version, devIdToFind.Version, StringComparison.InvariantCultureIgnoreCase) == 0)
									{                                            
										// Fields pass through RemoveSpaces so that the parsers
										// below can split on the separator without ambiguity.
										string stDeviceId = string.Format("{0}     {1}     {2}     {3}     {4}", RemoveSpaces(device.DeviceInfo.Name), RemoveSpaces(devIdToFind.Id),
                                            RemoveSpaces(devIdToFind.Version), devIdToFind.Type.ToString(), DevZipExtension);
										// Several device objects can reference the same
										// description; Contains keeps each id only once.
										if (!tmpList.Contains(stDeviceId))
										{
											tmpList.Add(stDeviceId);
										}
									}
								}
							}
						}
					}
				}
			}

			return tmpList;
		}

		public string GetArchiveItemDisplayName(string stArchiveItemId)
		{
			return GetDeviceNameFromItemId(stArchiveItemId);
		}

		public void FinishArchiveItems(string stProjectFilePath, string[] stArchiveItemIds)
		{
			FinishArchiveItems(stProjectFilePath, null, null, stArchiveItemIds);
		}

		/// <summary>
		/// The repository and library paths are ignored. ExtractArchiveItem imports without saving
		/// the device cache, so the cache is saved once here. Clearing _htInserted lets the next
		/// extraction run handle the same devices again.
		/// </summary>
		public void FinishArchiveItems(string stProjectFilePath, string stDeviceRepositoryPath, string stLibraryRepositoryPath, string[] stArchiveItemIds)
		{
			APEnvironment.DeviceRepository.SaveDeviceCache();
			_htInserted.Clear();
		}

		/// <summary>
		/// Text before the first separator; a string without a separator is returned whole.
		/// </summary>
		static string GetDeviceNameFromItemId(string stArchiveItemId)
		{
			int n = stArchiveItemId.IndexOf(c_stArchiveItemSeperator);
			if (n >= 0)
				return stArchiveItemId.Substring(0, n);
			return stArchiveItemId;
		}

		/// <summary>
		/// For "Dev     X1     1.0     7     .zip", n1 = 3 and n2 = 10, so Substring(8, 2) gives
		/// "X1".
		/// </summary>
		static string GetDeviceIDFromItemId(string stArchiveItemId)
		{
			int n1 = stArchiveItemId.IndexOf(c_stArchiveItemSeperator);
			int n2 = stArchiveItemId.IndexOf(c_stArchiveItemSeperator, n1 + 1);
			// n2 >= n1 + 5 rejects an empty field, where ten spaces in a row make n2 = n1 + 1; in
			// that case the whole id string is returned.
			if (n1 >= 0 && n2 >= n1 + 5)
				return stArchiveItemId.Substring(n1 + 5, n2 - n1 - 5);
			return stArchiveItemId;
		}

		/// <summary>
		/// Same scheme one field further: for the example above, n2 = 10 and n3 = 18 give
		/// Substring(15, 3) = "1.0".
		/// </summary>
		static string GetDeviceVersionFromItemId(string stArchiveItemId)
		{
			int n1 = stArchiveItemId.IndexOf(c_stArchiveItemSeperator);
			int n2 = stArchiveItemId.IndexOf(c_stArchiveItemSeperator, n1 + 1);
			int n3 = stArchiveItemId.IndexOf(c_stArchiveItemSeperator, n2 + 1);
			if (n2 >= 0 && n3 >= n2 + 5)
				return stArchiveItemId.Substring(n2 + 5, n3 - n2 - 5);
			return stArchiveItemId;
		}

		/// <summary>
		/// Returns null rather than the whole string. Callers turn the failed int.TryParse into -1,
		/// which matches any type.
		/// </summary>
		static string GetDeviceTypeFromItemId(string stArchiveItemId)
		{
			int n1 = stArchiveItemId.IndexOf(c_stArchiveItemSeperator);
			int n2 = stArchiveItemId.IndexOf(c_stArchiveItemSeperator, n1 + 1);
			int n3 = stArchiveItemId.IndexOf(c_stArchiveItemSeperator, n2 + 1);
			int n4 = stArchiveItemId.IndexOf(c_stArchiveItemSeperator, n3 + 1);
			if (n3 >= 0 && n4 >= n3 + 5)
				return stArchiveItemId.Substring(n3 + 5, n4 - n3 - 5);
			return null;
		}

		/// <summary>
		/// Keeps ASCII letters, digits and "_-. " as they are; every other char becomes %XX for
		/// each of its UTF-8 bytes, e.g. '/' becomes "%2F" and 'ü' becomes "%C3%BC".
		/// </summary>
		static string EscapeString(string stName)
		{
			char[] achars = new char[1];
			LStringBuilder sl = new LStringBuilder(stName.Length * 2);
			foreach (char ch in stName)
			{
				if ((ch >= 'a' && ch <= 'z')
					|| (ch >= 'A' && ch <= 'Z')
					|| (ch >= '0' && ch <= '9')
					|| (("_-. ").IndexOf(ch) >= 0))
				{
					sl.Append(ch);
				}
				else
				{
					achars[0] = ch;
					byte[] abytes = System.Text.Encoding.UTF8.GetBytes(achars);
					for (int i = 0; i < abytes.Length; i++)
						sl.AppendFormat("%{0:X2}", abytes[i]);
				}
			}
			return sl.ToString();
		}

		/// <summary>
		/// 64 KiB copy buffer shared by SaveArchiveItem, GetFileChecksum and ExtractArchiveItem.
		/// Each use fills it and empties it within one loop.
		/// </summary>
		private static readonly byte[] s_buffer = new byte[0x10000];

		/// <summary>
		/// If no installed description matches the parsed fields, nothing is written to the stream.
		/// </summary>
		public void SaveArchiveItem(int nProjectHandle, string stArchiveItemId, System.IO.Stream stream)
		{
			IDeviceCollection devices = APEnvironment.DeviceRepository.GetAllDevices();

			string stDeviceName = GetDeviceNameFromItemId(stArchiveItemId);
			int nDeviceTypeID;
			// -1 acts as a wildcard, so ids without a type field still match on name, id and
			// version.
			if (!int.TryParse(GetDeviceTypeFromItemId(stArchiveItemId), out nDeviceTypeID))
				nDeviceTypeID = -1;
			string stDeviceID = GetDeviceIDFromItemId(stArchiveItemId);
			string stDeviceVersion = GetDeviceVersionFromItemId(stArchiveItemId);

			String stDirectoryToArchive = String.Empty;
			foreach (IDeviceDescription description in devices)
			{
				// RemoveSpaces is applied to the installed values so that they compare equal to
				// the fields stored in the id.
				if (string.Compare(RemoveSpaces(description.DeviceInfo.Name), stDeviceName, StringComparison.InvariantCultureIgnoreCase) == 0)
				{
					if (nDeviceTypeID == -1 || description.DeviceIdentification.Type == nDeviceTypeID)
					{
						if (string.Compare(RemoveSpaces(description.DeviceIdentification.Id), stDeviceID, StringComparison.InvariantCultureIgnoreCase) == 0
							&& string.Compare(RemoveSpaces(description.DeviceIdentification.Version), stDeviceVersion, StringComparison.InvariantCultureIgnoreCase) == 0)
						{
							stDirectoryToArchive = GetDevicePath(description.DeviceIdentification);
							break;
						}
					}
				}
			}

			String stArchiveFile = string.Empty;
			if (stDirectoryToArchive != string.Empty)
			{
				// Files are collected from all subdirectories, but each entry is named by its file
				// name alone, so the zip is flat.
				string[] astDeviceFiles = LongPathDirectory.GetFiles(stDirectoryToArchive, "*.*", SearchOption.AllDirectories);
				string[] entryNames = new string[astDeviceFiles.Length];

				for (int i = 0; i < astDeviceFiles.Length; i++)
				{
					entryNames[i] = LongPath.GetFileName(astDeviceFiles[i]);
				}
				

				// GetTempFileName creates an empty file, which PackIntoZip then fills.
				stArchiveFile = System.IO.Path.GetTempFileName();
				try
				{
					// If packing fails, the temp file is removed and the error is passed on to the
					// caller.
					AuthFile.PackIntoZip(stArchiveFile, astDeviceFiles, entryNames);
				}
				catch
				{
					if (LongPathFile.Exists(stArchiveFile))
						LongPathFile.Delete(stArchiveFile, false, false);
					throw;
				}

				System.IO.FileStream fileStream = null;
				try
				{
					fileStream = FileSystemRepository.OpenRead(stArchiveFile);
					int nRead;
					// Copies the finished zip into the caller's stream in 64 KiB blocks.
					while ((nRead = fileStream.Read(s_buffer, 0, s_buffer.Length)) > 0)
					{
						stream.Write(s_buffer, 0, nRead);
					}
				}
				finally
				{
					if (fileStream != null)
						fileStream.Close();
				}
			}

			// Deletion is retried up to 10 times with 250 ms pauses, about 2.5 s in all, in case
			// the file is still held open.
			if (stArchiveFile != null)
			{
				for (int i = 0; i < 10; i++)
				{
					if (LongPathFile.Exists(stArchiveFile))
						LongPathFile.Delete(stArchiveFile, false, false);
					if (!LongPathFile.Exists(stArchiveFile))
						break;
					Thread.Sleep(250);
				}
			}
		}

		/// <summary>
		/// Layout is &lt;source root&gt;\&lt;type&gt;\&lt;escaped id&gt;\&lt;escaped version&gt;\,
		/// e.g. root\7\X1\1.0\ for type 7, id "X1" and version "1.0".
		/// </summary>
		internal static string GetDevicePath(IRepositorySource source, IDeviceIdentification devId)
		{
			Uri uri = new Uri(source.LocationUrl);
			string stRoot = uri.LocalPath;
			string stDeviceID = EscapeString(devId.Id);
			string stDeviceVersion = EscapeString(devId.Version);
			return LongPath.Combine(stRoot, devId.Type.ToString() + "\\" + stDeviceID + "\\" + stDeviceVersion + "\\");
		}

		/// <summary>
		/// Same layout, but the repository source is the one that GetDevice reports for this
		/// identification.
		/// </summary>
		internal static string GetDevicePath(IDeviceIdentification devId)
		{
			IRepositorySource source;
			DeviceDescriptionBase description = (DeviceDescriptionBase)APEnvironment.DeviceRepository.GetDevice(devId, out source);
			
			Uri uri = new Uri(source.LocationUrl);
			string stRoot = uri.LocalPath;
			string stDeviceID = EscapeString(devId.Id);
			string stDeviceVersion = EscapeString(devId.Version);
			return LongPath.Combine(stRoot, devId.Type.ToString() + "\\" +stDeviceID + "\\" + stDeviceVersion + "\\");
		}

		/// <summary>
		/// CRC-32 of the whole file, read in blocks through s_buffer; ExtractArchiveItem uses it to
		/// decide whether the archived files equal the installed ones.
		/// </summary>
		static long GetFileChecksum(string stPath)
		{
			Crc32 crc = new Crc32();
			using (System.IO.Stream fileStream = FileSystemRepository.OpenRead(stPath))
			{
				int nRead;
				while ((nRead = fileStream.Read(s_buffer, 0, s_buffer.Length)) > 0)
				{
					crc.Update(new ArraySegment<byte>(s_buffer, 0, nRead));
				}
			}
			return crc.Value;
		}

		/// <summary>
		/// Static map from device name to {id, version} for the items of the current extraction
		/// run; FinishArchiveItems clears it.
		/// </summary>
		static LDictionary<string, string[]> _htInserted = new LDictionary<string, string[]>();

		public bool ExtractArchiveItem(string stProjectFilePath, string stArchiveItemId, System.IO.Stream stream, IExtractProjectArchiveNotifyHandler notifyHandler)
		{
			return ExtractArchiveItem(stProjectFilePath, null, null, stArchiveItemId, stream, notifyHandler);
		}

		/// <summary>
		/// Trims the value and removes every five-space run, e.g. " A     B " becomes "AB".
		/// </summary>
		internal string RemoveSpaces(string stData)
		{
			return stData.Trim().Replace(c_stArchiveItemSeperator, "");
		}

		/// <summary>
		/// Returns false only when the user cancels at the overwrite prompt; every other path,
		/// including failed imports, returns true.
		/// </summary>
		public bool ExtractArchiveItem(string stProjectFilePath, string stDeviceRepositoryPath, string stLibraryRepositoryPath, string stArchiveItemId, System.IO.Stream stream, IExtractProjectArchiveNotifyHandler notifyHandler)
		{
			int nDevTypeId;
			if (!int.TryParse(GetDeviceTypeFromItemId(stArchiveItemId), out nDevTypeId))
				nDevTypeId = -1;

			string stDeviceName = GetDeviceNameFromItemId(stArchiveItemId);
			string stDeviceID = GetDeviceIDFromItemId(stArchiveItemId);
			string stDeviceVersion = GetDeviceVersionFromItemId(stArchiveItemId);

			// A name or URL that matches no source gives null; the lookup then searches all
			// sources and writes into whichever source GetDevicePath resolves.
			IRepositorySource repoSource = FindDeviceRepository(stDeviceRepositoryPath);
			IDeviceCollection devices;
			if (repoSource != null)
				devices = APEnvironment.DeviceRepository.GetAllDevices(repoSource);
			else
				devices = APEnvironment.DeviceRepository.GetAllDevices();
			bool bInstalledVersion = false;
			IDeviceDescription deviceToReplace = null;
			foreach (IDeviceDescription description in devices)
			{
				if (string.Compare(RemoveSpaces(description.DeviceInfo.Name), stDeviceName, StringComparison.InvariantCultureIgnoreCase) == 0
					&& string.Compare(RemoveSpaces(description.DeviceIdentification.Id), stDeviceID, StringComparison.InvariantCultureIgnoreCase) == 0
					&& string.Compare(RemoveSpaces(description.DeviceIdentification.Version), stDeviceVersion, StringComparison.InvariantCultureIgnoreCase) == 0)
				{
					if (description.DeviceIdentification.Type == nDevTypeId || nDevTypeId == -1)
					{
						deviceToReplace = description;
						string[] data;
						// An item already handled in this run with the same id and version is
						// skipped before any file work.
						if (_htInserted.TryGetValue(stDeviceName, out data)
							&& data[0] == (stDeviceID)
							&& data[1] == stDeviceVersion)
						{
							return true;
						}
						bInstalledVersion = true;
						break;
					}
				}
			}

			// Only the first id and version seen for a name are recorded; later items with the
			// same name but other values are not added.
			if (!_htInserted.ContainsKey(stDeviceName))
			{
				_htInserted.Add(stDeviceName, new string[] { (stDeviceID), stDeviceVersion });
			}


			/* Obtain the device files from the archive */
			string stZippedDevFile = null;
			string stExtractedDevDir = null;
			// A failure while writing the stream to the temp zip is swallowed here; the unzip
			// below then works on whatever was written.
			try
			{
				stZippedDevFile = System.IO.Path.ChangeExtension(System.IO.Path.GetTempFileName(), DevZipExtension);
				System.IO.FileStream dest = FileSystemRepository.OpenWrite(stZippedDevFile);
				int cb;
				while ((cb = stream.Read(s_buffer, 0, s_buffer.Length)) > 0) // write streamed content to temp file
				{
					dest.Write(s_buffer, 0, cb);
				}
				dest.Close(); dest = null;
			}
			catch { }

			try
			{
				// A fresh GUID-named folder under the temp path keeps each extraction apart.
				stExtractedDevDir = System.IO.Path.GetTempPath();
				stExtractedDevDir = LongPath.Combine(stExtractedDevDir, Guid.NewGuid().ToString());
				FileSystemRepository.CreateDirectoryIfNotExisting(stExtractedDevDir);

				// Extract ...
				// 1. ... the device description
				System.IO.Compression.ZipFile.ExtractToDirectory(stZippedDevFile, stExtractedDevDir);
				string stDevDescXML = string.Empty;
				string stDevDirToCompare = string.Empty;
				// Starts true and turns false when there is no installed copy, or when any
				// extracted file is missing from it or differs by CRC.
				bool fileIsIdentical = true;

				if (deviceToReplace != null)
				{
					if (repoSource != null)
					{
						stDevDirToCompare = GetDevicePath(repoSource, deviceToReplace.DeviceIdentification);
					}
					else
					{
						stDevDirToCompare = GetDevicePath(deviceToReplace.DeviceIdentification);
					}
				}
				else
					fileIsIdentical = false;

				// Only top-level files are enumerated, which covers every entry because
				// SaveArchiveItem writes the zip flat.
				foreach (string stDevFilePath in Directory.EnumerateFiles(stExtractedDevDir))
				{
					string stDevFileName = LongPath.GetFileName(stDevFilePath);

					if (!string.IsNullOrEmpty(stDevDirToCompare))
					{
						string filePath = LongPath.Combine(stDevDirToCompare, stDevFileName);
						if (LongPathFile.Exists(filePath))
						{
							long nCRCStored = GetFileChecksum(filePath);
							long nCRCToReplace = GetFileChecksum(stDevFilePath);
							if (nCRCStored != nCRCToReplace)
							{
								fileIsIdentical = false;
							}
						}
						else
							fileIsIdentical = false;
					}
					// Remembers the description file; if the archive has none, nothing is imported
					// and the method still returns true.
					if (string.Compare(stDevFileName, c_stIECDescFile, StringComparison.InvariantCultureIgnoreCase) == 0)
						stDevDescXML = stDevFilePath;
				}

				// If installed version and to be installed version are identical,
				// device is not to be installed
				if (bInstalledVersion && fileIsIdentical)
					return true;

				// if device with given version exists already inside
				// the repository use notifyHandler to prompt the user
				if (bInstalledVersion)
				{
					// With no notify handler the answer defaults to DontOverwrite, so an installed device is
					// never overwritten without a prompt.
					PromptOverwriteResult res = PromptOverwriteResult.DontOverwrite;
					// The notify handler's answer replaces the default; Overwrite falls through to
					// the import below.
					if (notifyHandler != null)
						res = notifyHandler.PromptOverwrite(stDeviceName, null);
					switch (res)
					{
						case PromptOverwriteResult.Overwrite:
							break;
						// CancelAction returns false to stop the whole extraction. DontOverwrite keeps the
						// installed device and goes on with the other items.
						case PromptOverwriteResult.CancelAction:
							return false;
						case PromptOverwriteResult.DontOverwrite:
						default:
							return true;
					}
				}

				// 2. ... and import the device into the repository
				if (stDevDescXML != string.Empty)
				{
					try
					{
						// Import errors are passed to PromptError and do not stop the extraction.
						APEnvironment.DeviceRepository.ImportDeviceNoSaveDeviceCache(stDevDescXML, repoSource);
					}
					catch (System.Exception ex)
					{
						if (notifyHandler != null)
							notifyHandler.PromptError(stDevDescXML, ex.ToString());
					}
				}
			}

			finally
			{
				// Runs on the early returns above as well, so the temp folder and zip are removed
				// on every path, with the same 10 retries of 250 ms.
				if (stExtractedDevDir != null)
				{
					// File might still be in use
					for (int i = 0; i < 10; i++)
					{
						if (LongPathDirectory.Exists(stExtractedDevDir))
							LongPathDirectory.Delete(stExtractedDevDir, true, false, false, false);
						if (!LongPathDirectory.Exists(stExtractedDevDir))
							break;
						Thread.Sleep(250);
					}
				}
				if (stZippedDevFile != null)
				{
					// File might still be in use
					for (int i = 0; i < 10; i++)
					{
						if (LongPathFile.Exists(stZippedDevFile))
							LongPathFile.Delete(stZippedDevFile, false, false); // allow failure
						if (!LongPathFile.Exists(stZippedDevFile))
							break;
						Thread.Sleep(250);
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Each source is checked first by repository name, then by location URL, both ordinal and
		/// case-insensitive; the first match wins, and null input always gives null.
		/// </summary>
		static IRepositorySource FindDeviceRepository(string stRootPathOrName)
		{
			foreach (IRepositorySource repoSource in APEnvironment.DeviceRepository.Sources)
			{
				if (stRootPathOrName != null && string.Compare(repoSource.RepositoryName, stRootPathOrName, StringComparison.OrdinalIgnoreCase) == 0)
					return repoSource;
				if (stRootPathOrName != null && string.Compare(repoSource.LocationUrl, stRootPathOrName, StringComparison.OrdinalIgnoreCase) == 0)
					return repoSource;
			}
			return null;
		}
#endregion
	}
}
