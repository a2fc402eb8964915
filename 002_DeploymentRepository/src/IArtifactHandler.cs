/*
 * Defines how one kind of artifact's keys and versions are compared, parsed from configuration
 * strings and moved into and out of string dictionaries; UpdateBaseline relies on its comparers.
 */
namespace Deployment.Repository;

public interface IArtifactHandler<TKey, TVersion>
{
    IComparer<TKey> KeyComparer { get; }
    IComparer<TVersion> VersionComparer { get; }
    string UrlPart { get; }
    TKey GetKeyFromConfigurationString(string s);
    TVersion GetVersionFromConfigurationString(string s);
    TKey GetKeyFromDictionary(IDictionary<string, string> dictionary);
    TVersion GetVersionFromDictionary(IDictionary<string, string> dictionary);
    void PutKeyIntoDictionary(TKey key, IDictionary<string, string> dictionary);
    void PutVersionIntoDictionary(TVersion version, IDictionary<string, string> dictionary);
}
