/*
 * Factories for search database proxies, and an optional hook through which a provider can run its
 * database creation script.
 */
using Deployment.Search.Internal;

namespace Deployment.Search;

public interface ISearchDbProxyProvider<TDbProxy, TKey, TVersion, TSearchCriteria, TPayload>
    where TDbProxy : ISearchDbProxy<TKey, TVersion, TSearchCriteria, TPayload>
{
    TDbProxy CreateSearchDbProxy();
}

public interface ISearchDbProxyCreateScriptExecutor
{
    void ExecuteCreateScript();
}
