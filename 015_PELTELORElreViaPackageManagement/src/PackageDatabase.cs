/*
 * Reads installed packages from a folder tree whose root a subclass supplies;
 * EffectivePackageDatabase takes that root from the repository location's environment variable.
 * Versions come from folder names. An installation key is simply the path of a version folder,
 * which GetCompatibilityInfo then reads from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.PackageManagement
{
    /// <summary>
    /// The record of the installed packages: one folder "&lt;root&gt;\&lt;package id&gt;\&lt;version&gt;" per installation
    /// (its installation key), holding an optional "Compatibility.txt" with four lines of ';'-separated entries.
    /// </summary>
    internal abstract class AbstractPackageDatabase : IDisposable
    {
        protected abstract string RootFolder { get; }

        public IEnumerable<Version> GetInstalledVersions(Guid packageId)
        {
            // Package folders are named by the braced GUID form "B".
            string stFolder = LongPath.Combine(RootFolder, packageId.ToString("B"));
            if (!LongPathDirectory.Exists(stFolder))
            {
                return new Version[0];
            }
            // Folder names that do not parse as versions, such as "latest", are dropped, while
            // "1.2.0" is kept.
            return LongPathDirectory.GetDirectories(stFolder, "*", System.IO.SearchOption.TopDirectoryOnly)
                .Select(d => Version.TryParse(LongPath.GetFileName(d), out Version v) ? v : null).Where(v => v != null).ToList();
        }

        public string GetInstallationKey(Guid packageId, Version version)
        {
            // Built from the path alone; the folder does not have to exist.
            return LongPath.Combine(LongPath.Combine(RootFolder, packageId.ToString("B")), version.ToString());
        }

        public Tuple<string[], string[], string[], string[]> GetCompatibilityInfo(string stInstallationKey)
        {
            string stFile = LongPath.Combine(stInstallationKey, "Compatibility.txt");
            if (!LongPathFile.Exists(stFile))
            {
                // Null, rather than four empty lists, marks a missing file.
                return null;
            }
            // Padding with four empty lines ensures that short files still give four lists; for
            // example, the two lines "a;b" and "c" give {a,b}, {c}, {}, {}. Lines after the fourth
            // are ignored, and empty entries such as those from ";;" are dropped.
            string[][] lists = LongPathFile.ReadAllLines(stFile).Concat(Enumerable.Repeat(string.Empty, 4))
                .Take(4).Select(l => l.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)).ToArray();
            return Tuple.Create(lists[0], lists[1], lists[2], lists[3]);
        }

        public virtual void Dispose()
        {
        }
    }

    /// <summary>The package database of this installation, below the repository location.</summary>
    internal class EffectivePackageDatabase : AbstractPackageDatabase
    {
        /// <summary>
        /// The repository location is wrapped in % signs and expanded as the name of an environment
        /// variable.
        /// </summary>
        protected override string RootFolder =>
            LongPath.Combine(Common.ExpandEnvironmentVariables("%" + Common.RepositoryLocation + "%", null), "Packages");
    }
}
