namespace ELREVIA.Installer.Models;

/// <summary>
/// A product line (name, generation, platform bits, customization), optionally pinned to a setup
/// version ("patch.hotfix.build") or a channel. Setups are keyed in the setup repository by
/// product name, generation and variant ("bits" or "bits-customization").
/// </summary>
public record ProductId(string ProductName, string? Generation = null, int? Bit = null, string? Customization = null, string? Version = null, string? Channel = null) : IProductId
{
    public const string DefaultProductName = "ELREVIA";

    public string KeyString => $"{ProductName} {Generation} {Variant}".Trim();
    public string VersionString => string.Join(".", new[] { Generation, Version }.Where(s => !string.IsNullOrEmpty(s)));
    public string? Variant => Bit is null ? null : Customization is null ? $"{Bit}" : $"{Bit}-{Customization}";

    /// <summary>The product line without version and channel.</summary>
    public ProductId Key => new(ProductName, Generation, Bit, Customization);

    /// <summary>Numeric id of the generation, e.g. 35 for "3.5".</summary>
    public int NumericId => GenerationNumber(Generation);

    public ProductId On(int bits) => this with { Bit = bits };
    public ProductId On(OperatingSystem system) => On(Environment.Is64BitOperatingSystem ? 64 : 32);
    public ProductId Resolve(OperatingSystem system) => Bit is null ? On(system) : this;

    /// <summary>The product line of a setup key or installation, whose variant is "bits" or "bits-customization".</summary>
    public static ProductId FromVariant(string productName, string? generation, string variant)
    {
        var parts = variant.Split('-', 2);
        return new(productName, generation, int.TryParse(parts[0], out var bit) ? bit : null, parts.Length > 1 ? parts[1] : null);
    }

    public static int GenerationNumber(string? generation) =>
        int.TryParse(new string((generation ?? "").Where(char.IsDigit).ToArray()), out var n) ? n : 0;

    public bool Matches(Deployment.Repository.Setup.SetupKey key, string version, string? channel)
    {
        var variant = key.Variant.Split('-', 2);
        return string.Equals(key.ProductName, ProductName, StringComparison.OrdinalIgnoreCase)
               && (Generation is null || key.VersionString == Generation)
               && (Bit is null || variant[0] == Bit.ToString())
               && (variant.Length > 1 ? variant[1] : null) == Customization
               && (Version is null || version == Version || version.StartsWith(Version + ".", StringComparison.Ordinal))
               && (Channel is null || string.Equals(channel, Channel, StringComparison.OrdinalIgnoreCase));
    }

    public sealed override string ToString() => string.Join(" ", new[] { ProductName, VersionString, Bit is null ? "" : $"{Bit}bit", Customization, Channel is null ? "" : $"({Channel})" }.Where(s => !string.IsNullOrEmpty(s)));
}

/// <summary>A setup pinned to a version "generation.patch.hotfix.build", e.g. "3.5.19.0.0".</summary>
public record PatchId : ProductId
{
    public PatchId(string version) : base(DefaultProductName, Part(version, true), null, null, Part(version, false)) { }

    private static string? Part(string version, bool generation)
    {
        var parts = version.Trim().Split('.');
        if (parts.Length <= 2) return generation ? version.Trim() : null;
        return generation ? string.Join(".", parts.Take(2)) : string.Join(".", parts.Skip(2));
    }
}

/// <summary>The newest setup of a channel.</summary>
public record ChannelId : ProductId
{
    public ChannelId(string? channel) : base(DefaultProductName, Channel: string.IsNullOrWhiteSpace(channel) ? null : channel.Trim()) { }
}
