/*
 * Each test drives the command-line program through Program.Main, captures what it prints, and
 * checks the exit code, the printed text and the files the command leaves behind. Commands that
 * change an installation work on a copy of the example installation in a unique temporary folder,
 * while read-only commands point at the example itself. The remove-all test deletes the example
 * and restores it from a backup in its finally block. JSON results are parsed with Newtonsoft,
 * whether written to --outputfile or to standard output.
 */
using ELREVIA.ValreFen.CLI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ELREVIA.CLI.Tests;

/// <summary>
/// Runs Program.Main as a user types the commands. The settings file and the example repositories
/// (017's data/example) are copied beside the tests, where Program looks for them.
/// </summary>
// One collection with EngineTests: a command test removes the example installation (and puts it back) that the engine tests copy.
[Collection("Example installation")]
public class CommandTests
{
    private static readonly string Example = Path.Combine(AppContext.BaseDirectory, "data", "example", "installations", "Example");

    /// <summary>
    /// Redirects Console.Out and Console.Error to string writers for one call to Main and restores
    /// the previous writers in finally, so output of later tests is not captured even when Main
    /// throws.
    /// </summary>
    private static async Task<(int Code, string Out, string Error)> Run(params string[] args)
    {
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(stdout);
        Console.SetError(stderr);
        try { return (await Program.Main(args), stdout.ToString(), stderr.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldError); }
    }

    /// <summary>
    /// The spread places the given parts after base/data/example, so Data("setups", "x") points to
    /// data/example/setups/x.
    /// </summary>
    private static string Data(params string[] parts) => Path.Combine([AppContext.BaseDirectory, "data", "example", .. parts]);

