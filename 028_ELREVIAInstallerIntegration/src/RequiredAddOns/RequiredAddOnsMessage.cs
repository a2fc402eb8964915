/*
 * Builds the host messages that report a change in the add-ons a project needs: a warning when one
 * becomes needed, an information when it no longer is. Each message carries the project and object
 * of the queued action it came from, and one category groups them under a single heading.
 */
using System;
using ELREVIA.InstallerIntegration.InstallerAPI;
using PELTELOR.ElreVia.Core.Messages;

namespace ELREVIA.InstallerIntegration.RequiredAddOns
{
	/// <summary>Tells that the project now needs an add-on, or needs it no longer.</summary>
	class RequiredAddOnsMessage : IMessage
	{
		private RequiredAddOnsMessage(RequiredAddOnsAction action, string stText, Severity severity)
		{
			ProjectHandle = action.ProjectHandle;
			ObjectGuid = action.ObjectGuid;
			Text = stText;
			Severity = severity;
		}

		internal static IMessage CreateAdded(RequiredAddOnsAction action, IAddOnInformation info) =>
			new RequiredAddOnsMessage(action, $"The project needs the add-on '{info.Name}' ({info.Id} {info.Version}); install it with the installer.", Severity.Warning);

		internal static IMessage CreateRemoved(RequiredAddOnsAction action, IAddOnInformation info) =>
			new RequiredAddOnsMessage(action, $"The project no longer needs the add-on '{info.Name}' ({info.Id}).", Severity.Information);

		public string Text { get; }
		public Severity Severity { get; }
		public int ProjectHandle { get; }
		public Guid ObjectGuid { get; }
		public long Position => -1;
	}

	class RequiredAddOnsMessageCategory : IMessageCategory
	{
		/// <summary>
		/// A single shared instance, so all these messages can name the same category.
		/// </summary>
		internal static readonly IMessageCategory Category = new RequiredAddOnsMessageCategory();

		public string Text => "Required add-ons";
	}
}
