/*
 * These tests pin the smaller rules the jobs in JobTests rely on: how an installed version is
 * read, which exit code a quiet install returns when folders are locked or cannot be created, how
 * a running Revit is labelled and what the window shows when no Revit is found. Each test runs
 * against a fresh Sandbox or builds RevitInstance values directly, without the Sandbox.
 */
using System;
using System.IO;
using Xunit;

namespace Velvarel.Setup.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void InstalledVersionReadsVersionTxtAndDatesAnUnversionedLorvevio()
        {
            using (var box = new Sandbox())
            {
                // With no Velvarel or Lorvevio add-in for the year, there is no version at all.
                Assert.Null(Installer.InstalledVersion(2024));
                Directory.CreateDirectory(box.Addins(2024, "Lorvevio"));
                File.WriteAllText(box.Addins(2024, "Lorvevio.addin"), "");
                // A Lorvevio manifest and folder without version.txt count as version 0.1.0.
                Assert.Equal("0.1.0", Installer.InstalledVersion(2024));
                File.WriteAllText(box.Addins(2024, "Lorvevio/version.txt"), "0.7.2\n");
                // version.txt is read with its trailing line break trimmed, so "0.7.2\n" gives
                // "0.7.2".
                Assert.Equal("0.7.2", Installer.InstalledVersion(2024));
                Installer.Install(new[] { 2024 }, delegate (string _) { });
                // Installing Velvarel replaces the Lorvevio version with the payload's 0.8.4.
                Assert.Equal("0.8.4", Installer.InstalledVersion(2024));
            }
        }

        [Fact]
        public void QuietInstallSkipsALockedYearWithTwoAndFailsWithOne()
        {
            using (var box = new Sandbox(2024, 2025))
            {
                Installer.Install(new[] { 2024, 2025 }, delegate (string _) { });
                // Both years are set below the payload version so a quiet run must update both.
                File.WriteAllText(box.Addins(2024, "Velvarel/version.txt"), "0.8.0");
                File.WriteAllText(box.Addins(2025, "Velvarel/version.txt"), "0.8.0");
                using (new FileStream(box.Addins(2024, "Velvarel/Velvarel.dll"), FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // Exit code 2 means one year was skipped because it was locked, while the rest
                    // were done.
                    Assert.Equal(2, Sandbox.Main("/quiet"));
                }
                Assert.Equal("0.8.0", Installer.InstalledVersion(2024));
                // The unlocked 2025 was still updated even though 2024 failed.
                Assert.Equal("0.8.4", Installer.InstalledVersion(2025));
            }

            using (var box = new Sandbox(2025))
            {
                File.WriteAllText(Path.Combine(box.Root, "config"), ""); // AppData can't hold folders
                // With a single year and nothing installable, the quiet run exits with 1 rather
                // than 2.
                Assert.Equal(1, Sandbox.Main("/quiet"));
            }
        }

        [Fact]
        public void RevitLabelsNameTheYearAndTheOpenDocument()
        {
            var window = new IntPtr(1);
            // The label takes the year and the document name, the text inside the brackets before
            // its " - ".
            Assert.Equal("Revit 2025 · Kantoor", new RevitInstance { Year = 2025, Window = window, Title = "Autodesk Revit 2025 - [Kantoor - Plattegrond: Niveau 1]" }.Label);
            // With no year and no bracketed document, the label is just "Revit".
            Assert.Equal("Revit", new RevitInstance { Window = window, Title = "Autodesk Revit" }.Label);
            // Window keeps its default IntPtr.Zero here, which the label reports as a background
            // Revit with no window.
            Assert.Equal("Revit 2024 (op de achtergrond, zonder venster)", new RevitInstance { Year = 2024 }.Label);
        }

        [Fact]
        public void WithoutRevitTheWindowSaysSoAndOffersNothing()
        {
            using (new Sandbox())
            using (var form = Ui.Show(false))
            {
                // The message lists the years the setup supports, one line below the not-found
                // line.
                Assert.NotNull(Ui.Find(form, "Geen Revit gevonden op deze pc.\nDeze setup ondersteunt Revit 2024, 2025, 2026."));
                Assert.False(Ui.Find(form, "Installeren").Enabled);
            }
        }
    }
}
