namespace Deployment.Repository.Package
{
    /// <summary>
    /// The "Tags" entry of a package: one tag per line.
    /// </summary>
    public static class PackageTags
    {
        /// <summary>
        /// Blank lines are no tags; tags are trimmed and each is taken once, ignoring case.
        /// </summary>
        public static ICollection<string> GetAllValidTags(Stream stream)
        {
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd().Split('\n').Select(t => t.Trim()).Where(t => t.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
