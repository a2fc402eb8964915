/*
 * Provides Entity Framework Core value converters that store culture, semantic version and version
 * values as strings, each with a shared Instance. Strings map back through
 * CultureInfo.GetCultureInfo and the version parsers, so a stored string that doesn't parse throws
 * when it is read.
 */
using System;
using System.Globalization;
using Deployment.Repository.Versioning;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Deployment.Search.Package.Internal.Converter
{
    /// <summary>
    /// Stored as the culture name; the invariant culture is "".
    /// </summary>
    public class CultureInfoValueConverter : ValueConverter<CultureInfo, string>
    {
        public static CultureInfoValueConverter Instance { get; } = new CultureInfoValueConverter();

        /// <summary>
        /// GetCultureInfo returns a cached read-only culture: "en-US" round-trips as "en-US", and
        /// an unknown name throws CultureNotFoundException.
        /// </summary>
        public CultureInfoValueConverter() : base(c => c.Name, s => CultureInfo.GetCultureInfo(s)) { }
    }

    public class SemanticVersionValueConverter : ValueConverter<SemanticVersion, string>
    {
        public static SemanticVersionValueConverter Instance { get; } = new SemanticVersionValueConverter();

        public SemanticVersionValueConverter() : base(v => v.ToString(), s => new SemanticVersion(s)) { }
    }

    public class VersionValueConverter : ValueConverter<Version, string>
    {
        public static VersionValueConverter Instance { get; } = new VersionValueConverter();

        /// <summary>
        /// Version.ToString prints only the components that are set, so "1.2" stays "1.2" and reads
        /// back with Build and Revision at -1.
        /// </summary>
        public VersionValueConverter() : base(v => v.ToString(), s => Version.Parse(s)) { }
    }
}
