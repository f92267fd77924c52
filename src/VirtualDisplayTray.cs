/*
 * Turns a software display device on and off from the Windows tray by creating or removing a
 * root-enumerated device with the IddSampleDriver hardware ID. Program keeps to one instance
 * through a named mutex and runs TrayAppContext. On first run, TrayAppContext unpacks embedded
 * driver files into a ProgramData folder, trusts the bundled certificate and registers a logon
 * task. It then shows a tray icon whose colour and menu follow the number of matching devices.
 * Each click either enables (IddDeviceInstaller.InstallDevice) or disables (RemoveAllDevices plus
 * pnputil package deletion), then recounts devices through UpdateTrayState. IddDeviceInstaller
 * wraps SetupAPI and newdev calls over the display device class, and all steps and tool output go
 * to a log file in the install folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace VirtualDisplayTrayApp
{
    /// <summary>
    /// Entry point that guards against a second running copy before starting the tray context.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// WinForms controls and the message loop need a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            bool createdNew;
            // The Global prefix puts the mutex in the machine-wide namespace, so a copy started in
            // another session also sees it; createdNew is false when another process already
            // created it.
            using (Mutex mutex = new Mutex(true, @"Global\VirtualDisplayTray_SingleInstance", out createdNew))
            {
                if (!createdNew)
                {
                    // The second copy only informs the user and exits without touching the tray or
                    // the driver.
                    MessageBox.Show("Virtual Display Tray is already running (check your system tray).",
                        "Virtual Display Tray", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (TrayAppContext ctx = new TrayAppContext())
                {
                    // Blocks until ExitThread is called from the Exit or Uninstall menu items.
                    Application.Run(ctx);
                }
                // Released only after the message loop has ended, so the name stays taken for the
                // whole session.
                mutex.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Owns the tray icon and every user action: setup, toggling the device, opening the log,
    /// exiting and uninstalling, all on the UI thread.
    /// </summary>
    internal sealed class TrayAppContext : ApplicationContext
    {
        /// <summary>
        /// The same name is used to create the logon task in EnsureUnpacked and to delete it in
        /// UninstallApp, so the two must match.
        /// </summary>
        private readonly string taskName = "VirtualDisplayTray";
        private readonly string installDir;
        private readonly string logPath;
        private readonly string infPath;
        private readonly string installedExePath;

        /// <summary>
        /// Set by EnsureUnpacked and read once in the constructor to decide whether to show the
        /// welcome balloon.
        /// </summary>
        private bool isFirstRun;

        private NotifyIcon notifyIcon;
        private ToolStripMenuItem toggleItem;
        private Icon iconOn;
        private Icon iconOff;
        private Icon iconBusy;
        /// <summary>
        /// Holds "unknown" until the first UpdateTrayState, then "on", "off" or "duplicate";
        /// InvokeToggle chooses enable or disable from this value.
        /// </summary>
        private string state = "unknown";

        public TrayAppContext()
        {
            // Falls back to the literal folder when the ProgramData variable is absent.
            installDir = Path.Combine(
                Environment.GetEnvironmentVariable("ProgramData") ?? @"C:\ProgramData",
                "VirtualDisplayTray");
            logPath = Path.Combine(installDir, "VirtualDisplayTray.log");
            infPath = Path.Combine(installDir, "IddSampleDriver.inf");
            installedExePath = Path.Combine(installDir, "VirtualDisplayTray.exe");

            Log("--------------------------------------------------");
            Log("Starting VirtualDisplayTray.exe");

            // A setup failure is shown and logged, but the constructor continues so the tray still
            // appears and the log can be opened.
            try { EnsureUnpacked(); }
            catch (Exception ex)
            {
                Log("First-run setup FAILED: " + ex);
                MessageBox.Show("Setup failed: " + ex.Message + "\n\nSee the log for details:\n" + logPath,
                    "Virtual Display Tray", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // BuildTrayIcon must run before UpdateTrayState, which writes to notifyIcon and
            // toggleItem without null checks; balloons requested earlier during setup are dropped
            // because notifyIcon is still null.
            BuildTrayIcon();
            UpdateTrayState();

            // The balloon is shown only when the driver DLL was absent at startup.
            if (isFirstRun)
            {
                ShowBalloon("Virtual Display Tray",
                    "Installed. Click the tray icon anytime to turn the virtual display on or off.",
                    ToolTipIcon.Info);
            }
            Log("Tray ready. Initial state: " + state);
        }

        // ============================================================
        // Logging
        // ============================================================
        private void Log(string message)
        {
            // Every failure is swallowed so that logging can never stop the caller; the folder is
            // created here because Log runs before EnsureUnpacked has created it.
            try
            {
                if (!Directory.Exists(installDir)) Directory.CreateDirectory(installDir);
                // Each entry is one line with a local timestamp, for example "[2024-01-02
                // 03:04:05] Starting ...".
                string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + message + Environment.NewLine;
                File.AppendAllText(logPath, line);
            }
            catch { }
        }

        // ============================================================
        // First-run setup
        // ============================================================
        private void EnsureUnpacked()
        {
            // First run is decided solely by whether the driver DLL exists; the other files are
            // not checked.
            string dllPath = Path.Combine(installDir, "IddSampleDriver.dll");
            isFirstRun = !File.Exists(dllPath);
            if (!isFirstRun) return;

            Log("First run detected - unpacking driver files...");

            if (!Directory.Exists(installDir)) Directory.CreateDirectory(installDir);

            // ExtractResource throws when a resource is missing, which aborts the remaining steps;
            // because the INF comes before the DLL, a failure on the INF leaves no DLL and the
            // next start retries setup.
            ExtractResource("DriverFiles.IddSampleDriver.inf", infPath);
            ExtractResource("DriverFiles.IddSampleDriver.dll", dllPath);
            ExtractResource("DriverFiles.iddsampledriver.cat", Path.Combine(installDir, "iddsampledriver.cat"));
            string certPath = Path.Combine(installDir, "Virtual_Display_Driver.cer");
            ExtractResource("DriverFiles.Virtual_Display_Driver.cer", certPath);
            ExtractResource("DriverFiles.option.txt", Path.Combine(installDir, "option.txt"));

            try
            {
                // Copies the running executable into the install folder so the logon task has a
                // fixed path; the copy is skipped when both full paths match case-insensitively.
                string currentExe = Assembly.GetExecutingAssembly().Location;
                if (!string.Equals(Path.GetFullPath(currentExe), Path.GetFullPath(installedExePath), StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(currentExe, installedExePath, overwrite: true);
                }
            }
            catch (Exception ex) { Log("Could not copy exe into install dir: " + ex.Message); }

            Log("Trusting driver certificate...");
            // Adds the bundled certificate to the root and TrustedPublisher machine stores; -f
            // forces the add, and exit codes are only logged.
            RunHidden("certutil.exe", "-addstore -f root \"" + certPath + "\"");
            RunHidden("certutil.exe", "-addstore -f TrustedPublisher \"" + certPath + "\"");

            Log("Registering logon scheduled task...");
            try
            {
                // Falls back to the current location when the copy did not produce the installed
                // executable.
                string exeToRun = File.Exists(installedExePath) ? installedExePath : Assembly.GetExecutingAssembly().Location;
                // The escaped quotes inside /TR keep a path with spaces as one command; ONLOGON
                // with HIGHEST runs the app elevated at each logon, and /F overwrites an existing
                // task of the same name.
                RunHidden("schtasks.exe",
                    "/Create /TN \"" + taskName + "\" /TR \"\\\"" + exeToRun + "\\\"\" /SC ONLOGON /RL HIGHEST /F");
            }
            catch (Exception ex) { Log("Scheduled task registration failed: " + ex.Message); }
        }

        /// <summary>
        /// Writes one embedded resource to disk, overwriting any existing file; the name must match
        /// the manifest resource name exactly.
        /// </summary>
        private static void ExtractResource(string resourceName, string destPath)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // GetManifestResourceStream returns null for an unknown name, which is turned into an
            // exception here.
            using (Stream src = asm.GetManifestResourceStream(resourceName))
            {
                if (src == null) throw new Exception("Embedded resource not found: " + resourceName);
                using (FileStream dst = File.Create(destPath)) src.CopyTo(dst);
            }
        }

        /// <summary>
        /// Runs a tool with no window, logs its non-empty output and exit code, and returns that
        /// code, or -1 when the process could not be started.
        /// </summary>
        private int RunHidden(string exe, string args)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;

                using (Process p = Process.Start(psi))
                {
                    // Standard output is read to the end before standard error, and both before
                    // WaitForExit, so the exit code is read only after the streams have closed.
                    string stdout = p.StandardOutput.ReadToEnd();
                    string stderr = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    if (!string.IsNullOrEmpty(stdout.Trim())) Log(exe + " stdout: " + stdout.Trim());
                    if (!string.IsNullOrEmpty(stderr.Trim())) Log(exe + " stderr: " + stderr.Trim());
                    Log(exe + " " + args + " => exit code " + p.ExitCode);
                    return p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Log("Failed to run " + exe + ": " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Runs a tool hidden and returns its standard output for parsing; an empty string on
        /// failure lets RemoveDriverPackage find nothing and delete nothing.
        /// </summary>
        private string RunHiddenCaptureOutput(string exe, string args)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;

                using (Process p = Process.Start(psi))
                {
                    string stdout = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return stdout;
                }
            }
            catch (Exception ex)
            {
                Log("Failed to run " + exe + ": " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Finds every driver-store package whose original INF name is iddsampledriver.inf by
        /// parsing the text listing from pnputil, then deletes each one.
        /// </summary>
        private void RemoveDriverPackage()
        {
            try
            {
                string output = RunHiddenCaptureOutput("pnputil.exe", "/enum-drivers");
                string currentOem = null;
                List<string> oemPackages = new List<string>();
                // The listing gives a Published Name line followed later by an Original Name line
                // for each package; the last oem name seen is paired with the next Original Name.
                // For example, "Published Name: oem42.inf" followed by "Original Name:
                // iddsampledriver.inf" adds oem42.inf.
                foreach (string rawLine in output.Split('\n'))
                {
                    // Splitting on '\n' leaves a trailing '\r' on each line, which would break the
                    // $ anchor on the Original Name pattern.
                    string line = rawLine.TrimEnd('\r');
                    Match publishedMatch = Regex.Match(line, @"^Published Name\s*:\s*(oem\d+\.inf)", RegexOptions.IgnoreCase);
                    if (publishedMatch.Success)
                    {
                        currentOem = publishedMatch.Groups[1].Value;
                        continue;
                    }
                    Match originalMatch = Regex.Match(line, @"^Original Name\s*:\s*(.+)$", RegexOptions.IgnoreCase);
                    // The name comparison is trimmed and lowercased, so different casings of the
                    // INF name still match.
                    if (originalMatch.Success && currentOem != null &&
                        originalMatch.Groups[1].Value.Trim().ToLowerInvariant() == "iddsampledriver.inf")
                    {
                        oemPackages.Add(currentOem);
                        // Clearing the remembered name stops one Published Name from pairing with
                        // a second Original Name.
                        currentOem = null;
                    }
                }
                foreach (string oem in oemPackages)
                {
                    Log("Removing driver package " + oem + " from driver store...");
                    // /uninstall also removes the package from devices that use it, and /force
                    // deletes it even while it is in use.
                    RunHidden("pnputil.exe", "/delete-driver " + oem + " /uninstall /force");
                }
            }
            catch (Exception ex) { Log("Driver package cleanup skipped: " + ex.Message); }
        }

        /// <summary>
        /// Creates one virtual display device unless a matching device already exists; it returns
        /// false only after an exception has been shown to the user.
        /// </summary>
        private bool EnableVirtualDisplay()
        {
            try
            {
                int devicesBefore = IddDeviceInstaller.CountDevices();
                // Any present device counts as enabled, so repeated clicks never create a second
                // copy.
                if (devicesBefore > 0)
                {
                    Log("Enable requested but " + devicesBefore + " device(s) already present - skipping duplicate create.");
                    ShowBalloon("Virtual Display Driver", "Virtual display is already enabled.", ToolTipIcon.Info);
                    return true;
                }

                Log("Installing device with INF: " + infPath);
                string result = IddDeviceInstaller.InstallDevice(infPath);
                Log("Install result: " + result);

                // The string compared here must match the value InstallDevice returns when a
                // reboot is needed.
                ShowBalloon("Virtual Display Driver",
                    result == "installed-reboot-required"
                        ? "Installed. A reboot may be required for it to appear."
                        : "Virtual display enabled.",
                    ToolTipIcon.Info);
                return true;
            }
            catch (Exception ex)
            {
                Log("ENABLE FAILED: " + ex);
                ShowBalloon("Virtual Display Driver", "Failed to enable: " + ex.Message, ToolTipIcon.Error);
                MessageBox.Show("Could not install the virtual display driver.\n\n" + ex.Message +
                                "\n\nSee the log for details:\n" + logPath,
                    "Virtual Display Tray", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Removes every matching device and then its driver packages; a failed device removal
        /// throws out of RemoveAllDevices before the packages are touched.
        /// </summary>
        private bool DisableVirtualDisplay()
        {
            try
            {
                Log("Removing device(s)...");
                // Zero removed devices is only logged; package removal and the success balloon
                // still follow.
                bool removed = IddDeviceInstaller.RemoveAllDevices() > 0;
                Log("Remove result: " + removed);

                RemoveDriverPackage();

                ShowBalloon("Virtual Display Driver", "Virtual display disabled.", ToolTipIcon.Info);
                return true;
            }
            catch (Exception ex)
            {
                Log("DISABLE FAILED: " + ex);
                ShowBalloon("Virtual Display Driver", "Failed to disable: " + ex.Message, ToolTipIcon.Error);
                MessageBox.Show("Could not remove the virtual display driver.\n\n" + ex.Message +
                                "\n\nSee the log for details:\n" + logPath,
                    "Virtual Display Tray", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        // ============================================================
        // Uninstall - remove driver, scheduled task, and files
        // ============================================================
        private void UninstallApp()
        {
            // Nothing is changed unless the user answers Yes.
            DialogResult answer = MessageBox.Show(
                "This will turn off the virtual display, remove the driver, and delete Virtual Display Tray completely (including its auto-start entry).\n\nContinue?",
                "Uninstall Virtual Display Tray", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (answer != DialogResult.Yes) return;

            Log("Uninstalling app completely...");

            try
            {
                // Devices are removed before the driver packages they depend on.
                if (IddDeviceInstaller.CountDevices() > 0)
                {
                    IddDeviceInstaller.RemoveAllDevices();
                }
                RemoveDriverPackage();

                // The certificate that first-run setup trusted is removed from both stores again,
                // found by its thumbprint.
                string thumbprint = new X509Certificate2(Path.Combine(installDir, "Virtual_Display_Driver.cer")).Thumbprint;
                RunHidden("certutil.exe", "-delstore root " + thumbprint);
                RunHidden("certutil.exe", "-delstore TrustedPublisher " + thumbprint);
            }
            catch (Exception ex) { Log("Uninstall device removal warning: " + ex.Message); }

            // Runs outside the try above, so the auto-start task is deleted even when device or
            // certificate removal failed.
            RunHidden("schtasks.exe", "/Delete /TN \"" + taskName + "\" /F");

            // The icon is hidden and disposed before exit so it does not linger in the tray.
            notifyIcon.Visible = false;
            notifyIcon.Dispose();

            try
            {
                // Quotes in the path are escaped because the path is placed inside quotes on the
                // cmd line.
                string safeDir = installDir.Replace("\"", "\\\"");
                // A detached cmd waits about a second and then deletes the install folder, giving
                // this process time to leave the message loop and release its files; it is not
                // awaited.
                ProcessStartInfo psi = new ProcessStartInfo(
                    "cmd.exe",
                    "/c timeout /t 1 /nobreak >nul & rmdir /s /q \"" + safeDir + "\"");
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                Process.Start(psi);
            }
            catch { }

            // Ends Application.Run, after which Main releases the mutex and the process exits.
            ExitThread();
        }

        // ============================================================
        // Tray icon
        // ============================================================
        private static Icon CreateDotIcon(Color color)
        {
            // Draws a 32×32 transparent image holding a filled circle with a 2-pixel margin and a
            // thin black outline, and turns it into an icon through an HICON.
            using (Bitmap bmp = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    using (SolidBrush br = new SolidBrush(color)) g.FillEllipse(br, 2, 2, 28, 28);
                    using (Pen pen = new Pen(Color.Black, 1.0f)) g.DrawEllipse(pen, 2, 2, 28, 28);
                }
                return Icon.FromHandle(bmp.GetHicon());
            }
        }

        /// <summary>
        /// Creates the three status icons (green for on, red for off, gold for busy or duplicate)
        /// and the tray menu; left click and the first menu item both go to InvokeToggle.
        /// </summary>
        private void BuildTrayIcon()
        {
            iconOn = CreateDotIcon(Color.LimeGreen);
            iconOff = CreateDotIcon(Color.Firebrick);
            iconBusy = CreateDotIcon(Color.Goldenrod);

            notifyIcon = new NotifyIcon();
            notifyIcon.Visible = true;

            ContextMenuStrip menu = new ContextMenuStrip();
            // Left empty here; UpdateTrayState sets its text from the device count.
            toggleItem = new ToolStripMenuItem("");
            toggleItem.Click += (s, e) => InvokeToggle();
            menu.Items.Add(toggleItem);

            ToolStripMenuItem logItem = new ToolStripMenuItem("Open log file");
            logItem.Click += (s, e) =>
            {
                // An empty log is created first so Notepad opens a file instead of asking to
                // create one.
                if (!File.Exists(logPath)) { Directory.CreateDirectory(installDir); File.Create(logPath).Dispose(); }
                Process.Start("notepad.exe", "\"" + logPath + "\"");
            };
            menu.Items.Add(logItem);

            menu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem uninstItem = new ToolStripMenuItem("Uninstall completely");
            uninstItem.Click += (s, e) => UninstallApp();
            menu.Items.Add(uninstItem);

            menu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem exitItem = new ToolStripMenuItem("Exit (keep installed)");
            // Exits without removing the device, the task or the files.
            exitItem.Click += (s, e) => { notifyIcon.Visible = false; notifyIcon.Dispose(); ExitThread(); };
            menu.Items.Add(exitItem);

            notifyIcon.ContextMenuStrip = menu;
            notifyIcon.MouseClick += (s, e) =>
            {
                // Only the left button toggles; the right button opens the context menu.
                if (e.Button == MouseButtons.Left) InvokeToggle();
            };
        }

        private void ShowBalloon(string title, string text, ToolTipIcon icon)
        {
            // Returns quietly when called before BuildTrayIcon, as happens during first-run setup.
            if (notifyIcon == null) return;
            notifyIcon.BalloonTipTitle = title;
            notifyIcon.BalloonTipText = text;
            notifyIcon.BalloonTipIcon = icon;
            // Asks for the balloon to stay for about four seconds.
            notifyIcon.ShowBalloonTip(4000);
        }

        /// <summary>
        /// Recounts matching devices and sets state, icon, tooltip and menu text from the result; a
        /// failed count leaves zero, which is shown as off.
        /// </summary>
        private void UpdateTrayState()
        {
            int deviceCount = 0;
            try { deviceCount = IddDeviceInstaller.CountDevices(); }
            catch (Exception ex) { Log("State check failed: " + ex.Message); }

            // More than one device is treated as a separate duplicate state with the busy icon,
            // whose click removes all copies.
            if (deviceCount > 1)
            {
                state = "duplicate";
                notifyIcon.Icon = iconBusy;
                // The tooltip is cut to 63 characters; with 3 devices the text is 46 characters
                // and stays whole, while the fixed texts below are shorter still.
                notifyIcon.Text = Truncate("Virtual Display: " + deviceCount + " copies found (click to fix)");
                toggleItem.Text = "Fix duplicate displays (" + deviceCount + " found)";
                Log("Duplicate devices detected: " + deviceCount);
            }
            else if (deviceCount == 1)
            {
                state = "on";
                notifyIcon.Icon = iconOn;
                notifyIcon.Text = "Virtual Display: ON (click to disable)";
                toggleItem.Text = "Disable virtual display";
            }
            else
            {
                state = "off";
                notifyIcon.Icon = iconOff;
                notifyIcon.Text = "Virtual Display: OFF (click to enable)";
                toggleItem.Text = "Enable virtual display";
            }
        }

        /// <summary>
        /// Returns the string unchanged up to 63 characters and otherwise its first 63.
        /// </summary>
        private static string Truncate(string s) { return s.Length <= 63 ? s : s.Substring(0, 63); }

        private void InvokeToggle()
        {
            // Shows the busy icon and pumps pending messages so the change is drawn before the
            // blocking install or removal runs on the UI thread.
            notifyIcon.Icon = iconBusy;
            notifyIcon.Text = "Virtual Display: working...";
            Application.DoEvents();

            // Duplicate is handled like on: every copy is removed, and the user clicks again to
            // create a single device.
            if (state == "on" || state == "duplicate")
            {
                bool wasDup = state == "duplicate";
                DisableVirtualDisplay();
                if (wasDup)
                {
                    ShowBalloon("Virtual Display Driver", "Removed the duplicate displays. Click again to turn the virtual display back on.", ToolTipIcon.Info);
                }
            }
            else
            {
                EnableVirtualDisplay();
            }
            // State is always refreshed from a fresh device count, not from the result of enable
            // or disable.
            UpdateTrayState();
        }
    }

    /// <summary>
    /// Static wrapper over SetupAPI and newdev that creates, counts and removes present
    /// display-class devices whose hardware ID contains HWID.
    /// </summary>
    internal static class IddDeviceInstaller
    {
        /// <summary>
        /// SetupAPI flag and function codes passed unchanged to the native calls below.
        /// </summary>
        private const int DIGCF_PRESENT = 0x00000002;
        private const int SPDRP_HARDWAREID = 0x00000001;
        private const int DIF_REGISTERDEVICE = 0x00000019;
        private const int DIF_REMOVE = 0x00000005;
        private const int DICD_GENERATE_ID = 0x00000001;
        private const int INSTALLFLAG_FORCE = 0x00000001;
        /// <summary>
        /// Caps RemoveAllDevices at 25 find-and-remove passes.
        /// </summary>
        private const int MaxRemoveAttempts = 25;

        /// <summary>
        /// Written as the device's hardware ID on install and matched case-insensitively as a
        /// substring when searching.
        /// </summary>
        private const string HWID = @"Root\IddSampleDriver";

        private static readonly Guid GUID_DEVCLASS_DISPLAY = new Guid("4D36E968-E325-11CE-BFC1-08002BE10318");

        /// <summary>
        /// Native device record; cbSize must be set to Marshal.SizeOf before each native call that
        /// fills it, as every use below does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public int DevInst;
            public IntPtr Reserved;
        }

        /// <summary>
        /// CharSet.Auto selects the wide-character entry points on Windows, so string arguments are
        /// passed as UTF-16.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr SetupDiCreateDeviceInfoList(ref Guid ClassGuid, IntPtr hwndParent);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid,
            IntPtr Enumerator, IntPtr hwndParent, int Flags);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiCreateDeviceInfo(IntPtr DeviceInfoSet, string DeviceName,
            ref Guid ClassGuid, string DeviceDescription, IntPtr hwndParent,
            int CreationFlags, ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiSetDeviceRegistryProperty(IntPtr DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData, int Property, byte[] PropertyBuffer, int PropertyBufferSize);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiCallClassInstaller(int InstallFunction,
            IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, int MemberIndex,
            ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData, int Property, out int PropertyRegDataType,
            byte[] PropertyBuffer, int PropertyBufferSize, out int RequiredSize);

        /// <summary>
        /// Installs the INF for every device whose hardware ID matches and reports whether a reboot
        /// is needed.
        /// </summary>
        [DllImport("newdev.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool UpdateDriverForPlugAndPlayDevices(IntPtr hwndParent,
            string HardwareId, string FullInfPath, int InstallFlags, out bool bRebootRequired);

        // ============================================================
        // Install
        // ============================================================
        public static string InstallDevice(string infPath)
        {
            // Builds a new root device in the display class, gives it the HWID, registers it, and
            // then installs the INF for it; it returns "installed" or "installed-reboot-required"
            // and throws with the Win32 error on any failed step.
            Guid classGuid = GUID_DEVCLASS_DISPLAY;
            IntPtr devInfoSet = SetupDiCreateDeviceInfoList(ref classGuid, IntPtr.Zero);
            // An invalid handle value (-1) as well as zero means the list could not be created.
            if (devInfoSet == IntPtr.Zero || devInfoSet == new IntPtr(-1))
                throw new Exception("SetupDiCreateDeviceInfoList failed (Win32 error " + Marshal.GetLastWin32Error() + ")");

            try
            {
                SP_DEVINFO_DATA data = new SP_DEVINFO_DATA();
                data.cbSize = Marshal.SizeOf(data);

                // DICD_GENERATE_ID lets SetupAPI derive a unique instance ID from the name
                // "Display".
                bool ok = SetupDiCreateDeviceInfo(devInfoSet, "Display", ref classGuid,
                    null, IntPtr.Zero, DICD_GENERATE_ID, ref data);
                if (!ok) throw new Exception("SetupDiCreateDeviceInfo failed (Win32 error " + Marshal.GetLastWin32Error() + ")");

                // The hardware ID property is a multi-string, so the value ends in two nulls: 20
                // characters plus 2 nulls is 22 UTF-16 units, or 44 bytes.
                byte[] hwidBytes = Encoding.Unicode.GetBytes(HWID + "\0\0");
                ok = SetupDiSetDeviceRegistryProperty(devInfoSet, ref data, SPDRP_HARDWAREID, hwidBytes, hwidBytes.Length);
                if (!ok) throw new Exception("SetupDiSetDeviceRegistryProperty failed (Win32 error " + Marshal.GetLastWin32Error() + ")");

                // Registering turns the in-memory record into a device that exists on the system,
                // and so one that later counts will find.
                ok = SetupDiCallClassInstaller(DIF_REGISTERDEVICE, devInfoSet, ref data);
                if (!ok) throw new Exception("SetupDiCallClassInstaller(REGISTERDEVICE) failed (Win32 error " + Marshal.GetLastWin32Error() + ")");

                bool reboot;
                // INSTALLFLAG_FORCE installs this INF even when the device already has a driver
                // that would otherwise be kept.
                ok = UpdateDriverForPlugAndPlayDevices(IntPtr.Zero, HWID, infPath, INSTALLFLAG_FORCE, out reboot);
                if (!ok)
                {
                    int error = Marshal.GetLastWin32Error();
                    // The device registered above is removed again, so a failed install leaves no
                    // device that later counts would take for an enabled display.
                    SetupDiCallClassInstaller(DIF_REMOVE, devInfoSet, ref data);
                    throw new Exception("UpdateDriverForPlugAndPlayDevices failed (Win32 error " + error + ")");
                }

                return reboot ? "installed-reboot-required" : "installed";
            }
            finally
            {
                // The list is destroyed on every path. The created device itself stays registered
                // unless the driver install failed.
                SetupDiDestroyDeviceInfoList(devInfoSet);
            }
        }

        /// <summary>
        /// Returns the first present display device whose IDs contain HWID; on success the caller
        /// owns the returned list handle and must destroy it, and on a miss the list is destroyed
        /// here and the handle set to zero.
        /// </summary>
        private static bool FindDevice(out IntPtr devInfoSetOut, out SP_DEVINFO_DATA dataOut)
        {
            Guid classGuid = GUID_DEVCLASS_DISPLAY;
            IntPtr devInfoSet = SetupDiGetClassDevs(ref classGuid, IntPtr.Zero, IntPtr.Zero, DIGCF_PRESENT);
            devInfoSetOut = devInfoSet;
            dataOut = new SP_DEVINFO_DATA();

            // When the list cannot be opened, false is returned with the invalid handle still in
            // the out value.
            if (devInfoSet == IntPtr.Zero || devInfoSet == new IntPtr(-1)) return false;

            for (int i = 0; ; i++)
            {
                SP_DEVINFO_DATA data = new SP_DEVINFO_DATA();
                data.cbSize = Marshal.SizeOf(data);
                // Enumeration ends at the first index that SetupDiEnumDeviceInfo cannot fill.
                if (!SetupDiEnumDeviceInfo(devInfoSet, i, ref data)) break;

                // The property is read into a fixed 4096-byte buffer, and only requiredSize bytes
                // are decoded; all IDs of the multi-string, with their null separators, are
                // searched at once.
                byte[] hwidBuf = new byte[4096];
                int type, requiredSize;
                if (SetupDiGetDeviceRegistryProperty(devInfoSet, ref data, SPDRP_HARDWAREID,
                        out type, hwidBuf, hwidBuf.Length, out requiredSize) && requiredSize > 0)
                {
                    string ids = Encoding.Unicode.GetString(hwidBuf, 0, requiredSize);
                    // Substring matching means any ID that contains Root\IddSampleDriver, in any
                    // case, counts as a match.
                    if (ids.ToUpperInvariant().Contains(HWID.ToUpperInvariant()))
                    {
                        dataOut = data;
                        return true;
                    }
                }
            }
            SetupDiDestroyDeviceInfoList(devInfoSet);
            devInfoSetOut = IntPtr.Zero;
            return false;
        }

        /// <summary>
        /// Reports whether any matching device is present, destroying the list only when one was
        /// found because FindDevice already released it on a miss.
        /// </summary>
        public static bool IsDeviceInstalled()
        {
            IntPtr devInfoSet; SP_DEVINFO_DATA data;
            bool found = FindDevice(out devInfoSet, out data);
            if (found) SetupDiDestroyDeviceInfoList(devInfoSet);
            return found;
        }

        /// <summary>
        /// Counts present display devices with a matching hardware ID using the same test as
        /// FindDevice; 0 is returned when the list cannot be opened.
        /// </summary>
        public static int CountDevices()
        {
            int count = 0;
            Guid classGuid = GUID_DEVCLASS_DISPLAY;
            // DIGCF_PRESENT limits the list to devices that are currently present.
            IntPtr devInfoSet = SetupDiGetClassDevs(ref classGuid, IntPtr.Zero, IntPtr.Zero, DIGCF_PRESENT);
            if (devInfoSet == IntPtr.Zero || devInfoSet == new IntPtr(-1)) return 0;

            try
            {
                for (int i = 0; ; i++)
                {
                    SP_DEVINFO_DATA data = new SP_DEVINFO_DATA();
                    data.cbSize = Marshal.SizeOf(data);
                    if (!SetupDiEnumDeviceInfo(devInfoSet, i, ref data)) break;

                    byte[] hwidBuf = new byte[4096];
                    int type, requiredSize;
                    if (SetupDiGetDeviceRegistryProperty(devInfoSet, ref data, SPDRP_HARDWAREID,
                            out type, hwidBuf, hwidBuf.Length, out requiredSize) && requiredSize > 0)
                    {
                        string ids = Encoding.Unicode.GetString(hwidBuf, 0, requiredSize);
                        if (ids.ToUpperInvariant().Contains(HWID.ToUpperInvariant()))
                            count++;
                    }
                }
            }
            finally { SetupDiDestroyDeviceInfoList(devInfoSet); }

            return count;
        }

        /// <summary>
        /// Repeats find-then-remove with a fresh list on each pass until no match is left or 25
        /// passes have run. For example, 3 devices take 3 removing passes, the fourth pass finds
        /// none, and 3 is returned.
        /// </summary>
        public static int RemoveAllDevices()
        {
            int removed = 0;
            int attempts = 0;
            // The post-increment test allows exactly 25 passes.
            while (attempts++ < MaxRemoveAttempts)
            {
                IntPtr devInfoSet;
                SP_DEVINFO_DATA data;
                if (!FindDevice(out devInfoSet, out data)) break;
                try
                {
                    // A failed removal throws at once, so a count is returned only when every
                    // attempted removal succeeded.
                    if (SetupDiCallClassInstaller(DIF_REMOVE, devInfoSet, ref data)) removed++;
                    else throw new Exception("SetupDiCallClassInstaller(REMOVE) failed (Win32 error " + Marshal.GetLastWin32Error() + ")");
                }
                finally { SetupDiDestroyDeviceInfoList(devInfoSet); }
            }
            return removed;
        }
    }
}
