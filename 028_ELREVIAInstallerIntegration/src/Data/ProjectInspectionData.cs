using System;
using System.Xml.Serialization;

namespace ELREVIA.InstallerIntegration.Data
{
	/// <summary>What a project needs: its profile, the types it uses with their plug-ins and packages, and the other installed packages.</summary>
	public class ProjectInspectionData
	{
		public string ProfileName { get; set; }
		public VersionXml ProfileVersion { get; set; }
		public ProjectInspectionDetail[] MandatoryTypes { get; set; }
		public ProjectInspectionDetail[] OptionalPackages { get; set; }
	}

	public class ProjectInspectionDetail
	{
		public Guid TypeGuid { get; set; }
		public Guid OwningPluginGuid { get; set; }
		public VersionXml OwningPluginVersion { get; set; }
		public string OwningPluginName { get; set; }
		public Guid OwningPackageID { get; set; }
		public string OwningPackageName { get; set; }
		public VersionXml OwningPackageVersion { get; set; }
	}

	/// <summary>A version written as its text.</summary>
	public class VersionXml
	{
		public VersionXml() { }
		public VersionXml(Version version) { Value = version?.ToString(); }

		[XmlText]
		public string Value { get; set; }

		public static explicit operator VersionXml(Version version) => version == null ? null : new VersionXml(version);
	}
}
