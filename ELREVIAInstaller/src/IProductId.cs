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
}

/// <summary>What an installation is started for (the arguments passed to its program).</summary>
public sealed class StartupContext
{
    public string? StartArgs { get; init; }
}
