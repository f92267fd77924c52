/*
 * Tests what happens when the tray starts: on a fresh machine it unpacks its embedded DriverFiles
 * resources and a copy of its own executable into InstallDir, adds the certificate to the root and
 * TrustedPublisher stores, and registers a logon task. A later start repeats none of this, and a
 * setup failure is shown and logged while the tray still starts. Each result is checked through
 * files under STUBS_STATE and through the log. A second start while the single-instance mutex is
 * held must only show a dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using VirtualDisplayTrayApp;
using Xunit;

namespace VirtualDisplayTray.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstStartUnpacksTrustsCertificateAndRegistersTask()
        {
            Harness.OnSta(() =>
            {
                Harness.NewMachine();
                TrayAppContext tray = new TrayAppContext();

                Assert.StartsWith("Installed.", Harness.Field<NotifyIcon>(tray, "notifyIcon").BalloonTipText);
                string dir = Harness.InstallDir;
                Assembly exe = typeof(TrayAppContext).Assembly;
                foreach (string name in new[] { "IddSampleDriver.inf", "IddSampleDriver.dll", "iddsampledriver.cat", "Virtual_Display_Driver.cer", "option.txt" })
                {
                    // Each embedded resource is named "DriverFiles." plus the file name, and the
                    // unpacked file must match its text exactly.
                    using (StreamReader resource = new StreamReader(exe.GetManifestResourceStream("DriverFiles." + name)))
                    {
                        Assert.Equal(resource.ReadToEnd(), File.ReadAllText(Path.Combine(dir, name)));
                    }
                }
                // The running assembly must be copied byte for byte as VirtualDisplayTray.exe,
                // which is the program the task starts.
                Assert.Equal(File.ReadAllBytes(exe.Location), File.ReadAllBytes(Path.Combine(dir, "VirtualDisplayTray.exe")));
                Assert.True(File.Exists(Harness.State("certstore/root/Virtual_Display_Driver.cer")));
                Assert.True(File.Exists(Harness.State("certstore/TrustedPublisher/Virtual_Display_Driver.cer")));
                // The task record holds one line each for the program to run, the logon trigger
                // and the highest run level.
                Assert.Equal("TR=\"" + Path.Combine(dir, "VirtualDisplayTray.exe") + "\"\nSC=ONLOGON\nRL=HIGHEST\n",
                    File.ReadAllText(Harness.State("tasks/VirtualDisplayTray")));

                string log = Harness.LogText;
                string cer = Path.Combine(dir, "Virtual_Display_Driver.cer");
                Assert.Contains("certutil.exe -addstore -f root \"" + cer + "\" => exit code 0", log);
                Assert.Contains("certutil.exe -addstore -f TrustedPublisher \"" + cer + "\" => exit code 0", log);
                Assert.Contains("/SC ONLOGON /RL HIGHEST /F => exit code 0", log);
                Assert.Contains("Tray ready. Initial state: off", log);
            });
        }

        [Fact]
        public void SecondStartRepeatsNoSetup()
        {
            Harness.OnSta(() =>
            {
                Harness.NewMachine();
                new TrayAppContext();
                // Deleting the task and editing option.txt make any repeated setup visible, since
                // setup would register the task again or overwrite the file.
                File.Delete(Harness.State("tasks/VirtualDisplayTray"));
                File.WriteAllText(Path.Combine(Harness.InstallDir, "option.txt"), "edited");

                new TrayAppContext();

                // The log keeps every start, so only the text after the last start marker is
                // checked.
                string secondStart = Harness.LogText.Substring(Harness.LogText.LastIndexOf("Starting VirtualDisplayTray.exe"));
                Assert.DoesNotContain("First run detected", secondStart);
                Assert.DoesNotContain("certutil", secondStart);
                Assert.DoesNotContain("schtasks", secondStart);
                Assert.Contains("Tray ready. Initial state: off", secondStart);
                Assert.False(File.Exists(Harness.State("tasks/VirtualDisplayTray")));
                Assert.Equal("edited", File.ReadAllText(Path.Combine(Harness.InstallDir, "option.txt")));
            });
        }

        [Fact]
        public void SetupFailureIsShownAndLoggedAndTrayStillStarts()
        {
            Harness.OnSta(() =>
            {
                Harness.NewMachine();
                // A folder where the INF goes makes its extraction fail.
                Directory.CreateDirectory(Path.Combine(Harness.InstallDir, "IddSampleDriver.inf"));
                List<string> dialogs = Harness.AnswerNextDialog(DialogResult.OK);

                new TrayAppContext();

                Assert.Equal(new[] { "Virtual Display Tray: OK" }, dialogs);
                Assert.Contains("First-run setup FAILED", Harness.LogText);
                Assert.Contains("Tray ready. Initial state: off", Harness.LogText);
            });
        }

        [Fact]
        public void SecondInstanceShowsAlreadyRunningAndStartsNoTray()
        {
            // Environment variables are shared by the whole process, so setting them on this
            // thread also affects Main on the UI thread.
            Harness.NewMachine();
            bool createdNew;
            // Held on the test's own thread: Main runs on the tests' UI thread, as a second start.
            using (Mutex running = new Mutex(true, @"Global\VirtualDisplayTray_SingleInstance", out createdNew))
            {
                List<string> dialogs = null;
                Harness.OnSta(() =>
                {
                    dialogs = Harness.AnswerNextDialog(DialogResult.OK);
                    // With the mutex already held, Main is expected to show its dialog and return
                    // without running a tray.
                    typeof(TrayAppContext).Assembly.EntryPoint.Invoke(null, null);
                });

                Assert.Equal(new[] { "Virtual Display Tray: OK" }, dialogs);
                // The install folder is still missing, which shows that no first-run setup ran.
                Assert.False(Directory.Exists(Harness.InstallDir));
                // A mutex can only be released by the thread that owns it, which is why it is
                // released here on the test's thread.
                running.ReleaseMutex();
            }
        }
    }
}
