using System.Collections;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.Implementations
{
    /// <summary>A task text given by its key and format arguments (sequences are listed with commas); unknown keys are shown as they are.</summary>
    public sealed class LocalizableString(string key, params object?[] args)
    {
        private static readonly Dictionary<string, string> Texts = new()
        {
            ["Installing_0"] = "Installing {0}",
            ["Installation_task_1_0"] = "Installation of {0}",
            ["Download_task_1_0"] = "Download of {0}",
            ["Installation_0_cancelled"] = "The installation was cancelled: {0}",
            ["Packages"] = "Packages",
            ["Installation"] = "Installation",
            ["Download"] = "Download",
            ["Ready"] = "Ready",
            ["InstallationWizard.AskInstallationNameTitle"] = "Installation name",
            ["InstallationWizard.AskInstallationNameQuestion"] = "An installation with this name exists already. Name of the new installation:",
        };

        public static LocalizableString Make(string key) => new(key);
        public static LocalizableString MakeFormat(string key, params object?[] args) => new(key, args);

        public override string ToString() =>
            string.Format(Texts.GetValueOrDefault(key, key), args.Select(a => a is IEnumerable e and not string ? string.Join(", ", e.Cast<object>()) : a).ToArray());

        public static implicit operator string(LocalizableString text) => text.ToString();
    }
}

namespace ELREVIA.Installer.Specialized.Utils
{
    /// <summary>The kind of product a package key names ("Elrevia.Package.Manager").</summary>
    public sealed record ProductKind(string Key);

    public static class ProductKindExtensions
    {
        public static ProductKind ToProductKind(this string metadataKey) => new(metadataKey);

        /// <summary>The key without the product prefix "Elrevia.", its parts separated by spaces ("Package Manager").</summary>
        public static string ToElreviaShort(this ProductKind kind) =>
            (kind.Key.StartsWith("Elrevia.", StringComparison.OrdinalIgnoreCase) ? kind.Key["Elrevia.".Length..] : kind.Key).Replace('.', ' ');
    }
}

namespace ELREVIA.Installer.Models
{
    public static class PackageIdExtensions
    {
        extension(ArtifactId<PackageKey, SemanticVersion> id)
        {
            /// <summary>The package key as the repositories' metadata name it.</summary>
            public string MetadataKey => id.Key.ToString();
        }
    }
}

namespace ELREVIA.Installer
{
    public static class ObservableTaskTexts
    {
        extension(ObservableTask task)
        {
            /// <summary>What the task is doing now.</summary>
            public string Work => task.Description;
        }
    }
}
