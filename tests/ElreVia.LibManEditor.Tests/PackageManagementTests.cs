/*
 * Tests the package manager's shared helpers against real files and folders under the temp
 * directory. They cover file and folder checksums, expansion of %NAME% variables with package
 * data, and whether a package may be installed over an existing version. The last two tests read
 * LibManEditorTests.Engine first and then work inside its s_stDir, which serves as the repository
 * location and holds the Packages folder.
 */
using System;
using System.IO;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.PackageManagement;
using Xunit;

public class PackageManagementTests
{
    class Package : IPackage, ILocalizedText
    {
        public Guid Id { get; } = new Guid("{2E8A51B0-7C3D-4E9F-A1B6-0D4C9E7F3A52}");
        public Version Version { get; set; }
        public ILocalizedText Name => this;
        public string LocalizedString => "Motion";
    }

    [Fact]
    public void ChecksumsOfAFileAndAFolder()
    {
        var stFolder = Path.Combine(Path.GetTempPath(), "pm-tests", Guid.NewGuid().ToString());
        Directory.CreateDirectory(Path.Combine(stFolder, "sub"));
        File.WriteAllText(Path.Combine(stFolder, "sub", "a.txt"), "abc");
        File.WriteAllText(Path.Combine(stFolder, "b.txt"), "");
        // A file's checksum is its hash written as dash-separated hex pairs, and a path that does
        // not exist gives null instead of throwing.
        Assert.Equal("90-01-50-98-3C-D2-4F-B0-D6-96-3F-7D-28-E1-7F-72", Common.CalculateFileChecksum(Path.Combine(stFolder, "sub", "a.txt")));
        Assert.Null(Common.CalculateFileChecksum(Path.Combine(stFolder, "nope")));
        // The folder checksum has one line per file: the path relative to the folder with a
        // leading slash and forward slashes, then " = " and that file's checksum. Here b.txt comes
        // before sub/a.txt.
        Assert.Equal("/b.txt = D4-1D-8C-D9-8F-00-B2-04-E9-80-09-98-EC-F8-42-7E" + Environment.NewLine +
            "/sub/a.txt = 90-01-50-98-3C-D2-4F-B0-D6-96-3F-7D-28-E1-7F-72" + Environment.NewLine, Common.CalculateDirectoryChecksum(stFolder));
    }

    [Fact]
    public void VariablesAreExpandedUntilNoneIsLeft()
    {
        _ = LibManEditorTests.Engine;
        var package = new Package { Version = new Version(1, 2) };
        Environment.SetEnvironmentVariable("PM_TEST", "%PACKAGE_NAME%");
        // Trace: REPOSITORY_LOCATION gives s_stDir, PACKAGE_NAME gives Motion and PACKAGE_VERSION
        // gives 1.2. PM_TEST gives %PACKAGE_NAME%, which is expanded again to Motion. %NOPE% and,
        // in this string, %AP_ROOT% stay as written. Replace turns the slashes into the platform
        // separator so the result can match Path.Combine.
        Assert.Equal(Path.Combine(LibManEditorTests.s_stDir, "Motion-1.2-Motion") + "-%NOPE%-%AP_ROOT%",
            Common.ExpandEnvironmentVariables("%REPOSITORY_LOCATION%/%PACKAGE_NAME%-%PACKAGE_VERSION%-%PM_TEST%-%NOPE%-%AP_ROOT%", package).Replace('/', Path.DirectorySeparatorChar));
        Assert.Equal(ComponentManager.Singleton.RootFolder + "\\x", Common.ExpandEnvironmentVariables("%AP_ROOT%\\x", package));
    }

    [Fact]
    public void AnOlderPackageIsRefusedUnlessTheNewerOneAllowsIt()
    {
        _ = LibManEditorTests.Engine;
        var package = new Package { Version = new Version(1, 0) };
        Assert.True(Common.CanInstallPackage(package, out var ex));
        // An installed version is a folder named by its version, under Packages and the package
        // GUID in braces.
        var stInstalled = Path.Combine(LibManEditorTests.s_stDir, "Packages", package.Id.ToString("B"), "2.0");
        Directory.CreateDirectory(stInstalled);
        Assert.False(Common.CanInstallPackage(package, out ex));
        Assert.IsType<InvalidOperationException>(ex);
        Assert.True(Common.CanInstallPackage(new Package { Version = new Version(3, 0) }, out ex));
        // Once the installed 2.0 folder holds Compatibility.txt with AllowOlderVersions, the older
        // 1.0 is accepted and no exception is returned.
        File.WriteAllText(Path.Combine(stInstalled, "Compatibility.txt"), "AllowOlderVersions");
        Assert.True(Common.CanInstallPackage(package, out ex));
        Assert.Null(ex);
    }
}
