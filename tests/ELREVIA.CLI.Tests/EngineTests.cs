/*
 * Runs installer-engine operations against throwaway installations and checks the result on disk
 * through IInstallationTarget. Each test builds its own service provider with Services() and gets
 * a fresh folder under the temp path, named with a new GUID. That folder is either a recursive
 * copy of the example installation (CopyOfExample) or one created from a setup (FromSetup). The
 * tests then install, uninstall or repair packages and reopen or query the installation to see
 * what changed.
 */
using ELREVIA.Installer;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.Repositories;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace ELREVIA.CLI.Tests;

/// <summary>
/// The engine calls the WPF installer (027) makes, over the engine's services and 017's settings and example
/// data (027 itself runs only on Windows).
/// </summary>
[Collection("Example installation")]
public class EngineTests
{
    /// <summary>
    /// Root of the example data copied beside the test output; the installations and addons
    /// subfolders below it are read.
    /// </summary>
    private static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data", "example");

    /// <summary>
    /// Each call builds a new provider, reading the internal settings JSON from the output folder
    /// and registering the wrapped setup and package repository providers before the installer
    /// services.
    /// </summary>
    private static IServiceProvider Services() => new ServiceCollection()
        .AddSingleton<IConfiguration>(new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "scsettings.internal.json")).Build())
        .AddSingleton<ISetupRepositoryProvider>(new SetupRepositoryProviderWrapper(new SetupRepositoryProvider()))
        .AddSingleton<IPackageRepositoryProvider>(new PackageRepositoryProviderWrapper(new PackageRepositoryProvider()))
        .AddInstallerServices().BuildServiceProvider();

    /// <summary>
    /// Mirrors every file of the example, at any depth, into a new temp folder and opens that
    /// folder as an installation; .Value assumes GetInstallation succeeds.
    /// </summary>
    private static Installation CopyOfExample(IServiceProvider services)
    {
        var from = Path.Combine(Data, "installations", "Example");
        var to = Path.Combine(Path.GetTempPath(), "elrevia-engine-" + Guid.NewGuid().ToString("N"));
        // Each file keeps its relative path: from/sub/a.txt becomes to/sub/a.txt, and
        // CreateDirectory creates any missing parent folders and returns the folder if it already
        // exists.
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(f, Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(to, Path.GetRelativePath(from, f)))!).FullName + "/" + Path.GetFileName(f));
        return services.GetRequiredService<IInstallationTarget>().GetInstallation(to).Value;
    }

    /// <summary>
    /// Creates an installation of product ELREVIA 3.5, 64-bit, version 19.1.0 in a new custom
    /// folder with the given add-on ids, ignoring progress; .Result blocks until the factory is
    /// ready before Create(null) runs.
    /// </summary>
    private static Installation FromSetup(IServiceProvider services, params int[] addOns)
    {
        var folder = Path.Combine(Path.GetTempPath(), "elrevia-engine-" + Guid.NewGuid().ToString("N"));
        services.GetInstallationFactory().CreateAsync(new ProductId("ELREVIA", "3.5", 64, Version: "19.1.0"), InstallationLocation.FromCustomFolder(new DirectoryInfo(folder)), addOns, _ => { }).Result.Create(null);
        return services.GetRequiredService<IInstallationTarget>().GetInstallation(folder).Value;
    }

    /// <summary>A UI thread's context: what is posted to it waits until the thread is free again.</summary>
    private sealed class BlockedUiContext : SynchronizationContext
    {
        /// <summary>
        /// Every callback posted here is dropped, so a continuation that needs this context never
        /// runs.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) { }
    }

    [Fact]
    public void InstallingAddOnsWhileTheUiThreadWaitsForItDoesNotHang()
    {
        var installation = CopyOfExample(Services());
        bool? installed = null;
        // The thread installs the dropping context and then blocks in AwaitEx; finishing within 60
        // seconds shows the install completes without running anything on that context, and
        // IsBackground keeps a hung thread from holding the process open.
        var ui = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new BlockedUiContext());
            installed = installation.InstallPackagesAsync("1002").AwaitEx();
        }) { IsBackground = true };
        ui.Start();
        Assert.True(ui.Join(TimeSpan.FromSeconds(60)));
        // installed stays null unless the thread got as far as assigning it.
        Assert.True(installed);
    }

    [Fact]
    public async Task AnAddOnInstalledThroughAnInstallationCanBeUninstalledThroughIt()
    {
        var installation = CopyOfExample(Services());
        Assert.True(await installation.InstallPackagesAsync("1002"));
        var addOn = installation.FindAddOn(a => a.ProductId == "1002");
        Assert.NotNull(addOn);
        // The package to remove is named as key/version, taken from the add-on just found.
        Assert.True(await installation.UninstallPackages($"{addOn.AddOnKey.Value}/{addOn.AddOnVersion.Value}", false));
        Assert.Null(installation.FindAddOn(a => a.ProductId == "1002"));
    }

    [Fact]
    public async Task APackageFileGoesIntoAnInstallationMadeFromASetupWithItsCustomizationFirst()
    {
        var services = Services();
        var target = FromSetup(services);
        var file = Path.Combine(Data, "addons", "1002", "2.0.0", "1002.2.0.0.package");

        // As 027's InstallationTaskProvider does: the setup's "DefaultPaths" customization, then the file (KEY.VERSION.package).
        var repository = new FileSystemRepositoryHandler(target.InstallPath);
        // Customizations! assumes the setup has customizations, and First throws if none is named
        // "DefaultPaths".
        Assert.True(await repository.InstallPackage(target.Customizations!.First(c => c.FileName == "DefaultPaths").Installer));
        var package = new PackageInfo { FilePath = file };
        Assert.True(package.AddOn);
        // Maps file names into the install path on channel "stable" with one package and an empty
        // second list.
        await repository.InstallPackages(f => Path.Combine(target.InstallPath, f), "stable", [package], []);
        // Reopening the folder reads the add-ons from disk; "1000" is expected although only 1002
        // was installed here, so it comes from the setup or its customization.
        Assert.Equal(["1000", "1002"], services.GetRequiredService<IInstallationTarget>().GetInstallation(target.InstallPath).Value.AddOns.Select(a => a.ProductId).Order());
    }

    [Fact]
    public async Task RepairRestoresTheMissingSetupFilesAndAddOnPackages()
    {
        // Starts with add-on 1001, deletes the profile and the add-on's file, and expects
        // RepairAsync to bring both back at the same version.
        var installation = FromSetup(Services(), 1001);
        var (profile, addOn) = (Path.Combine(installation.InstallPath, "ELREVIA.profile"), installation.FindAddOn(a => a.ProductId == "1001")!);
        File.Delete(profile);
        File.Delete(addOn.Path!);
        await installation.RepairAsync();
        Assert.True(File.Exists(profile) && File.Exists(addOn.Path));
        Assert.Equal(addOn.Version, installation.FindAddOn(a => a.ProductId == "1001")!.Version);
    }
}
