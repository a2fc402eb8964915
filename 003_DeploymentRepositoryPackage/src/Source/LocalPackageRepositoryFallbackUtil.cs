/*
 * Runs a lookup, and on failure awaits a repair callback once and retries. A second failure
 * returns the supplied default rather than throwing.
 */
using System;
using System.Threading.Tasks;

namespace Deployment.Repository.Package.Source;

internal static class LocalPackageRepositoryFallbackUtil
{
    public static async Task<T> ExecuteAsync<T>(Func<Task> prepare, Func<Task<(T Result, bool Success)>> act, Func<Task> whenNotExists, T defaultResult)
    {
        await prepare();
        (T result, bool success) = await act();

        if(success)
        {
            return result;
        }

        await whenNotExists();

        (result, success) = await act();

        if(success)
        {
            return result;
        }

        return defaultResult;
    }
}
