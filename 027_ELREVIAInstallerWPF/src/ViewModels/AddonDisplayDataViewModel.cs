using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>An add-on as the installation pages show it: the package offered and the one installed now.</summary>
public sealed class AddonDisplayDataViewModel : ViewModelBase
{
    public PackageInfo? PackageInfo { get; init; }
    public AddonDisplayDataViewModel? CurrentPackage { get; init; }
}
