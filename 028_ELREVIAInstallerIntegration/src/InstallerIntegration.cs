using System;
using ELREVIA.InstallerIntegration.Data;
using ELREVIA.InstallerIntegration.RequiredAddOns;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;

namespace ELREVIA.InstallerIntegration
{
	/// <summary>
	/// The plug-in's entry, created by the host: feeds the object manager's changes to the required add-ons
	/// worker and writes the inspection data into each project when it is saved.
	/// </summary>
	[TypeGuid("{C71D3A98-2E5F-4B06-8D4A-9F1E6B2C7D53}")]
	[SystemInterface("ELREVIA.InstallerIntegration.InstallerIntegration")]
	class InstallerIntegration : ISystemInstanceRequiresInitialization
	{
		private RequiredAddOnsWorker _worker;

		public void OnAllSystemInstancesAvailable()
		{
			_worker = new RequiredAddOnsWorker();
			var om = APEnvironment.ObjectMgr;
			om.ObjectAdded += (s, e) => _worker.AddObject(e.ProjectHandle, e.ObjectGuid);
			om.ObjectModified += (s, e) => _worker.ModifyObject(e.ProjectHandle, e.ObjectGuid);
			om.ObjectRemoved += (s, e) => _worker.RemoveObject(e.MetaObject.ProjectHandle, e.MetaObject.ObjectGuid);
			om.ProjectSaving += (s, e) => new Serializer().SerializeToAuxiliary(e.ProjectHandle);
			APEnvironment.Engine.Exiting += _worker.Dispose;
		}
	}
}
