/*
 * These tests drive the setup through SetupForm the way a user would, each inside a Sandbox that
 * points AppData, LocalAppData and the working folder at a fresh temp folder holding the chosen
 * Revit year folders. A test builds the Sandbox, sometimes seeds an install through
 * Installer.Install, opens the form with Ui.Show, clicks buttons by their text and waits for a
 * result text. It then checks files under the Addins and LocalAppData folders and the HKCU
 * uninstall key. Each form's using block closes before the Sandbox's, because disposing the
 * Sandbox uninstalls and deletes the temp folder.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Velvarel.Setup.Tests
{
    /// <summary>One test for each job in JOBS.md, through Main and SetupForm.</summary>
    public class JobTests
    {
        [Fact]
        public void InstallListsEveryRevitYearAndInstallsTheCheckedOnes()
        {
            using (var box = new Sandbox(2023, 2024, 2025))
            using (var form = Ui.Show(false))
            {
                // Rows are sorted by their panel's Top, so this checks the screen order, newest
                // year first, with 2023 shown but not installable.
                Assert.Equal(new[] { "Revit 2025: gevonden", "Revit 2024: gevonden", "Revit 2023: niet ondersteund" }, Ui.Rows(form));
                var install = Ui.Find(form, "Installeren");
                // Clearing every box, the 2023 one included, checks that Installeren turns off
                // when nothing is checked; only 2025 is checked again.
                foreach (var cb in Ui.All(form).OfType<CheckBox>()) { cb.Checked = false; }
                Assert.False(install.Enabled);
                ((CheckBox)Ui.Find(form, "Revit 2025")).Checked = true;

                // With 2024 unchecked, only 2025 may end up installed, which the next asserts
                // confirm.
                Ui.Click(form, "Installeren");
                // WaitFor pumps messages until the done page's "Klaar!" text is visible, or fails
                // after 30 seconds.
                Ui.WaitFor(() => Ui.Find(form, "Klaar!") != null);

                Assert.Equal(new List<int> { 2025 }, Installer.InstalledVelvarelYears());
                // The installed DLL's content names its Revit year, so this shows the 2025 payload
                // landed in the 2025 folder.
                Assert.Contains("Revit 2025", File.ReadAllText(box.Addins(2025, "Velvarel/Velvarel.dll")));
                Assert.Equal("0.8.4", File.ReadAllText(box.Addins(2025, "Velvarel/version.txt")));
                // The manifest's Assembly element must hold the full path of the installed DLL.
                Assert.Contains("<Assembly>" + box.Addins(2025, "Velvarel/Velvarel.dll") + "</Assembly>", File.ReadAllText(box.Addins(2025, "Velvarel.addin")));
                // Setup copies itself to LocalAppData so the uninstall entry has an exe to run
                // after the download is gone.
                string copy = box.LocalAppData("Velvarel/Velvarel-Setup.exe");
                Assert.True(File.Exists(copy));
                using (var key = Registry.CurrentUser.OpenSubKey(Sandbox.UninstallKey))
                {
                    // The path is quoted so that a LocalAppData path with spaces still parses as
                    // one argument.
                    Assert.Equal("\"" + copy + "\" /uninstall /quiet", key.GetValue("QuietUninstallString"));
                }
            }
        }

        [Fact]
        public void UpdateReplacesVelvarelAndRemovesLorvevio()
        {
            // The old product's uninstall entry under HKCU, which the update must delete.
            const string legacyKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LorvevioForRevit";
            using (var box = new Sandbox(2024, 2025))
            {
                // The no-op delegate throws away the progress messages Install reports.
                Installer.Install(new[] { 2025 }, delegate (string _) { });
                // A Lorvevio install in 2024 with no version.txt, which InstalledVersion reports
                // as 0.1.0, so the form treats 2024 as an update.
                Directory.CreateDirectory(box.Addins(2024, "Lorvevio"));
                File.WriteAllText(box.Addins(2024, "Lorvevio/Lorvevio.dll"), "");
                File.WriteAllText(box.Addins(2024, "Lorvevio.addin"), "");
                Directory.CreateDirectory(box.LocalAppData("Lorvevio"));
                Registry.CurrentUser.CreateSubKey(legacyKey).Dispose();

                using (var form = Ui.Show(false))
                {
                    // Any Velvarel year already installed switches the form to update mode, with
                    // removal offered as a link rather than a button.
                    Assert.NotNull(Ui.Find(form, "Velvarel bijwerken"));
                    Assert.IsType<LinkLabel>(Ui.Find(form, "Verwijderen"));
                    Assert.Equal(new[] { "Revit 2025: al geïnstalleerd · opnieuw installeren", "Revit 2024: versie 0.1.0 → wordt bijgewerkt" }, Ui.Rows(form));
                    Ui.Click(form, "Bijwerken");
                    Ui.WaitFor(() => Ui.Find(form, "Bijgewerkt!") != null);
                }

                // 0.8.4 is the payload version, so 2024 now holds Velvarel in place of Lorvevio.
                Assert.Equal("0.8.4", Installer.InstalledVersion(2024));
                Assert.False(File.Exists(box.Addins(2024, "Lorvevio.addin")));
                Assert.False(Directory.Exists(box.Addins(2024, "Lorvevio")));
                Assert.False(Directory.Exists(box.LocalAppData("Lorvevio")));
                Assert.Null(Registry.CurrentUser.OpenSubKey(legacyKey));
            }
        }

        [Fact]
        public void DonePageStartsRevitOfTheNewestYearJustInstalled()
        {
            using (var box = new Sandbox(2024, 2025))
            {
                // Only 2024 gets a Revit.exe at first, though both years have folders.
                FakeRevit(box, 2024);
                using (var form = Ui.Show(false))
                {
                    Ui.Click(form, "Installeren");
                    Ui.WaitFor(() => Ui.Find(form, "Klaar!") != null);
                    // The newest year just installed is 2025, and without its Revit.exe no start
                    // button appears, and none for 2024 takes its place.
                    Assert.Null(Ui.Find(form, "Start Revit 2025")); // 2025 has no Revit.exe
                }

                // Velvarel is now installed, so the second form opens in update mode and its
                // button reads Bijwerken.
                FakeRevit(box, 2025);
                using (var form = Ui.Show(false))
                {
                    Ui.Click(form, "Bijwerken");
                    Ui.WaitFor(() => Ui.Find(form, "Bijgewerkt!") != null);
                    Ui.Click(form, "Start Revit 2025");
                }
                // The fake Revit.exe marks its own folder, so the marker shows which year was
                // started.
                Ui.WaitFor(() => File.Exists(Path.Combine(box.RevitDir(2025), "started")));
                // Only the newest year is started, not every year that has a Revit.exe.
                Assert.False(File.Exists(Path.Combine(box.RevitDir(2024), "started")));
            }
        }

        [Fact]
        public void UninstallWindowRemovesEveryYear()
        {
            using (var box = new Sandbox(2024, 2025))
            {
                // Both years are installed before the uninstall window opens, so its summary must
                // list them.
                Installer.Install(new[] { 2024, 2025 }, delegate (string _) { });
                using (var form = Ui.Show(true))
                {
                    // The summary joins the installed years with ", " and ends the sentence with a
                    // line break.
                    Assert.Contains(Ui.All(form), c => c.Text.StartsWith("Geïnstalleerd voor Revit 2024, 2025.\n"));
                    Ui.Click(form, "Verwijderen");
                    Ui.WaitFor(() => Ui.Find(form, "Velvarel is verwijderd") != null);
                }

                Assert.Empty(Installer.InstalledVelvarelYears());
                Assert.False(Directory.Exists(box.Addins(2025, "Velvarel")));
                Assert.Null(Registry.CurrentUser.OpenSubKey(Sandbox.UninstallKey));
            }
        }

        [Fact]
        public void LockedFilesStopTheUpdateWithTheInUseDialog()
        {
            using (var box = new Sandbox(2025))
            {
                Installer.Install(new[] { 2025 }, delegate (string _) { });
                // Lowering the version makes the form offer Bijwerken for 2025.
                File.WriteAllText(box.Addins(2025, "Velvarel/version.txt"), "0.8.0");
                string seen = null;
                // FileShare.None holds the DLL exclusively, so the setup cannot replace it while
                // this stream is open.
                using (new FileStream(box.Addins(2025, "Velvarel/Velvarel.dll"), FileMode.Open, FileAccess.Read, FileShare.None))
                using (var form = Ui.Show(false))
                using (var timer = new Timer { Interval = 100 })
                {
                    // The click runs the dialog on this thread, so a WinForms Timer, whose Tick
                    // also runs on this thread, is what can see the dialog and close it.
                    timer.Tick += delegate
                    {
                        var dialog = Application.OpenForms.OfType<RevitOpenDialog>().FirstOrDefault();
                        if (dialog == null) { return; }
                        timer.Stop();
                        // Every visible text of the dialog, joined with " | ", is kept for the
                        // asserts after the form closes.
                        seen = string.Join(" | ", Ui.All(dialog).Select(c => c.Text));
                        Ui.Click(dialog, "Annuleren");
                    };
                    timer.Start();
                    Ui.Click(form, "Bijwerken");
                    // After Annuleren the form is still on its first page, with the Bijwerken
                    // button.
                    Assert.NotNull(Ui.Find(form, "Bijwerken"));
                }

                Assert.StartsWith("Bestanden zijn in gebruik | De Velvarel-bestanden voor Revit 2025 worden door een ander programma gebruikt", seen);
                // The lock comes from this test's FileStream, not from Revit, and the dialog then
                // offers no option to close Revit.
                Assert.DoesNotContain("Revit afsluiten", seen);
                // A cancelled update leaves the old version.txt in place.
                Assert.Equal("0.8.0", Installer.InstalledVersion(2025));
            }
        }

        [Fact]
        public void QuietInstallTakesThePayloadYearsThatRevitHasAndTheListNames()
        {
            using (new Sandbox(2023, 2024, 2025))
            {
                // 2023 is named but not offered by this setup, so only 2024 is installed; a
                // partial match still exits 0.
                Assert.Equal(0, Sandbox.Main("/quiet", "/revit=2024,2023"));
                Assert.Equal(new List<int> { 2024 }, Installer.InstalledVelvarelYears());
                // With no /revit list, every year the setup offers that has a Revit folder is
                // installed: 2024 and 2025, but not 2023.
                Assert.Equal(0, Sandbox.Main("/silent"));
                Assert.Equal(new List<int> { 2024, 2025 }, Installer.InstalledVelvarelYears());
            }
        }

        [Fact]
        public void QuietUninstallFromTheInstalledCopyRemovesItsFolderAfterExit()
        {
            using (var box = new Sandbox(2025))
            {
                // The setup runs as its own process here, so that the copy it leaves in
                // LocalAppData can later run and exit.
                Assert.Equal(0, box.Run(Sandbox.SetupExe, "/quiet"));
                Assert.Equal(new List<int> { 2025 }, Installer.InstalledVelvarelYears());
                string copy = box.LocalAppData("Velvarel/Velvarel-Setup.exe");

                // The installed copy uninstalls itself from LocalAppData.
                Assert.Equal(0, box.Run(copy, "/uninstall /quiet"));
                Assert.Empty(Installer.InstalledVelvarelYears());
                // The copy is still on disk when the process exits and is removed only afterwards,
                // so the folder is waited for, not checked at once.
                Assert.True(File.Exists(copy));
                Ui.WaitFor(() => !Directory.Exists(Path.GetDirectoryName(copy)));
            }
        }

        // A Revit.exe that leaves a mark beside itself when it is started.
        static void FakeRevit(Sandbox box, int year)
        {
            string exe = Path.Combine(box.RevitDir(year), "Revit.exe");
            // A shell script stands in for Revit, so this helper needs a Unix host.
            File.WriteAllText(exe, "#!/bin/sh\ntouch \"$(dirname \"$0\")/started\"\n");
            // The script must be executable before the setup can start it.
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
        }
    }
}
