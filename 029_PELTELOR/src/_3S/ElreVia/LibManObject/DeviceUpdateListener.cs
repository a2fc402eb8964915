/*
 * Captures the placeholder libraries of a PLC device and its sub-devices when an update of that
 * device starts, and cleans up after the old device object is removed.
 * OnAllSystemInstancesAvailable must be called first to subscribe to DeviceUpdating. The handler
 * records the main device and its placeholder name/resolution pairs only while no update is being
 * tracked. HandleChangeInDeviceObject uses them when that device is removed from the primary
 * project, then clears both so the next update can be captured.
 */
namespace PELTELOR.ElreVia.LibManObject {
	using PELTELOR.ElreVia.Core;
	using PELTELOR.ElreVia.Core.Device;
	using PELTELOR.ElreVia.Core.Objects;
	using PELTELOR.ElreVia.Core.TargetSettings;
	using PELTELOR.ElreVia.DeviceObject;
	using PELTELOR.ElreVia.Utilities;
	using System;
	using System.Collections.Generic;
	using System.Linq;

	public class DeviceUpdateListener {
		/// <summary>
		/// This variable contains the main device that is being updated
		/// </summary>
		public Guid? CurrentMainDevice { get; set; }

		/// <summary>
		/// Contains the device placeholders before they are updated to be adjusted afterwards
		/// </summary>
		public IList<Tuple<string, string>> DevicePlaceholdersBeforeDeviceChange { get; set; }

		public DeviceUpdateListener() {
		}

		public void OnAllSystemInstancesAvailable() {
			APEnvironment.DeviceMgr.DeviceUpdating += OnDeviceUpdating;
		}

		/// <summary>
		/// Walks ParentObjectGuid upward until Guid.Empty. The starting object counts as a match,
		/// so a device is its own parent here.
		/// </summary>
		private static bool IsParentDevice(int nProjectHandle, Guid potentialParentGuid, Guid objectGuidToSearchFrom) {
			Guid currentParentGuid = objectGuidToSearchFrom;
			while (currentParentGuid != Guid.Empty) {
				if (currentParentGuid == potentialParentGuid)
					return true;

				IMetaObjectStub mo = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, currentParentGuid);
				System.Diagnostics.Debug.Assert(mo != null);
				currentParentGuid = mo.ParentObjectGuid;
			}

			return false;
		}
		/// <summary>
		/// Retrieves all placeholders below the specified device guid
		/// </summary>
		public static IList<Tuple<string, string>> GetAllPlaceholdersBelowDevice(
			int nProjectHandle, Guid guidMainPlcObject) {
				LList<Tuple<string, string>> devPlaceholders = new LList<Tuple<string, string>>();
				// Covers every device object whose ancestor chain contains the main object. Pairs
				// from all those devices are concatenated, and duplicates are kept.
				foreach (Guid devGuid in MetaObjectSearchingService.GetAllObjectGuids<IDeviceObject>(nProjectHandle).Where(p => IsParentDevice(nProjectHandle, guidMainPlcObject, p))) {
					IMetaObjectStub moStub = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, devGuid);
					if (moStub != null)
						devPlaceholders.AddRange(GetAllDevicePlaceholders(Common.GetDeviceIdentification(moStub)));
				}

				 return devPlaceholders;
		}

		private void OnDeviceUpdating(object sender, DeviceCancelEventArgs e) {
			IProject project = APEnvironment.Engine.Projects.PrimaryProject;
			if (project == null)
				return;

			if (!CurrentMainDevice.HasValue) {
				IMetaObjectStub rootMO = APEnvironment.DeviceMgr.GetPlcDevice(project.Handle, e.ObjectGuid);
				// Only an update of the PLC device itself is captured, not an update of a
				// sub-device.
				if (rootMO != null && rootMO.ObjectGuid == e.ObjectGuid) {
					DevicePlaceholdersBeforeDeviceChange = GetAllPlaceholdersBelowDevice(project.Handle, rootMO.ObjectGuid);
					CurrentMainDevice = rootMO.ObjectGuid;
				}
			}
		}

		/// <summary>
		/// Reads the placeholder-libraries subsection of the library-management target settings. A
		/// missing section gives an empty list, and settings with an empty name or a non-string or
		/// empty default are skipped.
		/// </summary>
		private static IEnumerable<Tuple<string, string>> GetAllDevicePlaceholders(Core.Device.IDeviceIdentification devIdent) {
			LList<Tuple<string, string>> devicePlaceholders = new LList<Tuple<string, string>>();
			if (devIdent == null)
				return devicePlaceholders;

			ITargetSection phSection =
				APEnvironment.TargetSettingsMgr.Settings.GetTargetSettingsById(devIdent)?.Sections?["library-management"]?
					.SubSections?["placeholder-libraries"];
			if (phSection?.Settings != null) {
				foreach (ITargetSetting setting in phSection.Settings.Cast<ITargetSetting>()) {
					string phName = setting.Name;
					string resolution = setting.DefaultValue as string;
					if (!string.IsNullOrEmpty(phName) && !string.IsNullOrEmpty(resolution))
						devicePlaceholders.Add(new Tuple<string, string>(phName, resolution));
				}
			}
			return devicePlaceholders;
		}

		public void HandleChangeInDeviceObject(IPSChange change, LibraryLoader libraryLoader) {
			// Acts only when the tracked main device object is removed.
			if (CurrentMainDevice != null && change.Action == PSChangeAction.RemoveObject &&
						typeof(IDeviceObject).IsAssignableFrom(change.AffectedNode.ObjectType) &&
						change.AffectedNode.ObjectGuid == CurrentMainDevice) {
				IProject proj = APEnvironment.Engine.Projects.PrimaryProject;
				if (proj == null)
					return;

				// The order matters: redirections are removed using the old placeholders, unbound
				// placeholders are resolved, then unused library projects are closed.
				RedirectionsRemover.RemoveRedirectionsIfRequired(proj, DevicePlaceholdersBeforeDeviceChange, CurrentMainDevice.Value);
				APEnvironment.UnboundPlaceholderService.FindAndResolveUnboundPlaceholders(proj, CurrentMainDevice.Value);

				// Remove project handles that are not in use, otherwise there is an UnapplyObject error
				libraryLoader.CloseUnusedLibraryProjects(proj.Handle);

				// Clearing the main device lets OnDeviceUpdating capture the next update.
				CurrentMainDevice = null;
				DevicePlaceholdersBeforeDeviceChange = null;
			}
		}
	}
}
