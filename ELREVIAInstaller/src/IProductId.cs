namespace ELREVIA.Installer;

public interface IProductKey
{
    string KeyString { get; }
}

public interface IProductVersion
{
    string VersionString { get; }
}

public interface IProductId : IProductKey, IProductVersion
{
}

/// <summary>An installation as listed to the user.</summary>
public interface IInstallationInfo
{
    string Name { get; }
    /// <summary>The installations it stands for: an installation stands for itself.</summary>
    IEnumerable<Models.Installation> Installations => this is Models.Installation installation ? [installation] : [];
    /// <summary>The installation's id (its folder); null for what is no installation.</summary>
    Models.InstallationId? Id => (this as Models.Installation)?.Id;
    /// <summary>The version as the settings name it: the installation's folder.</summary>
    string? Version => (this as Models.Installation)?.InstallPath;
    VersionType VersionTypeEnum => (this as Models.Installation)?.ProductId.ProductName is { } product
        ? product.Contains("Gateway", StringComparison.OrdinalIgnoreCase) ? VersionType.GatewayInstallation
        : product.Contains("Control", StringComparison.OrdinalIgnoreCase) || product.Contains("Runtime", StringComparison.OrdinalIgnoreCase) ? VersionType.RuntimeInstallation
        : VersionType.DevelopmentInstallation : VersionType.DevelopmentInstallation;
    /// <summary>The installation is repaired on its own (installers of this kind never do).</summary>
    bool AutoRepair => false;
}

/// <summary>What an installation is: a development system, a gateway or a control runtime.</summary>
public enum VersionType { DevelopmentInstallation, GatewayInstallation, RuntimeInstallation }

/// <summary>What an installation is started for (the arguments passed to its program).</summary>
public sealed class StartupContext
{
    public string? StartArgs { get; init; }
}
