/*
 * Turns an assembly's additional file references into pairs of a path relative to the assembly's
 * folder and a full path, and finds satellite resource assemblies in culture-named subfolders next
 * to it. Exact references must stay inside the assembly folder, while pattern references are
 * matched one path part at a time against directories and then files. Problems are logged rather
 * than thrown, so one bad reference does not stop the rest. A static cache of culture lookups is
 * shared by all instances.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Abstractions;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Microsoft.Extensions.Logging;

namespace ELREVIA.APPlugInAnalyzer.Internal
{
    internal class RelatedFilesCollector
    {
        // Use a static field for cache so the cached values can be reused by multiple analyzer instances
        private static readonly ConcurrentDictionary<string, CultureInfo> s_cultureInfoMap = new ConcurrentDictionary<string, CultureInfo>();
        private readonly IFileSystem _fileSystem;
        private readonly ILogger _logger;

        public RelatedFilesCollector(IFileSystem fileSystem, ILogger logger)
        {
            _fileSystem = fileSystem;
            _logger = logger;
        }

        /// <summary>
        /// Returns an empty array when the assembly has no additional references. Otherwise it
        /// resolves every spec against the folder of assemblyInfo.Location and collects the pairs
        /// from all of them into one list.
        /// </summary>
        public ICollection<(string relativePath, string fullPath)> ResolveRelatedFiles(_AssemblyInfo assemblyInfo)
        {
            if (assemblyInfo.AdditionalFileReferences == null)
            {
                return Array.Empty<(string, string)>();
            }

            var baseDir = _fileSystem.Path.GetDirectoryName(assemblyInfo.Location);
            // Create output list
            var output = new List<(string relativePath, string fullPath)>();
            // The outer catch covers failures while enumerating FileReferences. The inner catch
            // covers a single spec, so the loop moves on to the next one.
            foreach (var af in assemblyInfo.AdditionalFileReferences)
            {
                // this loop is to enable catching and continuing whith the next additional reference
                try
                {
                    foreach (var spec in af.FileReferences)
                    {
                        try
                        {
                            output.AddRange(ResolveReferencedFileSpec(af, spec, baseDir, assemblyInfo.Location));
                        }
                        catch (Exception e)
                        {
                            _logger.LogError($"Exception {e.Message} while trying to check additional reference '{spec}' of assembly '{assemblyInfo.Location}'");
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError("Exception " + e.Message + " while trying to check additional references of " + assemblyInfo.Location);
                }
            }
            return output;
        }

        /// <summary>
        /// This is an iterator, so its checks and log messages only run while AddRange enumerates
        /// it. Any exception it throws, such as one from GetRelativePath, lands in the caller's
        /// per-spec catch.
        /// </summary>
        private IEnumerable<(string relativePath, string fullPath)> ResolveReferencedFileSpec(_AdditionalFileReference afr, string spec, string baseDir, string assemblyLocation)
        {
            // Rooted specs yield nothing; they are only logged.
            if (_fileSystem.Path.IsPathRooted(spec))
            {
                _logger.LogError($"While checking the additional references for Assembly {assemblyLocation}, the absolute path '{spec}' was found, only relative paths are allowed.");
            }
            else if (afr.UsePatternMatching)
            {
                // Matches are gathered into a list first so the empty-match check below can use
                // Count.
                var candidates = GetFilesRecursively(baseDir, spec);
                foreach (var indivCand in candidates)
                {
                    yield return (GetRelativePath(baseDir, indivCand), indivCand);
                }
                // A pattern that matches nothing is only an error when the reference is not
                // optional.
                if (candidates.Count == 0 && !afr.Optional)
                {
                    _logger.LogError($"While checking the additional references for Assembly {assemblyLocation}, the wildcard '{spec}' did not match any files.");
                }
            }
            else
            {
                var fullPath = _fileSystem.Path.Combine(baseDir, spec);
                // A separator is added to the normalized base so the prefix test does not accept
                // sibling folders. For example, with base /a/bin the prefix is /a/bin/, so spec
                // ../bin2/x.dll, which gives /a/bin2/x.dll, is rejected. The comparison is ordinal
                // and therefore case-sensitive.
                var baseFull = _fileSystem.Path.GetFullPath(baseDir).TrimEnd(_fileSystem.Path.DirectorySeparatorChar, _fileSystem.Path.AltDirectorySeparatorChar) + _fileSystem.Path.DirectorySeparatorChar;
                if (!_fileSystem.Path.GetFullPath(fullPath).StartsWith(baseFull, StringComparison.Ordinal))
                {
                    _logger.LogError($"While checking the additional references for Assembly {assemblyLocation}, the path '{spec}' points outside the assembly folder, only paths inside it are allowed.");
                }
                else if (_fileSystem.File.Exists(fullPath))
                {
                    // The spec as written is used as the relative path.
                    yield return (spec, fullPath);
                }
                else if (!afr.Optional)
                {
                    _logger.LogError($"While checking the additional references for Assembly {assemblyLocation}, the reference '{spec}' was not found at '{fullPath}'.");
                }
            }
        }

        /// <summary>
        /// For an assembly at /app/Foo.dll, each subfolder of /app whose name is a culture, such as
        /// de, is checked for de/Foo.resources.dll. The result is a list of those relative paths.
        /// </summary>
        public ICollection<string> GetSatelliteAssemblies(string assemblyLocation)
        {
            // Only analyze the culture subfolders because the main assembly (but no other files) has already been read in another analyzer operation.
            var baseDir = _fileSystem.Path.GetDirectoryName(assemblyLocation);
            var assemblyFilename = _fileSystem.Path.GetFileName(assemblyLocation);
            var resourceDllName = _fileSystem.Path.ChangeExtension(assemblyFilename, ".resources.dll");
            // Create output list
            var satellites = new List<string>();
            foreach (var subDirName in _fileSystem.Directory.GetDirectories(baseDir))
            {
                var subDir = _fileSystem.DirectoryInfo.New(subDirName);
                // The cache spares repeated culture lookups for the same folder name across
                // instances.
                if (!s_cultureInfoMap.TryGetValue(subDir.Name, out var culture))
                {
                    try
                    {
                        culture = CultureInfo.GetCultureInfo(subDir.Name);
                        s_cultureInfoMap[subDir.Name] = culture;
                    }
                    catch
                    {
                        // A null entry records that the folder name is not a culture, so the
                        // failing lookup is not repeated.
                        s_cultureInfoMap[subDir.Name] = null;
                    }
                }
                // Null entries are skipped, and so is the invariant culture, whose Name is empty.
                if (culture != null && !string.IsNullOrEmpty(culture.Name))
                {
                    // The path is built from culture.Name, not from the folder name.
                    var expectedFilePath = _fileSystem.Path.Combine(culture.Name, resourceDllName);
                    var fullPath = _fileSystem.Path.Combine(baseDir, expectedFilePath);
                    if (_fileSystem.File.Exists(fullPath))
                    {
                        try
                        {
                            using var stream = _fileSystem.FileStream.New(fullPath, FileMode.Open, FileAccess.Read);
                            using var peFile = new PEReader(stream);
                            var metaReader = peFile.GetMetadataReader();
                            // Only files whose metadata describes an assembly count. A file that
                            // cannot be read as a PE image is logged as a warning and skipped.
                            if (metaReader.IsAssembly)
                            {
                                satellites.Add(expectedFilePath);
                            }
                        }
                        catch (Exception e)
                        {
                            _logger.LogWarning("Exception " + e.Message + " while trying to load satellite assembly " + fullPath);
                        }
                    }
                }
            }
            return satellites;
        }

        private IList<string> GetFilesRecursively(string baseDir, string referencedFile)
        {
            var referencedPathParts = referencedFile.Split(_fileSystem.Path.DirectorySeparatorChar, _fileSystem.Path.AltDirectorySeparatorChar);
            if (referencedPathParts.Length == 0)
            {
                return new string[] { };
            }
            var result = new List<string>();
            GetFilesRecursively(baseDir, referencedPathParts, 0, result);
            return result;
        }

        /// <summary>
        /// The part at index level is matched against directories under baseDir, except the last
        /// part, which is matched against files only.
        /// </summary>
        private void GetFilesRecursively(string baseDir, string[] patternParts, int level, List<string> result)
        {
            var nextLevel = level + 1;
            var currentPattern = patternParts[level];
            // last part can only be a filename
            if (nextLevel == patternParts.Length)
            {
                var files = _fileSystem.Directory.GetFiles(baseDir, currentPattern, System.IO.SearchOption.TopDirectoryOnly);
                result.AddRange(files);
            }
            else
            {
                var subDirs = _fileSystem.Directory.GetDirectories(baseDir, currentPattern, System.IO.SearchOption.TopDirectoryOnly);
                foreach (var dir in subDirs)
                {
                    var subDirFull = _fileSystem.Path.Combine(baseDir, dir);
                    GetFilesRecursively(subDirFull, patternParts, nextLevel, result);
                    // Handle a pattern in which a subfolder / parent folder combination is both included (e.g. "**/**/*.dll")
                    if (currentPattern == "**")
                    {
                        GetFilesRecursively(subDirFull, patternParts, level, result);
                    }
                }
            }
        }

        /// <summary>
        /// Strips the root and one separator character. For example, root /app and full path
        /// /app/plugins/x.dll give plugins/x.dll. A full path that does not start with the root
        /// throws instead.
        /// </summary>
        private static string GetRelativePath(string stRootPath, string stFullPath)
        {
            if (!stFullPath.StartsWith(stRootPath))
            {
                throw new InvalidOperationException("Relative path calculation: " + stFullPath + " is no sub path of " + stRootPath);
            }
            return stFullPath.Substring(stRootPath.Length + 1);
        }
    }
}
