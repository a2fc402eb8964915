using System;

namespace ELREVIA.InstallerIntegration.RequiredAddOns
{
	/// <summary>One queued check: what changed in which project, and the type GUIDs it then lacks.</summary>
	class RequiredAddOnsAction
	{
		private RequiredAddOnsAction(ActionType type, int projectHandle, Guid objectGuid, Guid[] requiredTypeGuids)
		{
			Type = type;
			ProjectHandle = projectHandle;
			ObjectGuid = objectGuid;
			RequiredTypeGuids = requiredTypeGuids;
		}

		internal static RequiredAddOnsAction Create(ActionType type, int projectHandle, Guid objectGuid, Guid[] requiredTypeGuids) =>
			new RequiredAddOnsAction(type, projectHandle, objectGuid, requiredTypeGuids);

		internal ActionType Type { get; }
		internal int ProjectHandle { get; }
		internal Guid ObjectGuid { get; }
		internal Guid[] RequiredTypeGuids { get; }
	}
}
