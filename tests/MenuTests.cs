/*
 * Tests the tray's other menu items: opening the log, uninstalling after a Yes/No question, and
 * exiting through the program's entry point. Work that the program starts without waiting for,
 * such as showing the log or removing the folder, is checked by polling with Harness.WaitFor. The
 * Exit test runs Main itself, which blocks in its message loop, so a timer started beforehand
 * clicks Exit from inside that loop. ExitItemOfNewestTray finds that tray by reading a private
 * list in Mono's ToolStripManager.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using VirtualDisplayTrayApp;
using Xunit;

namespace VirtualDisplayTray.Tests
{
    public class MenuTests
    {
        [Fact]
        public void OpenLogFileCreatesAMissingLogAndShowsItInNotepad()
        {
            Harness.OnSta(() =>
            {
                Harness.NewMachine();
                TrayAppContext tray = new TrayAppContext();
                string log = Path.Combine(Harness.InstallDir, "VirtualDisplayTray.log");
                string shown = Harness.State("notepad.shown");
                // The log is deleted first so the menu item has to create it before it can be
                // shown.
                File.Delete(log);

                Harness.MenuItem(tray, "Open log file").PerformClick();
                // The record of the shown file holds the path on one line followed by the file's
                // contents; for an empty log that is just the path and a newline.
                Assert.True(Harness.WaitFor(() => File.Exists(shown) && File.ReadAllText(shown) == log + "\n"));
                Assert.Equal("", File.ReadAllText(log));

                // The old record is removed so that the second wait can succeed only on what the
                // second click writes.
                File.Delete(shown);
                File.WriteAllText(log, "a logged line\n");
                Harness.MenuItem(tray, "Open log file").PerformClick();
                Assert.True(Harness.WaitFor(() => File.Exists(shown) && File.ReadAllText(shown) == log + "\na logged line\n"));
            });
        }

        [Fact]
        public void UninstallAnsweredNoChangesNothingAndYesRemovesDisplayTaskAndFolder()
        {
            Harness.OnSta(() =>
            {
                Harness.NewMachine();
                TrayAppContext tray = new TrayAppContext();
                Harness.MenuItem(tray, "Enable").PerformClick();
                bool exited = false;
                // ThreadExit is raised when the context ends its thread, so the flag shows whether
                // the tray has shut down.
                tray.ThreadExit += (s, e) => exited = true;
                NotifyIcon icon = Harness.Field<NotifyIcon>(tray, "notifyIcon");

                // Answering No must leave the tray, device, task and files exactly as they were.
                List<string> dialogs = Harness.AnswerNextDialog(DialogResult.No);
                Harness.MenuItem(tray, "Uninstall completely").PerformClick();

                Assert.Equal(new[] { "Uninstall Virtual Display Tray: Yes No" }, dialogs);
                Assert.False(exited);
                Assert.True(icon.Visible);
                Assert.Equal(1, IddDeviceInstaller.CountDevices());
                Assert.True(File.Exists(Harness.State("tasks/VirtualDisplayTray")));
                // The pause gives any delayed folder removal time to happen, so a DLL still
                // present afterwards shows that No started nothing.
                Thread.Sleep(1500);
                Assert.True(File.Exists(Path.Combine(Harness.InstallDir, "IddSampleDriver.dll")));

                Harness.AnswerNextDialog(DialogResult.Yes);
                Harness.MenuItem(tray, "Uninstall completely").PerformClick();

                Assert.True(exited);
                Assert.False(icon.Visible);
                Assert.Equal(0, IddDeviceInstaller.CountDevices());
                Assert.Empty(Directory.GetDirectories(Harness.State("driverstore")));
                Assert.False(File.Exists(Harness.State("tasks/VirtualDisplayTray")));
                Assert.Empty(Directory.GetFiles(Harness.State("certstore/root")));
                Assert.Empty(Directory.GetFiles(Harness.State("certstore/TrustedPublisher")));
                // The folder still exists right after the click and disappears only later, so its
                // removal runs after the click returns.
                Assert.True(Directory.Exists(Harness.InstallDir));
                Assert.True(Harness.WaitFor(() => !Directory.Exists(Harness.InstallDir)));
            });
        }

        [Fact]
        public void ExitKeepsTheInstallAndReleasesTheSingleInstanceMutex()
        {
            Harness.OnSta(() =>
            {
                Harness.NewMachine();
                // Clicks "Exit (keep installed)" from inside the message loop that Main runs.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                timer.Interval = 200;
                timer.Tick += (s, e) => { timer.Stop(); ExitItemOfNewestTray().PerformClick(); };
                timer.Start();
                // Main is invoked with no arguments and returns once the Exit click ends its
                // message loop.
                typeof(TrayAppContext).Assembly.EntryPoint.Invoke(null, null);

                Assert.Contains("Tray ready. Initial state: off", Harness.LogText);
                Assert.True(File.Exists(Path.Combine(Harness.InstallDir, "IddSampleDriver.dll")));
                Assert.True(File.Exists(Harness.State("tasks/VirtualDisplayTray")));
                bool createdNew;
                // createdNew is true only when no handle to this name is left open, which proves
                // Main let go of its single-instance mutex.
                using (Mutex next = new Mutex(true, @"Global\VirtualDisplayTray_SingleInstance", out createdNew))
                {
                    Assert.True(createdNew);
                    // The mutex is released before it is disposed so that it is not left abandoned
                    // for later tests.
                    next.ReleaseMutex();
                }
            });
        }

        /// <summary>
        /// Main keeps its tray to itself; Mono's ToolStripManager lists every tool strip made, so
        /// the newest tray menu is the last one there.
        /// </summary>
        private static ToolStripItem ExitItemOfNewestTray()
        {
            // Each entry is a weak reference, so a target may already have been collected.
            List<System.WeakReference> strips = (List<System.WeakReference>)typeof(ToolStripManager)
                .GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Earlier tests' trays also have Exit items, and the list is in creation order, so
            // Last picks the menu of the tray Main has just built.
            return strips.Select(w => w.Target as ContextMenuStrip).Where(m => m != null)
                .SelectMany(m => m.Items.Cast<ToolStripItem>()).Last(i => i.Text == "Exit (keep installed)");
        }
    }
}