    /// <summary>
    /// Copies every file under from to the same relative path under to, creating folders as needed
    /// and overwriting existing files. It returns to, so a copy can be used inline, as in
    /// Copy(Example, TempPath()).
    /// </summary>
    private static string Copy(string from, string to)
    {
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(f, Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(to, Path.GetRelativePath(from, f)))!).FullName + "/" + Path.GetFileName(f), true);
        return to;
    }

    /// <summary>
    /// Returns a new, not yet created path in the temp folder, so each test writes to its own
    /// location.
    /// </summary>
    private static string TempPath() => Path.Combine(Path.GetTempPath(), "elrevia-cli-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task GetInstallationsWritesTheInstallationsFoundAsJson()
    {
        var file = TempPath();
        Assert.Equal(0, (await Run("--getInstallations", "--outputfile", file)).Code);
        // The example installation is picked out of all installations found by comparing its
        // Location with the known path.
        var example = JArray.Parse(File.ReadAllText(file)).Single(i => (string?)i["Location"] == Example);
        Assert.Equal("3.5.19.0.0", (string?)example["Version"]!["Value"]);
        Assert.Equal(new[] { "1001" }, example["AddOns"]!.Select(a => (string?)a["Id"]));
        // Add-on 1001 is installed at 1.0.0 and flagged outdated; the discovery test below finds
        // 1.1.0 and 1.2.0 for it.
        Assert.True((bool)example["AddOns"]![0]!["IsOutdated"]!);

        // With --minimal and no output file, the JSON goes to standard output and the AddOns field
        // is absent.
        var (code, output, _) = await Run("--getInstallations", "--minimal");
        Assert.Equal(0, code);
        Assert.Null(JArray.Parse(output).Single(i => (string?)i["Location"] == Example)["AddOns"]);
    }

    [Fact]
    public async Task CanCreateInstallationListsSuitablePatchIds()
    {
        var (code, output, _) = await Run("--canCreateInstallation", "--generation", "3.5", "--bit", "64", "--complete");
        Assert.Equal(0, code);
        // Prints one installation name per line with no trailing newline, so the split gives
        // exactly three entries. An unknown generation gives exit code 1 and empty output.
        Assert.Equal(new[] { "ELREVIA 3.5.19.0.0 64bit", "ELREVIA 3.5.19.1.0 64bit", "ELREVIA 3.5.20.0.0 64bit" }, output.Split(Environment.NewLine));
        Assert.Equal((1, ""), ((await Run("--canCreateInstallation", "--generation", "9.9")) is var r ? (r.Code, r.Out) : default));
    }

    [Fact]
    public async Task CreateFixedInstallationCreatesTheFolder()
    {
        var pinned = TempPath();
        Assert.Equal(0, (await Run("--createFixedInstallation", "--channel", "stable", "--bit", "32", "--destinationFolder", pinned)).Code);
        var description = JObject.Parse(File.ReadAllText(Path.Combine(pinned, "installation.json")));
        // Channel stable with 32 bit resolves to setup version 19.0.0, and installation.json
        // records variant, version and channel.
        Assert.Equal(("32", "19.0.0", "stable"), ((string?)description["Variant"], (string?)description["Version"], (string?)description["Channel"]));
        Assert.True(File.Exists(Path.Combine(pinned, "ELREVIA.profile")));

        var withAddOn = TempPath();
        // --plugins 1002 installs that add-on's package into AddOns. Creating again into the now
        // existing folder fails with exit code 1.
        Assert.Equal(0, (await Run("--createFixedInstallation", "--plugins", "1002", "--destinationFolder", withAddOn, "--installationName", "T")).Code);
        Assert.True(File.Exists(Path.Combine(withAddOn, "AddOns", "1002.2.0.0.package")));
        Assert.Equal(1, (await Run("--createFixedInstallation", "--channel", "stable", "--destinationFolder", withAddOn)).Code);
    }

    [Fact]
    public async Task CreateFixedInstallationInstallsTheSetupOfTheProductId()
    {
        var folder = TempPath();
        // Product id 3.5.19.0.0 selects the setup whose installation.json carries version 19.0.0.
        Assert.Equal(0, (await Run("--createFixedInstallation", "--productId", "3.5.19.0.0", "--destinationFolder", folder)).Code);
        Assert.Equal("19.0.0", (string?)JObject.Parse(File.ReadAllText(Path.Combine(folder, "installation.json")))["Version"]);
    }

    [Fact]
    public async Task DiscoverAddOnUpdatesReportsNewerVersionsOfBothRepositories()
    {
        var (code, output, _) = await Run("--discoverAddOnUpdates", "--location", Example);
        Assert.Equal(0, code);
        // One line per repository that has a newer 1001. The output ends with a newline, which
        // leaves an empty last element after the split.
        Assert.Equal(new[] { "AddOn 1001 from Repository: 1.1.0 is available.", "AddOn 1001 from Local: 1.2.0 is available.", "" }, output.Split(Environment.NewLine));
    }

    [Fact]
    public async Task DiscoverSetupUpdatesWritesNewerGenerationsToTheFile()
    {
        var file = TempPath();
        Assert.Equal(0, (await Run("--discoverSetupUpdates", "--location", Example, "--outputfile", file)).Code);
        // The single report line is written to the file with a trailing newline.
        Assert.Equal("New Generation from Package-Repository version: 20.0.0 is available." + Environment.NewLine, File.ReadAllText(file));
    }

    [Fact]
    public async Task WrongOrMissingOptionsAreReportedByTheParser()
    {
        // --version and --channel together are rejected with a message on standard error. An
        // unsupported bit width and an unknown option also give a non-zero code.
        var (code, _, error) = await Run("--createFixedInstallation", "--version", "3.5.19.0.0", "--channel", "stable");
        Assert.NotEqual(0, code);
        Assert.Contains("Give only one of", error);
        Assert.NotEqual(0, (await Run("--createFixedInstallation", "--version", "3.5.19.0.0", "--bit", "16")).Code);
        Assert.NotEqual(0, (await Run("--getInstallations", "--bogus")).Code);
    }

    [Fact]
    public async Task GetInstallationWritesItsInformationOrFailsWithoutOne()
    {
        var file = TempPath();
        Assert.Equal(0, (await Run("--getInstallation", "--location", Example, "--outputfile", file)).Code);
        Assert.Equal("3.5.19.0.0", (string?)JObject.Parse(File.ReadAllText(file))["Version"]);
        var (code, _, error) = await Run("--getInstallation", "--location", TempPath());
        // A folder without an installation gives exit code 1 and a message on standard error.
        Assert.Equal((1, true), (code, error.Contains("There is no installation")));
    }

    [Fact]
    public async Task GetAddOnsListsTheInstalledAddOns()
    {
        var file = TempPath();
        Assert.Equal(0, (await Run("--getAddOns", "--location", Example, "--outputfile", file)).Code);
        Assert.Equal("1.0.0", (string?)JArray.Parse(File.ReadAllText(file)).Single(a => (string?)a["Id"] == "1001")["Version"]);
    }

    [Fact]
    public async Task GetAddOnWritesTheInstalledAddOnsId()
    {
        var file = TempPath();
        // The id argument has the form "id/version", and the command writes it back unchanged to
        // the file.
        Assert.Equal(0, (await Run("--getAddOn", "--location", Example, "--id", "1001/1.0.0", "--outputfile", file)).Code);
        Assert.Equal("1001/1.0.0", File.ReadAllText(file));
    }

    [Fact]
    public async Task DiscoverAddOnsSearchesTheRepositories()
    {
        var file = TempPath();
        // --searchCriteria takes a JSON array of key/value objects. Tag IO finds only add-on 1002
        // at 2.0.0.
        Assert.Equal(0, (await Run("--discoverAddOns", "--searchCriteria", "[{\"tag\":\"IO\"}]", "--complete", "--outputfile", file)).Code);
        var addOn = JArray.Parse(File.ReadAllText(file)).Single();
        Assert.Equal(("1002", "2.0.0", "IO"), ((string?)addOn["Id"], (string?)addOn["Version"], (string?)addOn["Tags"]![0]));
    }

    [Fact]
    public async Task InstallAddOnInstallsTheNewestVersionOfTheChannel()
    {
        var dir = Copy(Example, TempPath());
        // Without --version, the newest version 1.2.0 is installed and the 1.0.0 package file is
        // replaced, so exactly one file remains. An unknown id and an unavailable version both
        // fail with 1 and leave that file untouched.
        Assert.Equal(0, (await Run("--installAddOn", "--location", dir, "--id", "1001")).Code);
        Assert.Equal(["1001.1.2.0.package"], Directory.GetFiles(Path.Combine(dir, "AddOns")).Select(Path.GetFileName));
        Assert.Equal(1, (await Run("--installAddOn", "--location", dir, "--id", "9999")).Code);
        Assert.Equal(1, (await Run("--installAddOn", "--location", dir, "--id", "1001", "--version", "1.1.5")).Code);
        Assert.Equal(["1001.1.2.0.package"], Directory.GetFiles(Path.Combine(dir, "AddOns")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task InstallAddOnFromFileAndUninstallIt()
    {
        var dir = Copy(Example, TempPath());
        Assert.Equal(0, (await Run("--installAddOnFromFile", "--location", dir, "--sourcefile", Data("addons", "1002", "2.0.0", "1002.2.0.0.package"))).Code);
        // Installing from a package file records the add-on's version 2.0.0 in installation.json.
        Assert.Contains("\"2.0.0\"", File.ReadAllText(Path.Combine(dir, "installation.json")));
        Assert.Equal(0, (await Run("--uninstallAddOn", "--location", dir, "--id", "1002/2.0.0")).Code);
        Assert.False(File.Exists(Path.Combine(dir, "AddOns", "1002.2.0.0.package")));
        // Uninstalling an add-on that is no longer there fails with exit code 1.
        Assert.Equal(1, (await Run("--uninstallAddOn", "--location", dir, "--id", "1002/2.0.0")).Code);
    }

    [Fact]
    public async Task SearchInstallationFindsTheInstallationsProvidingTheTypes()
    {
        var file = TempPath();
        // Without --types every installation qualifies, so the example is listed. A random type
        // GUID matches none and yields an empty array.
        Assert.Equal(0, (await Run("--searchInstallation", "--outputfile", file)).Code);
        Assert.Contains(Example, JArray.Parse(File.ReadAllText(file)).Select(l => (string?)l));
        Assert.Equal(0, (await Run("--searchInstallation", "--types", Guid.NewGuid().ToString(), "--outputfile", file)).Code);
        Assert.Empty(JArray.Parse(File.ReadAllText(file)));
    }

    [Fact]
    public async Task StartInstallationRunsTheInstallationsProgram()
    {
        var dir = Copy(Example, TempPath());
        // Replaces the installation's program with a shell script that writes its arguments to
        // started.txt. The file needs the user execute bit, and SetUnixFileMode works only on
        // Unix-like systems.
        File.WriteAllText(Path.Combine(dir, "ElreVia"), "#!/bin/sh\necho \"$@\" > started.txt\n");
        File.SetUnixFileMode(Path.Combine(dir, "ElreVia"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        Assert.Equal(0, (await Run("--startInstallation", "--location", dir, "--startArgs", "--profile=ELREVIA")).Code);
        // The command can return before the started process has written its file, so the test
        // polls up to 50 times with 100 ms pauses, about five seconds.
        for (var i = 0; i < 50 && !File.Exists(Path.Combine(dir, "started.txt")); i++) await Task.Delay(100);
        // echo adds a newline after the passed argument, hence the trailing "\n".
        Assert.Equal("--profile=ELREVIA\n", File.ReadAllText(Path.Combine(dir, "started.txt")));
    }

    [Fact]
    public async Task RemoveInstallationDeletesItsFolder()
    {
        var dir = Copy(Example, TempPath());
        Assert.Equal(0, (await Run("--removeInstallation", "--location", dir)).Code);
        Assert.False(Directory.Exists(dir));
        // Removing an installation that no longer exists fails with exit code 1.
        Assert.Equal(1, (await Run("--removeInstallation", "--location", dir)).Code);
    }

    [Fact]
    public async Task RemoveAllInstallationsEmptiesTheKnownFolders()
    {
        // The example is backed up first because removing all installations also deletes it.
        // Pointing XDG_DATA_HOME at a temp home makes the program find the user installation
        // created beneath it.
        var (home, backup) = (TempPath(), Copy(Example, TempPath()));
        var user = Copy(Example, Path.Combine(home, "ELREVIA", "Installations", "Mine"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            Assert.Equal(0, (await Run("--removeAllInstallations")).Code);
            Assert.False(Directory.Exists(user) || Directory.Exists(Example));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); Copy(backup, Example); }
    }

    [Fact]
    public async Task CreateSuitableInstallationCreatesTheNewestSetup()
    {
        // The command creates this folder in the example installations directory, and the test
        // deletes it afterwards so later runs and other tests see the same data.
        var created = Data("installations", "ELREVIA 3.5.20.0.0 64bit");
        try
        {
            Assert.Equal(0, (await Run("--createSuitableInstallation")).Code);
            Assert.Contains("\"20.0.0\"", File.ReadAllText(Path.Combine(created, "installation.json")));
        }
        finally { Directory.Delete(created, true); }
    }

    /// <summary>
    /// Only the exit code is checked; re-indexing the package repositories must complete without
    /// error.
    /// </summary>
    [Fact]
    public async Task UpdateIndexesThePackageRepositories() => Assert.Equal(0, (await Run("--update")).Code);

    [Fact]
    public async Task CreateInstallationInstallsTheProductsSetupThenAddOnsIntoIt()
    {
        var target = TempPath();
        // Product id 3.5.19.1.0 installs setup version 19.1.0 into the target directory.
        Assert.Equal(0, (await Run("--createInstallation", "--targetDirectory", target, "--productId", "3.5.19.1.0")).Code);
        Assert.Equal("19.1.0", (string?)JObject.Parse(File.ReadAllText(Path.Combine(target, "installation.json")))["Version"]);
        // A second run on the same target with --installAddOns adds add-on 1002 to the existing
        // installation instead of failing.
        Assert.Equal(0, (await Run("--createInstallation", "--targetDirectory", target, "--installAddOns", "--id", "1002")).Code);
        Assert.True(File.Exists(Path.Combine(target, "AddOns", "1002.2.0.0.package")));
        var (code, output, _) = await Run("--createInstallation", "--targetDirectory", TempPath(), "--productId", "9.9");
        // An unsuitable product gives exit code -1, and the reason is printed on standard output.
        Assert.Equal((-1, true), (code, output.Contains("No setup in the configured repositories suits ELREVIA 9.9.")));
    }

    [Fact]
    public async Task CreateInstallationRefusesNoAdditionalFolderForASetupWithoutOneAndTakesTheAddOnsFromTheGivenFolder()
    {
        var refused = TempPath();
        var (code, _, error) = await Run("--createInstallation", "--targetDirectory", refused, "--productId", "3.5.19.1.0", "--noadditionalfolder");
        // The refusal gives exit code -1 before anything is written, so the target folder is never
        // created, and the conflict is reported on standard error.
        Assert.Equal((-1, false, true), (code, Directory.Exists(refused), error.Contains("are mutually exclusive")));

        var target = TempPath();
        // With --advanced, --location names the folder inside the target that receives add-ons, so
        // the package lands in Extra instead of AddOns.
        Assert.Equal(0, (await Run("--createInstallation", "--targetDirectory", target, "--productId", "3.5.19.1.0", "--advanced", "--installAddOns", "--id", "1002", "--location", "Extra")).Code);
        Assert.True(File.Exists(Path.Combine(target, "Extra", "1002.2.0.0.package")));
        Assert.Equal("2.0.0", (string?)JObject.Parse(File.ReadAllText(Path.Combine(target, "installation.json")))["AddOns"]!.Single()["Version"]);
    }

    [Fact]
    public async Task CreateInstallationFromFileInstallsTheFilesSetupButTheLicenceStopsAnUncheckedRun()
    {
        var (file, target) = (Data("setups", "ELREVIA", "3.5", "32", "19.0.0", "ELREVIA.profile"), TempPath());
        var refused = await Run("--createInstallationFromFile", "--sourcefile", file, "--destinationFolder", target);
        // Without --interactive the licence is not accepted, so the command gives -1 and creates
        // no target folder.
        Assert.Equal((-1, false), (refused.Code, Directory.Exists(target)));
        Assert.Contains("licence", refused.Error);

        // Supplies empty standard input so the interactive run reads end of input instead of
        // waiting on the console.
        Console.SetIn(new StringReader(""));
        Assert.Equal(0, (await Run("--createInstallationFromFile", "--sourcefile", file, "--destinationFolder", target, "--interactive")).Code);
        var description = JObject.Parse(File.ReadAllText(Path.Combine(target, "installation.json")));
        // Without --installationName, the installation takes the target folder's name.
        Assert.Equal(("32", "19.0.0", Path.GetFileName(target)), ((string?)description["Variant"], (string?)description["Version"], (string?)description["Name"]));
        Assert.True(File.Exists(Path.Combine(target, "ELREVIA.profile")));
    }
}
