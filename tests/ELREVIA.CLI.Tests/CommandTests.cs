using ELREVIA.ValreFen.CLI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ELREVIA.CLI.Tests;

/// <summary>
/// Runs Program.Main as a user types the commands. The settings file and the example repositories
/// (017's data/example) are copied beside the tests, where Program looks for them.
/// </summary>
public class CommandTests
{
    private static readonly string Example = Path.Combine(AppContext.BaseDirectory, "data", "example", "installations", "Example");

    private static async Task<(int Code, string Out, string Error)> Run(params string[] args)
    {
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(stdout);
        Console.SetError(stderr);
        try { return (await Program.Main(args), stdout.ToString(), stderr.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldError); }
    }

    private static string TempPath() => Path.Combine(Path.GetTempPath(), "elrevia-cli-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task GetInstallationsWritesTheInstallationsFoundAsJson()
    {
        var file = TempPath();
        Assert.Equal(0, (await Run("--getInstallations", "--outputfile", file)).Code);
        var example = JArray.Parse(File.ReadAllText(file)).Single(i => (string?)i["Location"] == Example);
        Assert.Equal("3.5.19.0.0", (string?)example["Version"]!["Value"]);
        Assert.Equal(new[] { "1001" }, example["AddOns"]!.Select(a => (string?)a["Id"]));
        Assert.True((bool)example["AddOns"]![0]!["IsOutdated"]!);

        var (code, output, _) = await Run("--getInstallations", "--minimal");
        Assert.Equal(0, code);
        Assert.Null(JArray.Parse(output).Single(i => (string?)i["Location"] == Example)["AddOns"]);
    }

    [Fact]
    public async Task CanCreateInstallationListsSuitablePatchIds()
    {
        var (code, output, _) = await Run("--canCreateInstallation", "--generation", "3.5", "--bit", "64", "--complete");
        Assert.Equal(0, code);
        Assert.Equal(new[] { "ELREVIA 3.5.19.0.0 64bit", "ELREVIA 3.5.19.1.0 64bit", "ELREVIA 3.5.20.0.0 64bit" }, output.Split(Environment.NewLine));
        Assert.Equal((1, ""), ((await Run("--canCreateInstallation", "--generation", "9.9")) is var r ? (r.Code, r.Out) : default));
    }

    [Fact]
    public async Task CreateFixedInstallationCreatesTheFolder()
    {
        var pinned = TempPath();
        Assert.Equal(0, (await Run("--createFixedInstallation", "--channel", "stable", "--bit", "32", "--destinationFolder", pinned)).Code);
        var description = JObject.Parse(File.ReadAllText(Path.Combine(pinned, "installation.json")));
        Assert.Equal(("32", "19.0.0", "stable"), ((string?)description["Variant"], (string?)description["Version"], (string?)description["Channel"]));
        Assert.True(File.Exists(Path.Combine(pinned, "ELREVIA.profile")));

        var withAddOn = TempPath();
        Assert.Equal(0, (await Run("--createFixedInstallation", "--plugins", "1002", "--destinationFolder", withAddOn, "--installationName", "T")).Code);
        Assert.True(File.Exists(Path.Combine(withAddOn, "AddOns", "1002.2.0.0.package")));
        Assert.Equal(1, (await Run("--createFixedInstallation", "--channel", "stable", "--destinationFolder", withAddOn)).Code);
    }

    [Fact]
    public async Task DiscoverAddOnUpdatesReportsNewerVersionsOfBothRepositories()
    {
        var (code, output, _) = await Run("--discoverAddOnUpdates", "--location", Example);
        Assert.Equal(0, code);
        Assert.Equal(new[] { "AddOn 1001 from Repository: 1.1.0 is available.", "AddOn 1001 from Local: 1.2.0 is available.", "" }, output.Split(Environment.NewLine));
    }

    [Fact]
    public async Task DiscoverSetupUpdatesWritesNewerGenerationsToTheFile()
    {
        var file = TempPath();
        Assert.Equal(0, (await Run("--discoverSetupUpdates", "--location", Example, "--outputfile", file)).Code);
        Assert.Equal("New Generation from Package-Repository version: 20.0.0 is available." + Environment.NewLine, File.ReadAllText(file));
    }

    [Fact]
    public async Task WrongOrMissingOptionsAreReportedByTheParser()
    {
        var (code, _, error) = await Run("--createFixedInstallation", "--version", "3.5.19.0.0", "--channel", "stable");
        Assert.NotEqual(0, code);
        Assert.Contains("Give only one of", error);
        Assert.NotEqual(0, (await Run("--createFixedInstallation", "--version", "3.5.19.0.0", "--bit", "16")).Code);
        Assert.NotEqual(0, (await Run("--getInstallations", "--bogus")).Code);
    }
}
