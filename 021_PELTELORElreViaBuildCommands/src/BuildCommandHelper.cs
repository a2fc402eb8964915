namespace PELTELOR.ElreVia.BuildCommands
{
	using System;
	using System.Linq;

	using PELTELOR.ElreVia.Core.Messages;
	using PELTELOR.ElreVia.ProjectInfoObject;

	/// <summary>
	/// Builds the primary project and reads the library identity from its project information.
	/// </summary>
	internal static class BuildCommandHelper
	{
		public static bool PrimaryProjectIsLibrary
		{
			get { return APEnvironment.Engine.Projects.PrimaryProject?.Library ?? false; }
		}

		/// <summary>A library project has no application: its POUs are compiled in the context of the project itself (Guid.Empty).</summary>
		public static Guid ActiveApplicationGuid
		{
			get { return Guid.Empty; }
		}

		/// <summary>The host keeps no compile results between builds (every build pre-compiles anew and replaces its
		/// messages), so there is nothing to mark as outdated or to delete.</summary>
		public static void ForceRebuildAll(Guid applicationGuid)
		{
		}

		public static void Clean(Guid applicationGuid)
		{
		}

		/// <summary>Pre-compiles the primary project's POUs; true when no error is reported for the project.</summary>
		public static bool Build(Guid applicationGuid)
		{
			APEnvironment.LMServiceProvider.PreCompileService.AllPrecompiledSignatures(false, false);
			return !APEnvironment.MessageStorage.GetMessageCategories().SelectMany(c => APEnvironment.MessageStorage.GetMessages(c))
				.Any(m => m.ProjectHandle == PrimaryHandle && m.Severity >= Severity.Error);
		}

		public static string GetLibraryVersion(int nProjectHandle)
		{
			return GetProjectInfo(nProjectHandle)?.GetValue("Version")?.ToString();
		}

		/// <summary>The library's default namespace; its title when none is set.</summary>
		public static string GetLibraryNamespace(int nProjectHandle)
		{
			IProjectInfoObject info = GetProjectInfo(nProjectHandle);
			return info?.GetValue("DefaultNamespace") as string ?? info?.GetValue("Title") as string ?? string.Empty;
		}

		/// <summary>The library's placeholder name; its title when none is set.</summary>
		public static string GetLibraryPlaceholder(int nProjectHandle)
		{
			IProjectInfoObject info = GetProjectInfo(nProjectHandle);
			return info?.GetValue("Placeholder") as string ?? info?.GetValue("Title") as string ?? string.Empty;
		}

		private static int PrimaryHandle
		{
			get { return APEnvironment.Engine.Projects.PrimaryProject?.Handle ?? -1; }
		}

		private static IProjectInfoObject GetProjectInfo(int nProjectHandle)
		{
			var om = APEnvironment.ObjectMgr;
			Guid guid = om.GetAllObjects(nProjectHandle).FirstOrDefault(g => typeof(IProjectInfoObject).IsAssignableFrom(om.GetMetaObjectStub(nProjectHandle, g).ObjectType));
			return guid == Guid.Empty ? null : om.GetObjectToRead(nProjectHandle, guid).Object as IProjectInfoObject;
		}
	}
}
