namespace ELREVIA.Installer.Models;

/// <summary>An installation's setup: its product (version and channel), its folder, the folder of its add-on packages and that folder's name.</summary>
public sealed record InstallationSetup(ProductId ProductId, string Destination, string AdditionalDestination, string AdditionalFolder);

public sealed partial class Installation
{
    public string InstallationName => Name;

    public InstallationSetup Setup => new(ProductId with { Version = Description.Version, Channel = Channel }, Id.Location, Path.Combine(Id.Location, "AddOns"), "AddOns");
}
