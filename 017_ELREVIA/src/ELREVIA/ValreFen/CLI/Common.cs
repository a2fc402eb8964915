/*
 * Helpers shared by the CLI commands for reading their inputs and writing their results. Each
 * Parse method takes an inline option value and an optional file; when the file is given, its
 * whole text replaces the inline value. List inputs are then split into one entry per trimmed,
 * non-empty line. WriteOutput sends a command's result to a file, by default in the service
 * container's directory, and reports the path on the console. GetInstallation picks an
 * installation, either the one found automatically or the one at a given folder.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.IO;
using System.IO;
using System.Threading.Tasks;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Models;

using Deployment.Repository.Package;
using Deployment.Search.Package.SearchCriteria;
using Deployment.Search.Package;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Deployment.Repository;
using Deployment.Repository.Versioning;
using Newtonsoft.Json;

namespace ELREVIA.ValreFen.CLI;

public static  class Common
{
  /// <summary>
  /// Reads the channel from the given file if one is provided.
  /// </summary>
  public static async Task<string?> ParseChannel(string channel, FileInfo channelFile, IConsole console)
  {
    // A channel file, when given, wins over the inline value, and its text is returned untrimmed;
    // with neither, null comes back for the caller to replace with a default.
    if (channelFile != null)
    {
      using var sr = new StreamReader(channelFile.FullName);
      channel = await sr.ReadToEndAsync();
    }
    return channel;
  }

  /// <summary>
  /// Reads the string as a list of GuIds in the form 00000000-0000-0000-0000-000000000000 separated by a new line.
  /// </summary>
  public static async Task<IEnumerable<GuidAndVersion>> ParseTypes(string types, FileInfo typeFile, IConsole console)
  {
    if (typeFile != null)
    {
      using var sr = new StreamReader(typeFile.FullName);
      types = await sr.ReadToEndAsync();
    }
    // Only the GUID before any '=' is kept, so "X=1.0" and "X" give the same entry. The projection
    // is lazy, so each line is parsed only when the result is enumerated.
    return (types ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(a =>
    {
      var parts = a.Split('=');
      return new GuidAndVersion(parts[0]);
    });
  }

  /// <summary>
  /// Reads the string as a list of GuIds in the form GUID=VERSION separated by a new line.
  /// </summary>
  public static async Task<IEnumerable<GuidAndVersion>> ParsePlugins(string plugins, FileInfo pluginFile, IConsole console)
  {
    if (pluginFile != null)
    {
      using var sr = new StreamReader(pluginFile.FullName);
      plugins = await sr.ReadToEndAsync();
    }
    // Each line must have the form GUID=VERSION: a line without '=' makes parts[1] throw, but only
    // when the returned sequence is enumerated.
    return (plugins ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(a =>
    {
      var parts = a.Split('=');
      return new GuidAndVersion(parts[0], parts[1]);
    });
  }

  /// <summary>
  /// Splits "ID/VERSION" on '/': "Foo/1.2.3" gives Foo at 1.2.3, while "Foo" or "Foo/" gives Foo at
  /// the minimum version. Any part after the second is ignored.
  /// </summary>
  public static PackageKey ParsePackageKey(string serializedKey)
  {
    var split = serializedKey
      .Split('/');

    var id = split[0].Trim();
    var version = split.Length > 1 && !string.IsNullOrEmpty(split[1]) ? SemanticVersion.Parse(split[1]) : SemanticVersion.MinSemanticVersion;
    return new PackageKey(id, version);
  }

  /// <summary>
  /// Reads the string as JSON arrays of search criteria separated by a new line.
  /// </summary>
  public static async Task<IEnumerable<PackageSearchCriteria>> ParseSearchCriteria(string searchCriteria, FileInfo searchCriteriaFile, IArtifactHandler<PackageKey, SemanticVersion> artifactHandler, IConsole console)
  {
    if (searchCriteriaFile != null)
    {
      using var sr = new StreamReader(searchCriteriaFile.FullName);
      searchCriteria = await sr.ReadToEndAsync();
    }

    var resultList = new List<PackageSearchCriteria>();
    // Every line must be a JSON array of criteria. The arrays are appended in line order, so two
    // lines of two criteria each give four criteria.
    foreach (var jsonCriteria in searchCriteria.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
      resultList = resultList.Concat(JsonConvert.DeserializeObject<PackageSearchCriteria[]>(jsonCriteria, new UniversalSearchCriteriaJsonConverter(artifactHandler))!).ToList();

    return resultList;
  }

  public static async Task WriteOutput<T>(T outputData, FileInfo outputfile, IConsole console)
  {
    // With no output file, or one whose DirectoryName is empty, the default file name in
    // ServiceContainer.Dir is used and any given name is dropped.
    var myOutputFileName = outputfile == null ? ServiceContainer.OutputFileName : outputfile.ToString();
    if (outputfile == null || outputfile.DirectoryName == string.Empty)
      myOutputFileName = Path.Combine(ServiceContainer.Dir.FullName, ServiceContainer.OutputFileName);

    using var sw = new StreamWriter(myOutputFileName);
    // Serializes with the shared ServiceContainer.JsonSerializerSettings; the string overload
    // below writes its text unchanged.
    await sw.WriteAsync($"{JsonConvert.SerializeObject(outputData, ServiceContainer.JsonSerializerSettings)}");
    console.Out.WriteLine($"Output written to {myOutputFileName}");
  }

  public static async Task WriteOutput(string outputData, FileInfo? outputfile, IConsole console)
  {
    var myOutputFileName = outputfile == null ? ServiceContainer.OutputFileName : outputfile.ToString();
    if (outputfile == null || outputfile.DirectoryName == string.Empty)
      myOutputFileName = Path.Combine(ServiceContainer.Dir.FullName, ServiceContainer.OutputFileName);

    using var sw = new StreamWriter(myOutputFileName);
    await sw.WriteAsync(outputData);
    console.Out.WriteLine($"Output written to {myOutputFileName}");
  }

  /// <summary>
  /// Without a folder, the target looks up an installation itself; with one, the installation at
  /// that full path is taken from the returned result's Value.
  /// </summary>
  public static Installation GetInstallation(IInstallationTarget? installationTarget, DirectoryInfo installationDir, System.CommandLine.IConsole console)
    => installationDir == null ? installationTarget!.FindInstallation() : installationTarget!.GetInstallation(installationDir.FullName).Value;
}
