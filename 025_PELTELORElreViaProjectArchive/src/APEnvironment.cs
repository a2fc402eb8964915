using System;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;

[assembly: PlugInGuid("{6C1F3A52-8E47-4B9D-A2F0-5D3C7E9B1A64}")]

namespace PELTELOR.ElreVia.ProjectArchive
{
	/// <summary>The host services this plug-in uses.</summary>
	internal static class APEnvironment
	{
		internal static IEngine Engine => SystemInstances.Engine;

		internal static IObjectManager ObjectMgr => SystemInstances.ObjectManager;

		internal static ProjectArchiveEventProvider ProjectArchiveEventProvider { get; } = new ProjectArchiveEventProvider();

		/// <summary>The archive category of that type GUID; throws if no active plug-in has it.</summary>
		internal static IProjectArchiveCategory CreateProjectArchiveCategory(Guid typeGuid) =>
			ComponentManager.Singleton.CreateInstance<IProjectArchiveCategory>(typeGuid);

		/// <summary>The type of that type GUID, or null when no active plug-in has it.</summary>
		internal static Type TryGetTypeInformation(Guid typeGuid) => ComponentManager.Singleton.GetType(typeGuid);
	}

	/// <summary>Tells listeners that a project archive was extracted.</summary>
	internal class ProjectArchiveEventProvider
	{
		internal event EventHandler<ProjectArchiveExtractedEventArgs> ProjectArchiveExtracted;

		internal void RaiseProjectArchiveExtracted(string stArchiveFile, string stProjectFilePath) =>
			ProjectArchiveExtracted?.Invoke(this, new ProjectArchiveExtractedEventArgs(stArchiveFile, stProjectFilePath));
	}

	internal class ProjectArchiveExtractedEventArgs : EventArgs
	{
		internal ProjectArchiveExtractedEventArgs(string stArchiveFile, string stProjectFilePath) { ArchiveFile = stArchiveFile; ProjectFilePath = stProjectFilePath; }
		internal string ArchiveFile { get; }
		internal string ProjectFilePath { get; }
	}
}
