/*
 * Runs the licensing plug-ins against a static setup that builds the component manager once for
 * the whole class, then creates each plug-in by its type GUID through Create. The tests cover the
 * ticket repository and its XML file, license activation against a local gateway server and
 * without a dongle, reading a missing license, and installing an update file. They also cover the
 * runtime password policy service with its dialog and the update-licenses wizard. Devices are
 * built from a runtime version, a serial and a flag that, by these tests, says whether a dongle is
 * present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using LicenseGateway;
using LicenseManager;
using LicenseInfoReader = PELTELOR.ElreVia.CodeMeter.LicenseInfoReader;
using RequiredLicenseInfo = PELTELOR.ElreVia.CodeMeter.RequiredLicenseInfo;
using PELTELOR.ElreVia.ControlsContrib.Controls;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Online;
using PELTELOR.ElreVia.DeviceCommunicationEditor;
using PELTELOR.ElreVia.DeviceCommunicationEditor.PasswordPolicy;
using PELTELOR.ElreVia.LicenseManagement;
using Xunit;
using Device = ControllerDevice.ControllerDevice;

// The licensing plug-ins as the IDE runs them: a component manager over this folder with the ELREVIA
// profile creates the classes by their type GUIDs.
public class LicensingTests
{
    const string Ticket = "ABCDE-12345-FGHIJ-67890-KLMNO";

    /// <summary>
    /// Runs once before any test of the class. The profile is set before the system instances are
    /// created so they are made under ELREVIA, and the engine's messages go to a console message
    /// service.
    /// </summary>
    static LicensingTests()
    {
        var cm = new ComponentManager5();
        cm.InitializePlugInCache(null, null, out _);
        cm.ActiveProfileName = "ELREVIA";
        cm.CreateSystemInstances(null);
        ((IEngine2)SystemInstances.Engine).SetMessageService(new ConsoleMessageService(true));
    }

    static T Create<T>(string stTypeGuid) => ComponentManager.Singleton.CreateInstance<T>(new Guid(stTypeGuid));

    [Fact]
    public void RepositoryStoresListsAndRemovesTicketsAtTheConfiguredLocation()
    {
        var stSettings = Path.Combine(ComponentManager.Singleton.RootFolder, "Settings");
        var stFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(stSettings);
        Directory.CreateDirectory(stFolder);
        // The Default section points at a folder that does not exist and the ELREVIA section at
        // the temp folder. The test expects the XML file in the temp folder, so the active
        // profile's section is the one used.
        File.WriteAllText(Path.Combine(stSettings, "RepositoryLocations.ini"), $"[Default]\nLicenses=nowhere\n[ELREVIA]\nLicenses={stFolder}\n");
        try
        {
            var repository = Create<ILicenseRepository>("{8E9708A1-9E3E-4AF4-AA0F-C123090391AA}");
            Assert.True(repository.AddTicket(Ticket));
            Assert.True(repository.AddTicket("VWXYZ-12345-FGHIJ-67890-KLMNO"));
            // Adding the ticket again in lower case still returns true, yet the list checked below
            // holds it once, so tickets are matched without regard to case.
            Assert.True(repository.AddTicket(Ticket.ToLowerInvariant()));
            Assert.True(repository.RemoveTicket("VWXYZ-12345-FGHIJ-67890-KLMNO"));
            Assert.Equal(new[] { Ticket }, repository.Tickets);
            // The repository writes its tickets as Ticket elements of LicenseRepository.xml in the
            // configured folder.
            Assert.Equal(new[] { Ticket }, XDocument.Load(Path.Combine(stFolder, "LicenseRepository.xml")).Root.Elements("Ticket").Select(e => e.Value));
            // A ticket with only two of the five groups throws a plain Exception rather than
            // returning false.
            Assert.Equal("Invalid TicketId.", Assert.Throws<Exception>(() => repository.AddTicket("ABCDE-12345")).Message);
        }
        finally
        {
            // Removing the settings folder keeps RepositoryLocations.ini from steering the
            // repository in the next test, which runs without settings.
            Directory.Delete(stSettings, true);
            Directory.Delete(stFolder, true);
        }
    }

    [Fact]
    public void RepositoryWithoutSettingsStoresTicketsAtTheInitializedPath()
    {
        var stFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        try
        {
            var repository = Create<ILicenseRepository>("{8E9708A1-9E3E-4AF4-AA0F-C123090391AA}");
            // With no settings file, the path given to Initialize is the file that holds the
            // tickets.
            repository.Initialize(stFile);
            Assert.True(repository.AddTicket(Ticket));
            Assert.Equal(new[] { Ticket }, repository.Tickets);
        }
        finally
        {
            File.Delete(stFile);
        }
    }

    [Fact]
    public void ActivationIsRefusedByTheLicenseServer()
    {
        var performer = Create<ILicenseActivationPerformer>("{7F313A53-17A3-4F7F-A62A-E1F756523F38}");
        using (var server = new LicenseGatewayServer())
        {
            // The device has a dongle, so the performer reaches the local gateway server, and that
            // server's refusal text becomes the exception message.
            var ex = Assert.Throws<Exception>(() => performer.ActivateLicense(new Device(new Version(3, 5, 19, 0), "1234567", true), Ticket, server.Url));
            Assert.Equal(LicenseGatewayServer.Refusal(Ticket), ex.Message);
        }
    }

    [Fact]
    public void LicenseOnNoDongleIsRequiredButMissing()
    {
        var required = new RequiredLicenseInfo(5000304, new List<uint> { 6000437 }, 42, "Motion", "Motion control", "PELTELOR", "http://127.0.0.1:9", "licenses@localhost");
        // Read returns the very object it is given and sets its state. With no dongle holding the
        // license the state is Missing, and ToString names the product, its description and its
        // vendor.
        var info = LicenseInfoReader.Read(required);
        Assert.Same(required, info);
        Assert.Equal(PELTELOR.ElreVia.CodeMeter.LicenseState.Missing, info.State);
        Assert.Contains("'Motion' (Motion control) of PELTELOR is required", info.ToString());
    }

    [Fact]
    public void ActivationWithoutContainerStopsBeforeTheLicenseServer()
    {
        var performer = Create<ILicenseActivationPerformer>("{7F313A53-17A3-4F7F-A62A-E1F756523F38}");
        // Without a dongle the activation fails with InvalidOperationException before any request
        // is made, so the closed local port in the address is never contacted.
        var ex = Assert.Throws<InvalidOperationException>(() => performer.ActivateLicense(new Device(new Version(3, 5, 19, 0), "1234567", false), Ticket, "http://127.0.0.1:9"));
        Assert.Equal("No dongle found.", ex.Message);
    }

    [Fact]
    public void UpdateFileTheDeviceRefusesIsNotReportedAsInstalled()
    {
        var stFile = Path.GetTempFileName();
        // GetTempFileName creates an empty file, which the device refuses, so InstallUpdateFile
        // returns false.
        try { Assert.False(new DeviceLicenseContainer(new DongleItem(), new Device(new Version(3, 5, 19, 0), "1234567", true)).InstallUpdateFile(stFile)); }
        finally { File.Delete(stFile); }
    }

    [Fact]
    public void PasswordPolicyIsReadAndWrittenThroughTheDeviceAndShownInItsDialog()
    {
        var device = new Device(new Version(3, 5, 19, 0), "1234567", false);
        var service = Create<IRuntimePasswordPolicyService>("{F1361FDC-4460-4A44-BED6-72B3A9CDCB58}");
        service.Initialize(device);
        var policy = (RuntimePasswordPolicy)service.ReadPasswordPolicySettings();
        policy.PasswordPolicyActive = true;
        policy.PasswordLength = 12;
        policy.LoginLockScope = "Device";
        // The values set here are written to the device, and a second read must return them
        // unchanged.
        Assert.True(service.WritePasswordPolicySettings(policy));

        var read = (RuntimePasswordPolicy)service.ReadPasswordPolicySettings();
        Assert.Equal((true, 12, "Device"), (read.PasswordPolicyActive, read.PasswordLength, read.LoginLockScope));
        using (var dialog = new PasswordPolicyDialog(read))
        {
            // DoEvents lets the shown dialog load and fill its controls before the settings are
            // taken back from it.
            dialog.Show();
            Application.DoEvents();
            Assert.Same(read, dialog.GetPasswordPolicySettings());
            // The dialog wrote its controls back: they held the device's values.
            Assert.Equal((true, 12, "Device"), (read.PasswordPolicyActive, read.PasswordLength, read.LoginLockScope));
        }
    }

    [Fact]
    public void PasswordPolicyOfAnOldRuntimeIsNotRead()
    {
        var service = Create<IRuntimePasswordPolicyService>("{F1361FDC-4460-4A44-BED6-72B3A9CDCB58}");
        // A runtime of 3.5.15 gives no policy at all, while the 3.5.19 runtime in the previous
        // test gives one.
        service.Initialize(new Device(new Version(3, 5, 15, 0), "1234567", false));
        Assert.Null(service.ReadPasswordPolicySettings());
    }

    [Fact]
    public void UpdateLicensesWizardOpensOnItsFirstPage()
    {
        using (var wizard = new UpdateLicensesWizardDialog())
        {
            wizard.Initialize(new Dictionary<ILicenseContainer, IEnumerable<ILicenseInfo>>(), "http://127.0.0.1:9", new uint[0], null);
            wizard.Show();
            Application.DoEvents();
            var control = wizard.Controls.OfType<WizardControl>().Single();
            // With no containers the wizard shows only its first page, and the other five pages
            // are hidden.
            Assert.Equal(0, control.SelectedIndex);
            Assert.True(control.WizardPages[0].Visible);
            Assert.Equal(new[] { false, false, false, false, false }, control.WizardPages.Skip(1).Select(p => p.Visible));
        }
    }

    [Fact]
    public void UpdateLicensesWizardInstallsOnTheFirstContainerWhichRefusesTheFile()
    {
        var container = new DeviceLicenseContainer(new DongleItem(), new Device(new Version(3, 5, 19, 0), "1234567", true));
        // Console.Error is kept so it can be restored after the wizard's error output has been
        // caught in the StringWriter.
        var (stFile, error, oldError) = (Path.GetTempFileName(), new StringWriter(), Console.Error);
        using (var wizard = new UpdateLicensesWizardDialog())
        {
            wizard.Initialize(new Dictionary<ILicenseContainer, IEnumerable<ILicenseInfo>> { { container, new ILicenseInfo[0] } }, null, new uint[0], null);
            wizard.Show();
            Application.DoEvents();
            Control Find(string stName) => wizard.Controls.Find(stName, true).Single();
            // Searches the control tree depth first and returns the first button with the given
            // text, or null when there is none.
            Button Button(Control c, string stText) => c is Button b && b.Text == stText ? b : c.Controls.Cast<Control>().Select(x => Button(x, stText)).FirstOrDefault(x => x != null);
            ((RadioButton)Find("_installLicenseRadioButton")).Checked = true;
            Button(wizard, "Next >").PerformClick();
            Find("_installLicenseTextBox").Text = stFile;
            Console.SetError(error);
            try { Button(wizard, "Finish").PerformClick(); }
            finally { Console.SetError(oldError); File.Delete(stFile); }
        }
        // The refusal is reported as an error line on Console.Error, not as an exception.
        Assert.StartsWith("Error: The license could not be installed on", error.ToString());
    }
}
