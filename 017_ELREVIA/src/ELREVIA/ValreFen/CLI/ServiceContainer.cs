/*
 * Holds the run's shared defaults for the command line: the service provider, the output file
 * name, the current working directory and indented JSON settings, plus the exit codes 0 for
 * success and 1 for failure.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace ELREVIA.ValreFen.CLI;

/// <summary>The services and output defaults of the run (set by Program.CreateRootCommand).</summary>
public static class ServiceContainer
{
  public static IServiceProvider ServiceProvider { get; set; } = null!;
  public const string OutputFileName = "output.json";
  public static DirectoryInfo Dir => new(Environment.CurrentDirectory);
  public static JsonSerializerSettings JsonSerializerSettings { get; } = new() { Formatting = Formatting.Indented };
}

public static class ReturnValues
{
  public const int Success = 0;
  public const int Failed = 1;
}
