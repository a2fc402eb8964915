using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace ELREVIA.InstallerIntegration.InstallerAPI
{
	/// <summary>An add-on (package) that the installer reports.</summary>
	interface IAddOnInformation
	{
		string Id { get; }
		string Name { get; }
		string Version { get; }
	}

	/// <summary>A type GUID and the lowest version wanted (an empty version: any).</summary>
	class GuidAndVersion
	{
		public GuidAndVersion(Guid guid, Version version) { Guid = guid; Version = version; }
		public Guid Guid { get; }
		public Version Version { get; }
	}

	/// <summary>
	/// Asks the command-line installer (the option InstallerIntegration/InstallerPath names its program; a .dll
	/// runs with dotnet) which add-ons hold types; without that program the installer is unavailable.
	/// </summary>
	static class InstallerService
	{
		private static string InstallerPath =>
			APEnvironment.OptionStorageOrNull?.GetRootKey(PELTELOR.ElreVia.Core.Options.OptionRoot.HKLM).CreateSubKey(StringConstants.INSTALLER_INTEGRATION)["InstallerPath"] as string;

		internal static bool IsInstallerAvailable => File.Exists(InstallerPath);

		/// <summary>The add-ons whose plug-ins hold any of the types (--discoverAddOns, one criterion per type).</summary>
		internal static IEnumerable<IAddOnInformation> GetNecessaryAddOns(IEnumerable<GuidAndVersion> types)
		{
			var criteria = types.Select(t => "{\"plugIn\":{\"Types\":[{\"Guid\":\"" + t.Guid + "\"}]}}").ToList();
			if (criteria.Count == 0 || !IsInstallerAvailable)
				return new IAddOnInformation[0];
			string stCriteriaFile = Path.GetTempFileName(), stOutputFile = Path.GetTempFileName();
			try
			{
				File.WriteAllText(stCriteriaFile, "[" + string.Join(",", criteria) + "]");
				string stProgram = InstallerPath, stArgs = $"--discoverAddOns --searchCriteriaFile \"{stCriteriaFile}\" --outputfile \"{stOutputFile}\"";
				var info = stProgram.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? new ProcessStartInfo("dotnet", $"\"{stProgram}\" {stArgs}") : new ProcessStartInfo(stProgram, stArgs);
				info.UseShellExecute = false;
				info.RedirectStandardError = true;
				using (var process = Process.Start(info))
				{
					var stError = process.StandardError.ReadToEnd();
					process.WaitForExit();
					if (process.ExitCode != 0)
						throw new InvalidOperationException($"The installer failed ({process.ExitCode}): {stError}");
				}
				using (var stream = File.OpenRead(stOutputFile))
					return (AddOnInformation[])new DataContractJsonSerializer(typeof(AddOnInformation[])).ReadObject(stream);
			}
			finally
			{
				File.Delete(stCriteriaFile);
				File.Delete(stOutputFile);
			}
		}

		[DataContract]
		private class AddOnInformation : IAddOnInformation
		{
			[DataMember] public string Id { get; set; }
			[DataMember] public string Name { get; set; }
			[DataMember] public string Version { get; set; }

			// Equal by value, like the installer's record, so the same add-on reported twice is one add-on.
			public override bool Equals(object obj) => obj is AddOnInformation o && o.Id == Id && o.Name == Name && o.Version == Version;
			public override int GetHashCode() => (Id ?? "").GetHashCode();
		}
	}
}
