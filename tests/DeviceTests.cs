/*
 * Tests that clicking the tray's toggle menu item adds, skips or removes virtual display devices
 * and their driver packages, and handles failures. Each test runs on the shared UI thread through
 * Harness.OnSta and calls NewMachine before building a TrayAppContext, so the tray's first-run
 * setup lands in fresh folders. It clicks menu items found by the start of their text. It then
 * checks IddDeviceInstaller.CountDevices, the driver store folder under STUBS_STATE, the log text,
 * and the tray's private state, icon and toggle text, which are read by reflection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VirtualDisplayTrayApp;
using Xunit;

namespace VirtualDisplayTray.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// The driver store as pnputil.exe /enum-drivers lists it: "published=original" names.
        /// </summary>
        private static string StoredPackages()
        {
            // Before any package is published the store folder may not exist, and returning ""
            // makes that compare equal to a store that was emptied.
            if (!Directory.Exists(Harness.State("driverstore"))) return "";
            // Folders are sorted so the result does not depend on listing order, and Single throws
            // unless each package folder holds exactly one file; for example
            // driverstore/oem0.inf/IddSampleDriver.inf gives "oem0.inf=IddSampleDriver.inf".
            return string.Join(" ", Directory.GetDirectories(Harness.State("driverstore")).OrderBy(p => p)
                .Select(p => Path.GetFileName(p) + "=" + Path.GetFileName(Directory.GetFiles(p).Single())));
        }

        /// <summary>
        /// The three private fields must agree after every change, so they are checked together
        /// rather than one at a time.
        /// </summary>
        private static void AssertState(TrayAppContext tray, string state, string icon, string toggleText)
        {
            Assert.Equal(state, Harness.Field<string>(tray, "state"));
            // Assert.Same compares references, so the notify icon must show the very Icon object
            // kept in the named field, not an equal copy.
            Assert.Same(Harness.Field<System.Drawing.Icon>(tray, icon), Harness.Field<NotifyIcon>(tray, "notifyIcon").Icon);
            Assert.Equal(toggleText, Harness.Field<ToolStripMenuItem>(tray, "toggleItem").Text);
        }

        [Fact]
        public void ToggleWhileOffEnablesOneDevice()
        {
            Harness.OnSta(() =>
            {
                Harness.NewMachine();
                TrayAppContext tray = new TrayAppContext();
                AssertState(tray, "off", "iconOff", "Enable virtual display");

                Harness.MenuItem(tray, "Enable").PerformClick();

                Assert.Equal(1, IddDeviceInstaller.CountDevices());
                // The first package published on a fresh machine is expected to get the name
                // oem0.inf.
                Assert.Equal("oem0.inf=IddSampleDriver.inf", StoredPackages());
                AssertState(tray, "on", "iconOn", "Disable virtual display");
            });
        }

        [Fact]
        public void EnableAddsNoSecondDeviceWhenOneAppeared()
        {
            Harness.OnSta(() =>
            {
                Harness.NewMachine();
                TrayAppContext tray = new TrayAppContext();
                // The device is added directly after the tray was built, so the tray still shows
                // off and the click has to find the existing device instead of creating a second
                // one.
                IddDeviceInstaller.InstallDevice(Path.Combine(Harness.InstallDir, "IddSampleDriver.inf"));

                Harness.MenuItem(tray, "Enable").PerformClick();

                Assert.Equal(1, IddDeviceInstaller.CountDevices());
                Assert.Contains("1 device(s) already present - skipping duplicate create", Harness.LogText);
                AssertState(tray, "on", "iconOn", "Disable virtual display");
            });
        }

        [Fact]
        public void ToggleWhileOnRemovesDeviceAndItsPackageOnly()
        {
            Harness.OnSta(() =>
            {
                Harness.NewMachine();
                TrayAppContext tray = new TrayAppContext();
                Harness.MenuItem(tray, "Enable").PerformClick();
                // An unrelated package, oem1.inf holding another driver's INF, checks that
                // disabling deletes only the package it published.
                Directory.CreateDirectory(Harness.State("driverstore/oem1.inf"));
                File.WriteAllText(Harness.State("driverstore/oem1.inf/otherdriver.inf"), "[Version]");

                Harness.MenuItem(tray, "Disable").PerformClick();

                Assert.Equal(0, IddDeviceInstaller.CountDevices());
                Assert.Equal("oem1.inf=otherdriver.inf", StoredPackages());
                Assert.Contains("pnputil.exe /delete-driver oem0.inf /uninstall /force => exit code 0", Harness.LogText);
                AssertState(tray, "off", "iconOff", "Enable virtual display");
            });
        }

        [Fact]
        public void ToggleWhileDuplicateRemovesAllDevices()
        {
            Harness.OnSta(() =>
            {
                Harness.NewMachine();
                // This first tray only performs first-run setup, which unpacks the INF into
                // InstallDir for the two installs below, and is then dropped.
                new TrayAppContext();
                string inf = Path.Combine(Harness.InstallDir, "IddSampleDriver.inf");
                IddDeviceInstaller.InstallDevice(inf);
                IddDeviceInstaller.InstallDevice(inf);

                // A tray built after two devices exist starts in the duplicate state, with the
                // count shown in the menu text.
                TrayAppContext tray = new TrayAppContext();
                AssertState(tray, "duplicate", "iconBusy", "Fix duplicate displays (2 found)");
                // The item text ends with the count, so matching by prefix finds it whatever that
                // count is.
                Harness.MenuItem(tray, "Fix duplicate displays").PerformClick();

                Assert.Equal(0, IddDeviceInstaller.CountDevices());
                Assert.Equal("", StoredPackages());
                Assert.StartsWith("Removed the duplicate displays", Harness.Field<NotifyIcon>(tray, "notifyIcon").BalloonTipText);
                AssertState(tray, "off", "iconOff", "Enable virtual display");
            });
        }

        [Fact]
        public void FailedEnableIsLoggedAndShown()
        {
            Harness.OnSta(() =>
            {
                Harness.NewMachine();
                TrayAppContext tray = new TrayAppContext();
                // Deleting the unpacked INF after setup makes the driver install step of the
                // enable fail.
                File.Delete(Path.Combine(Harness.InstallDir, "IddSampleDriver.inf"));
                // The error box is modal and blocks PerformClick until it closes, so the answering
                // timer must be started before the click.
                List<string> dialogs = Harness.AnswerNextDialog(DialogResult.OK);

                Harness.MenuItem(tray, "Enable").PerformClick();

                // A dialog is recorded as its caption followed by its button texts, so this
                // expects exactly one box with a single OK button.
                Assert.Equal(new[] { "Virtual Display Tray: OK" }, dialogs);
                Assert.Contains("ENABLE FAILED: System.Exception: UpdateDriverForPlugAndPlayDevices failed (Win32 error 2)", Harness.LogText);
                Assert.StartsWith("Failed to enable", Harness.Field<NotifyIcon>(tray, "notifyIcon").BalloonTipText);
                // The device registered before the driver install failed is removed again.
                Assert.Equal(0, IddDeviceInstaller.CountDevices());
                AssertState(tray, "off", "iconOff", "Enable virtual display");
            });
        }
    }
}
