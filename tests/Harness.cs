using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using VirtualDisplayTrayApp;
using Xunit;

// The tests share the process environment (ProgramData, STUBS_STATE) and the WinForms thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VirtualDisplayTray.Tests
{
    /// <summary>
    /// Runs the tray as Program.Main does, on a clean machine: fresh ProgramData and STUBS_STATE
    /// folders, with the stand-ins from stubs/run on PATH and LD_LIBRARY_PATH.
    /// </summary>
    internal static class Harness
    {
        public static string InstallDir
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("ProgramData"), "VirtualDisplayTray"); }
        }

        public static string LogText
        {
            get { return File.ReadAllText(Path.Combine(InstallDir, "VirtualDisplayTray.log")); }
        }

        public static void NewMachine()
        {
            string root = Path.Combine(Path.GetTempPath(), "vdt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "state"));
            Environment.SetEnvironmentVariable("ProgramData", root);
            Environment.SetEnvironmentVariable("STUBS_STATE", Path.Combine(root, "state"));
        }

        public static string State(string relativePath)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("STUBS_STATE"), relativePath);
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static ToolStripItem MenuItem(TrayAppContext tray, string text)
        {
            return Field<NotifyIcon>(tray, "notifyIcon").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(text));
        }

        /// <summary>
        /// Answers the next message box opened on this thread, and records it as "caption: button
        /// texts". MessageBox.Show runs a modal loop, in which the timer ticks.
        /// </summary>
        public static List<string> AnswerNextDialog(DialogResult answer)
        {
            List<string> seen = new List<string>();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 100;
            timer.Tick += (s, e) =>
            {
                // Balloon tips are forms too, but never modal.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
                {
                    seen.Add(form.Text + ": " + string.Join(" ", form.Controls.Cast<Control>().Select(c => c.Text)));
                    form.DialogResult = answer;
                    timer.Stop();
                }
            };
            timer.Start();
            return seen;
        }

        /// <summary>
        /// Waits for a stand-in started without waiting (notepad, cmd) to leave its result.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        // One UI thread for every test, as the program has: Mono's WinForms stops ticking timers
        // in a message loop on a new thread once another thread has run a modal dialog.
        private static readonly BlockingCollection<Action> staWork = StartSta();

        private static BlockingCollection<Action> StartSta()
        {
            BlockingCollection<Action> work = new BlockingCollection<Action>();
            Thread thread = new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>
        /// Runs the body on the tests' STA thread, as Program.Main runs, and rethrows its failure.
        /// </summary>
        public static void OnSta(Action body)
        {
            Exception failure = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                staWork.Add(() => { try { body(); } catch (Exception ex) { failure = ex; } done.Set(); });
                done.Wait();
            }
            if (failure != null) throw new Exception(failure.Message, failure);
        }
    }
}
