namespace ELREVIA.Installer.Models;

/// <summary>
/// An installation's setup: its product (version and channel), its folder, the folder its add-on packages are taken from
/// (the additional folder, else "AddOns") and the additional folder's name (empty without one).
/// </summary>
public sealed record InstallationSetup(ProductId ProductId, string Destination, string AdditionalDestination, string AdditionalFolder);

public sealed partial class Installation
{
    public string InstallationName => Name;

    public InstallationSetup Setup => new(ProductId with { Version = Description.Version, Channel = Channel }, Id.Location, Path.Combine(Id.Location, Description.AdditionalFolder ?? "AddOns"), Description.AdditionalFolder ?? "");
}
