namespace Deployment.Search.Package.Internal
{
    internal static class SqlUtils
    {
        /// <summary>
        /// Converts a user-provided match pattern to an SQL LIKE-compatible pattern.
        /// </summary>
        /// <param name="pattern">The match pattern to be converted.</param>
        /// <returns>The converted match pattern.</returns>
        public static string ConvertToSqlLikeString(string pattern)
        {
            if (pattern == null)
            {
                return null;
            }

            pattern = pattern.ToLowerInvariant();
            // * maps to % and ? maps to _, e.g. "App*v?" becomes "app%v_". Literal % or _ in the
            // input are passed through and still act as wildcards.
            pattern = pattern.Replace('*', '%');
            pattern = pattern.Replace('?', '_');
            return pattern;
        }
    }
}
