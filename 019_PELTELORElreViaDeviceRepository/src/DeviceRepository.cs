/*
 * Keeps device descriptions on disk, one folder per device below a source folder; the only source,
 * "System", lies under the user's local application data. The Cache property scans every
 * device.xml below each existing source folder on first read, and all queries run on that list.
 * Importing only copies files, so a new device appears after SaveDeviceCache drops the list and
 * the next read rescans; call them in that order.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Device;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.DeviceRepository
{
	/// <summary>
	/// The device repository: device descriptions ("device.xml" and the files beside it) in one folder per
	/// device below each source's folder. The list of installed devices is cached; importing leaves the cache
	/// as it is until SaveDeviceCache rebuilds it.
	/// </summary>
	[TypeGuid("{7B4E2D19-C53A-4E8F-9D06-2F1A8C3B5E74}")]
	[SystemInterface("PELTELOR.ElreVia.Core.Device.IDeviceRepository")]
	public class DeviceRepository : IDeviceRepository
	{
		/// <summary>
		/// Stored as a file URI; Cache turns it back into a path with Uri.LocalPath.
		/// </summary>
		private readonly IRepositorySource[] _sources = { new RepositorySource("System",
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELREVIA", "Devices")) };
		private LList<DeviceDescriptionBase> _cache;

		public IRepositorySource[] Sources => _sources;

		private LList<DeviceDescriptionBase> Cache
		{
			get
			{
				// Null means not yet scanned, or dropped by SaveDeviceCache; a source folder that
				// does not exist adds no devices.
				if (_cache == null)
				{
					_cache = new LList<DeviceDescriptionBase>();
					foreach (IRepositorySource source in _sources)
						if (Directory.Exists(new Uri(source.LocationUrl).LocalPath))
							foreach (string stFile in Directory.GetFiles(new Uri(source.LocationUrl).LocalPath, "device.xml", SearchOption.AllDirectories))
								_cache.Add(DeviceDescriptionBase.Load(stFile, source));
				}
				return _cache;
			}
		}

		public IDeviceCollection GetAllDevices() => new DeviceCollection(Cache.ToArray());

		/// <summary>
		/// Sources compare by reference, which works because Load stores the very source object it
		/// was given.
		/// </summary>
		public IDeviceCollection GetAllDevices(IRepositorySource source) => new DeviceCollection(Cache.Where(d => d.Source == source).ToArray());

		public IDeviceDescription GetDevice(IDeviceIdentification deviceId, out IRepositorySource source)
		{
			// All three fields must match; among duplicates the first in scan order wins, and no
			// match gives null for both the result and the source.
			DeviceDescriptionBase description = Cache.FirstOrDefault(d => d.DeviceIdentification.Type == deviceId.Type
				&& d.DeviceIdentification.Id == deviceId.Id && d.DeviceIdentification.Version == deviceId.Version);
			source = description?.Source;
			return description;
		}

		/// <summary>Copies the description and the files beside it into the source's (the first source's when null) folder of that device.</summary>
		public void ImportDeviceNoSaveDeviceCache(string stDeviceDescriptionFile, IRepositorySource source)
		{
			source = source ?? _sources[0];
			DeviceDescriptionBase description = DeviceDescriptionBase.Load(stDeviceDescriptionFile, source);
			// CreateDirectory does nothing when the folder exists; only the files directly beside
			// the description, not its subfolders, are copied, and they overwrite files of the
			// same name.
			string stTarget = ProjectArchiveCategory.GetDevicePath(source, description.DeviceIdentification);
			Directory.CreateDirectory(stTarget);
			foreach (string stFile in Directory.GetFiles(Path.GetDirectoryName(stDeviceDescriptionFile)))
				File.Copy(stFile, Path.Combine(stTarget, Path.GetFileName(stFile)), true);
		}

		/// <summary>
		/// Nothing is written to disk; dropping the list makes the next read rescan the folders.
		/// </summary>
		public void SaveDeviceCache() => _cache = null;
	}

	class RepositorySource : IRepositorySource
	{
		/// <summary>
		/// A relative folder is made absolute before it becomes a URI.
		/// </summary>
		internal RepositorySource(string stName, string stFolder) { RepositoryName = stName; LocationUrl = new Uri(Path.GetFullPath(stFolder)).AbsoluteUri; }
		public string RepositoryName { get; }
		public string LocationUrl { get; }
		public bool Internal => true;
	}

	class DeviceCollection : IDeviceCollection
	{
		private readonly IDeviceDescription[] _devices;
		internal DeviceCollection(IDeviceDescription[] devices) { _devices = devices; }
		/// <summary>
		/// GetAllDevices passes a fresh array, so later cache changes do not reach an existing
		/// collection.
		/// </summary>
		public IEnumerator GetEnumerator() => _devices.GetEnumerator();
	}

	/// <summary>
	/// A device description read from its file:
	/// &lt;DeviceDescription&gt;&lt;DeviceIdentification&gt;&lt;Type/&gt;&lt;Id/&gt;&lt;Version/&gt;&lt;/DeviceIdentification&gt;&lt;DeviceInfo&gt;&lt;Name/&gt;&lt;/DeviceInfo&gt;&lt;/DeviceDescription&gt;
	/// </summary>
	public class DeviceDescriptionBase : IDeviceDescription, IDeviceIdentification, IDeviceInfo
	{
		public IDeviceIdentification DeviceIdentification => this;
		public IDeviceInfo DeviceInfo => this;
		public int Type { get; private set; }
		public string Id { get; private set; }
		public string Version { get; private set; }
		public string Name { get; private set; }
		internal IRepositorySource Source { get; private set; }

		internal static DeviceDescriptionBase Load(string stFile, IRepositorySource source)
		{
			// The stream closes after loading. A missing Type element or non-integer Type text
			// throws, a missing Id, Version or Name gives null, and a missing DeviceIdentification
			// or DeviceInfo throws NullReferenceException.
			XElement root; using (Stream stream = File.OpenRead(stFile)) root = XDocument.Load(stream).Root;
			XElement ident = root.Element("DeviceIdentification");
			return new DeviceDescriptionBase
			{
				Type = (int)ident.Element("Type"), Id = (string)ident.Element("Id"), Version = (string)ident.Element("Version"),
				Name = (string)root.Element("DeviceInfo").Element("Name"), Source = source
			};
		}
	}
}
