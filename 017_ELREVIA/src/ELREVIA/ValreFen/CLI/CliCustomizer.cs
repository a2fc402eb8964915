namespace ELREVIA.ValreFen.CLI
{
	using System.Linq;
	using Deployment.Repository;
	using Deployment.Repository.Package;
	using ELREVIA.Installer.Customization;

	/// <summary>
	/// Represents customizations provided in the CLI application.
	/// </summary>
	internal sealed class CliCustomizer
	{
		/// <summary>
		/// Only providers with both a settings folder and a settings file are touched. A provider
		/// with either value null or empty keeps its stored settings unchanged.
		/// </summary>
		public void ApplyCustomization()
		{
			var setMan = SetupManager.S;

			foreach (var p in Custom.Provider.Providers.Where(p => !string.IsNullOrEmpty(p.SettingsFolder) && !string.IsNullOrEmpty(p.SettingsFile)))
			{
				// Load configured settings

				var provider = PackageManager.S.FromName(p.SettingsFolder);

				var pSettings = setMan.GetSettings(provider);

				// And use https with TLS12 for package and update downloads

				pSettings.UseTls12 = true;
				// Both flags are forced on for every run, so any value a user saved for these
				// providers is overwritten.
				pSettings.UseHttps = true;
				// Without this save, the two flags would apply only to the in-memory settings
				// object.
				setMan.SaveSettings(provider, pSettings);
			}
		}
	}
}
