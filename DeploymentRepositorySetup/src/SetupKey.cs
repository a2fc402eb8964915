namespace Deployment.Repository.Setup;

/// <summary>
/// Identifies a setup by product name, version string and variant; the channel it was found on is
/// carried along and is no part of the key's identity.
/// </summary>
public class SetupKey : IEquatable<SetupKey>
{
    public SetupKey(string variant, string versionString, string productName, string? channel = null)
    {
        Variant = variant;
        VersionString = versionString;
        ProductName = productName;
        Channel = channel;
    }

    public string Variant { get; }
    public string VersionString { get; }
    public string ProductName { get; }

    [Newtonsoft.Json.JsonIgnore]
    public string? Channel { get; }

    public bool Equals(SetupKey? other) => other is not null && Variant == other.Variant && VersionString == other.VersionString && ProductName == other.ProductName;

    public override bool Equals(object? obj) => Equals(obj as SetupKey);

    public override int GetHashCode() => HashCode.Combine(Variant, VersionString, ProductName);

    public override string ToString() => $"{ProductName} {VersionString} {Variant}";
}
