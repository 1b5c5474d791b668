/*
 * Sandbox gives each test its own AppData, LocalAppData and working folder, through
 * XDG_CONFIG_HOME, XDG_DATA_HOME and the current directory, with an empty folder for each Revit
 * year given. On Dispose it uninstalls Velvarel and then restores and deletes all of them. Main
 * runs the setup's entry point inside the test process, while Run starts it under mono with its
 * own HOME and the stubs folder first on PATH. Ui opens a SetupForm and finds, reads and clicks
 * its visible controls by their text, pumping messages while it waits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The setup reads folders from the environment and the working folder: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velvarel.Setup.Tests
{
    /// <summary>A temp AppData, LocalAppData and working folder (Program Files under Mono) with the given Revit years.</summary>
    sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// The HKCU key the installer writes and the uninstaller deletes.
        /// </summary>
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VelvarelForRevit";
        /// <summary>
        /// The setup exe is the assembly that holds Installer.
        /// </summary>
        public static readonly string SetupExe = typeof(Installer).Assembly.Location;
        /// <summary>
        /// Four levels above the test output folder; Run puts it first on PATH.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

        /// <summary>
        /// A GUID in "N" form gives each Sandbox its own temp folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "velvarel-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saved so Dispose can leave Root before deleting it.
        /// </summary>
        readonly string _oldDir = Environment.CurrentDirectory;

        public Sandbox(params int[] revitYears)
        {
            // Each year becomes a "work/Autodesk/Revit YYYY" folder under the working folder.
            foreach (int y in revitYears) { Directory.CreateDirectory(RevitDir(y)); }
            Directory.CreateDirectory(Path.Combine(Root, "work"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.CurrentDirectory = Path.Combine(Root, "work");
        }

        public string RevitDir(int year) { return Path.Combine(Root, "work", "Autodesk", "Revit " + year); }

        /// <summary>
        /// The per-year Addins folder under the sandboxed AppData, where manifests and add-in
        /// folders go.
        /// </summary>
        public string Addins(int year, string name) { return Path.Combine(Root, "config", "Autodesk", "Revit", "Addins", year.ToString(), name); }

        public string LocalAppData(string name) { return Path.Combine(Root, "data", name); }

        // The setup's Main, as a command line starts it.
        public static int Main(params string[] args)
        {
            // The entry point runs in this process, with the sandbox's environment and registry,
            // and its int return value is the exit code.
            return (int)typeof(Installer).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        // The setup as its own process, with its own HOME (and so its own HKCU) and the stubs on PATH.
        public int Run(string exe, string args)
        {
            // UseShellExecute must be false for the environment changes below to reach the child
            // process.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, WorkingDirectory = Environment.CurrentDirectory };
            psi.EnvironmentVariables["HOME"] = Path.Combine(Root, "home");
            // The colon separator is the Unix PATH form.
            psi.EnvironmentVariables["PATH"] = Stubs + ":" + psi.EnvironmentVariables["PATH"];
            using (var p = Process.Start(psi))
            {
                // A child that runs past 60 seconds fails the test.
                Assert.True(p.WaitForExit(60000));
                return p.ExitCode;
            }
        }

        public void Dispose()
        {
            // Uninstall runs first, while the environment still points into the sandbox, so it
            // clears the sandboxed folders and the HKCU key.
            Installer.Uninstall(delegate (string _) { });
            // The working folder lies inside Root, so it is restored before Root is deleted.
            Environment.CurrentDirectory = _oldDir;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Directory.Delete(Root, true);
        }
    }

    /// <summary>Drives a shown form as a user would: by the texts on screen.</summary>
    static class Ui
    {
        public static SetupForm Show(bool uninstallMode)
        {
            // Work the form posts through the SynchronizationContext then runs on this thread
            // whenever WaitFor pumps messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var form = new SetupForm(uninstallMode);
            form.Show();
            return form;
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                // Hidden controls and all their children are skipped, so lookups only see what is
                // on screen, in depth-first order.
                if (!c.Visible) { continue; }
                yield return c;
                foreach (Control d in All(c)) { yield return d; }
            }
        }

        public static Control Find(Control root, string text)
        {
            // The text must match exactly, and the result is null when nothing visible matches.
            return All(root).FirstOrDefault(delegate (Control c) { return c.Text == text; });
        }

        // Each Revit row of the first page as "Revit 2025: gevonden", top to bottom.
        public static List<string> Rows(Control root)
        {
            // Each checkbox sits in its own row panel with exactly one Label; Single throws if a
            // row has none or several.
            return All(root).OfType<CheckBox>().OrderBy(delegate (CheckBox c) { return c.Parent.Top; })
                .Select(delegate (CheckBox c) { return c.Text + ": " + c.Parent.Controls.OfType<Label>().Single().Text; }).ToList();
        }

        /// <summary>
        /// The cast throws if the text names a non-button such as a LinkLabel, and a missing text
        /// gives a null reference.
        /// </summary>
        public static void Click(Control root, string text)
        {
            ((Button)Find(root, text)).PerformClick();
        }

        public static void WaitFor(Func<bool> done)
        {
            // The 30-second limit is measured once, before the first check.
            DateTime until = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.Now < until, "timed out");
                // DoEvents lets timers, posted work and repaints run between checks.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }
}
