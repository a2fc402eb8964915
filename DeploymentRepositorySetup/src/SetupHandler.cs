/*
 * Handles setup keys and versions for the generic repository: it orders them and converts them to
 * and from configuration strings and string dictionaries. The dictionary names used to read keys
 * and versions match those written by the Put methods, so a key or version survives the round
 * trip.
 */
namespace Deployment.Repository.Setup;

/// <summary>
/// Key and version handling for setups. Keys order by product name, version string and variant;
/// versions by their dotted numbers ("3.5.10" after "3.5.9"), non-numeric parts ordinally.
/// </summary>
public class SetupHandler : IArtifactHandler<SetupKey, SetupVersion>, IComparer<SetupKey>, IComparer<SetupVersion>
{
    public static IArtifactHandler<SetupKey, SetupVersion> Bare { get; } = new SetupHandler();

    public IComparer<SetupKey> KeyComparer => this;
    public IComparer<SetupVersion> VersionComparer => this;
    public string UrlPart => "setup";

    public int Compare(SetupKey? x, SetupKey? y)
    {
        // A null sorts before any key, and two nulls are equal.
        if (x == null || y == null) return x == null ? (y == null ? 0 : -1) : 1;
        int result = string.CompareOrdinal(x.ProductName, y.ProductName);
        if (result == 0) result = string.CompareOrdinal(x.VersionString, y.VersionString);
        return result != 0 ? result : string.CompareOrdinal(x.Variant, y.Variant);
    }

    public int Compare(SetupVersion? x, SetupVersion? y)
    {
        if (x == null || y == null) return x == null ? (y == null ? 0 : -1) : 1;
        // Compares dotted parts pairwise: "3.5.10" against "3.5.9" gives 10 over 9, so the result
        // is positive. If only one part of a pair is numeric, as in "rc" against "5", the pair is
        // compared ordinally.
        var xs = x.Value.Split('.');
        var ys = y.Value.Split('.');
        for (int i = 0; i < Math.Min(xs.Length, ys.Length); i++)
        {
            int result = int.TryParse(xs[i], out int xi) && int.TryParse(ys[i], out int yi) ? xi.CompareTo(yi) : string.CompareOrdinal(xs[i], ys[i]);
            if (result != 0) return result;
        }
        // When all shared parts are equal, the longer version is greater, so "3.5" comes before
        // "3.5.0".
        return xs.Length.CompareTo(ys.Length);
    }

    /// <summary>
    /// "productName;versionString;variant".
    /// </summary>
    public SetupKey GetKeyFromConfigurationString(string s)
    {
        var parts = (s ?? throw new ArgumentNullException(nameof(s))).Split(';');
        if (parts.Length != 3) throw new ArgumentException($"Setup key '{s}' is not 'productName;versionString;variant'.", nameof(s));
        // The constructor takes variant first, so the parts are passed in reverse order.
        return new SetupKey(parts[2], parts[1], parts[0]);
    }

    public SetupVersion GetVersionFromConfigurationString(string s) => new SetupVersion(s);

    public SetupKey GetKeyFromDictionary(IDictionary<string, string> dictionary)
    {
        // The single | runs all three lookups before the check, so the key is built only when all
        // three names are present.
        if (!dictionary.TryGetValue("productName", out var productName) | !dictionary.TryGetValue("versionString", out var versionString) | !dictionary.TryGetValue("variant", out var variant))
            throw new ArgumentException("Setup key needs productName, versionString and variant.", nameof(dictionary));
        return new SetupKey(variant!, versionString!, productName!);
    }

    public SetupVersion GetVersionFromDictionary(IDictionary<string, string> dictionary) =>
        dictionary.TryGetValue("version", out var version) ? new SetupVersion(version) : throw new ArgumentException("Setup version is missing.", nameof(dictionary));

    public void PutKeyIntoDictionary(SetupKey key, IDictionary<string, string> dictionary)
    {
        dictionary["productName"] = key.ProductName;
        dictionary["versionString"] = key.VersionString;
        dictionary["variant"] = key.Variant;
    }

    /// <summary>
    /// Uses the same "version" name that GetVersionFromDictionary reads.
    /// </summary>
    public void PutVersionIntoDictionary(SetupVersion version, IDictionary<string, string> dictionary) => dictionary["version"] = version.Value;
}
