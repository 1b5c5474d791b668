/*
 * Installs, detects and removes a per-user Revit add-in. It extracts per-year folders from a zip
 * embedded in the executable into the user's Revit Addins tree and writes a manifest beside each
 * one. It registers an uninstall entry under HKCU and sweeps away files and registry keys left
 * from the add-in's former name. Before files are replaced, it can find locked payload folders,
 * list the running Revit processes that may hold them, and ask those processes to close or kill
 * them. Revit detection reads machine-wide locations, while everything written goes under the
 * current user's profile and registry hive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Velvarel.Setup
{
    static class Installer
    {
        public const string ProductName = "Velvarel";
        public const string DisplayName = "Velvarel voor Revit";
        public const string Version = "0.8.4";
        /// <summary>
        /// Written verbatim into every manifest that Manifest produces.
        /// </summary>
        private const string AddInId = "B3A7E2D4-5C1F-4E8A-9D6B-7F2C3A1E8B90";

        // De add-on heette eerder Lorvevio; een op te ruimen restant van toen
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VelvarelForRevit";
        /// <summary>
        /// Names both the per-year legacy payload folder and the legacy folder under LocalAppData.
        /// </summary>
        private const string LegacyName = "Lorvevio";
        private const string LegacyUninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LorvevioForRevit";

        private static string AppData { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } }
        private static string LocalAppData { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }

        private static string AddinsRoot
        {
            get { return Path.Combine(AppData, "Autodesk", "Revit", "Addins"); }
        }

        /// <summary>
        /// For 2024 this gives %AppData%\Autodesk\Revit\Addins\2024\Velvarel.addin, and PayloadDir
        /// gives the sibling folder ...\2024\Velvarel.
        /// </summary>
        private static string ManifestPath(int year)
        {
            return Path.Combine(AddinsRoot, year.ToString(), "Velvarel.addin");
        }

        private static string PayloadDir(int year)
        {
            return Path.Combine(AddinsRoot, year.ToString(), ProductName);
        }

        private static string LegacyManifestPath(int year)
        {
            return Path.Combine(AddinsRoot, year.ToString(), "Lorvevio.addin");
        }

        private static string LegacyPayloadDir(int year)
        {
            return Path.Combine(AddinsRoot, year.ToString(), LegacyName);
        }

        /// <summary>
        /// Exceptions are not caught here: Install turns IO and access errors into a user message,
        /// and Uninstall logs them per year.
        /// </summary>
        private static void RemoveLegacy(int year)
        {
            if (File.Exists(LegacyManifestPath(year)))
            {
                File.Delete(LegacyManifestPath(year));
            }

            DeleteDir(LegacyPayloadDir(year));
        }

        /// <summary>
        /// Each step swallows its own failure, so the folder removal is still attempted when the
        /// registry deletion fails.
        /// </summary>
        private static void RemoveLegacyRegistration()
        {
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(LegacyUninstallKey, false);
            }
            catch
            {
            }

            try
            {
                DeleteDir(Path.Combine(LocalAppData, LegacyName));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Takes the first path segment of each entry as a year, so "2024/Velvarel.dll" gives 2024.
        /// Entries whose first segment is not a number above 2000 are ignored, and the result is
        /// distinct and ascending. The archive is opened and disposed within the call.
        /// </summary>
        public static List<int> PayloadYears()
        {
            using (var zip = OpenPayload())
            {
                return zip.Entries.Select(delegate (ZipArchiveEntry e) { return e.FullName.Replace('\\', '/').Split('/')[0]; }).Select(delegate (string s) { int y; return int.TryParse(s, out y) ? y : 0; }).Where(delegate (int y) { return y > 2000; }).Distinct().OrderBy(delegate (int y) { return y; }).ToList();
            }
        }

        /// <summary>
        /// Probes 2019 through 2035 inclusive. A year counts if its Program Files folder exists or
        /// either of two HKLM keys exists.
        /// </summary>
        public static List<int> InstalledRevitYears()
        {
            var years = new List<int>();
            for (int y = 2019; y <= 2035; y++)
            {
                if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk", "Revit " + y))
                    || RegistryHas(@"SOFTWARE\Autodesk\Revit\Autodesk Revit " + y)
                    || RegistryHas(@"SOFTWARE\Autodesk\Revit\" + y))
                {
                    years.Add(y);
                }
            }
            return years;
        }

        public static List<int> InstalledVelvarelYears()
        {
            // Range(2019, 17) covers the same 2019–2035 window. A year counts if it has either the
            // current or the legacy manifest.
            return Enumerable.Range(2019, 17).Where(delegate (int y) { return File.Exists(ManifestPath(y)) || File.Exists(LegacyManifestPath(y)); }).ToList();
        }

        /// <summary>
        /// Only processes named Revit in this process's session are returned. A process that fails
        /// to query is skipped, and every Process object is disposed in finally. Year is 0 when the
        /// image path gives no version.
        /// </summary>
        public static List<RevitInstance> RunningRevits()
        {
            var found = new List<RevitInstance>();
            int session;
            using (var self = Process.GetCurrentProcess()) { session = self.SessionId; }

            foreach (Process p in Process.GetProcessesByName("Revit"))
            {
                try
                {
                    if (p.HasExited || p.SessionId != session) { continue; }

                    string image = ImagePath(p.Id);
                    IntPtr wnd = IntPtr.Zero;
                    string title = "";
                    // The window is read in its own try, so a failure there still records the
                    // instance with no window, and RequestClose then falls back to ForceClose.
                    try { wnd = p.MainWindowHandle; title = p.MainWindowTitle ?? ""; }
                    catch { }

                    found.Add(new RevitInstance { Pid = p.Id, Year = YearFromPath(image), Window = wnd, Title = title });
                }
                catch { continue; }
                finally { p.Dispose(); }
            }
            return found;
        }

        /// <summary>
        /// Any failure, including a pid that no longer exists, is reported as not running.
        /// </summary>
        public static bool IsRunning(int pid)
        {
            try
            {
                using (var p = Process.GetProcessById(pid))
                {
                    return !p.HasExited;
                }
            }
            catch
            {
                return false;
            }
        }

        // Bestanden die nu in gebruik zijn.
        public static List<int> LockedYears(IEnumerable<int> years)
        {
            // A year is locked when any file in its current or legacy payload folder cannot be
            // opened exclusively; quiet install leaves such years out.
            return years.Where(FilesLocked).ToList();
        }

        // Wie er zo'n jaar vasthoudt; een Revit waarvan het jaar onbekend is telt altijd mee.
        public static List<RevitInstance> RevitsHolding(IEnumerable<int> lockedYears)
        {
            var ys = lockedYears.ToList();
            // The years are materialised once so the argument is not re-enumerated for every
            // running instance.
            return RunningRevits().Where(delegate (RevitInstance r) { return r.Year == 0 || ys.Contains(r.Year); }).ToList();
        }

        /// <summary>
        /// Returns null once WM_CLOSE has been posted and an error message otherwise. Posting only
        /// queues the request, so Revit may still prompt or refuse, and null does not mean the
        /// process has ended. A minimised window is restored and brought to the front first.
        /// </summary>
        public static string RequestClose(RevitInstance r)
        {
            if (!r.HasWindow) { return ForceClose(r); }

            try
            {
                if (IsIconic(r.Window)) { ShowWindow(r.Window, SW_RESTORE); }
                SetForegroundWindow(r.Window);
                bool posted = PostMessage(r.Window, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                if (!posted)
                {
                    return r.Label + " reageert niet op het afsluitverzoek (draait Revit als administrator?). Sluit Revit zelf af.";
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Returns null when the process is gone or killed, waiting up to 5 seconds for it to exit,
        /// and a user message for any other failure.
        /// </summary>
        public static string ForceClose(RevitInstance r)
        {
            try
            {
                using (var p = Process.GetProcessById(r.Pid))
                {
                    if (p.HasExited) { return null; }
                    p.Kill();
                    p.WaitForExit(5000);
                }
                return null;
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when no process has this pid.
                return null; // Revit was op het laatste moment vanzelf weg
            }
            catch (Exception)
            {
                return r.Label + " kan niet worden afgesloten (draait Revit als administrator?). Sluit Revit via Taakbeheer af.";
            }
        }

        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const uint WM_CLOSE = 0x0010;
        private const int SW_RESTORE = 9;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr wnd);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr wnd, int cmd);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr wnd);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr wnd, uint msg, IntPtr w, IntPtr l);

        private static bool FilesLocked(int year)
        {
            // Both layouts are checked because Install deletes the legacy folder as well as the
            // current one.
            return DirLocked(PayloadDir(year)) || DirLocked(LegacyPayloadDir(year));
        }

        // DLL open zonder FileShare.Delete blokkeert zowel schrijven als verwijderen: een schrijfpoging volstaat.
        private static bool DirLocked(string dir)
        {
            if (!Directory.Exists(dir)) { return false; }

            try
            {
                foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        // Clears read-only and similar attributes first, so a read-only file is
                        // not reported as locked; it also leaves checked files with Normal
                        // attributes. The first locked file ends the scan.
                        File.SetAttributes(f, FileAttributes.Normal);
                        using (new FileStream(f, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        {
                        }
                    }
                    catch (IOException) { return true; }
                    catch (UnauthorizedAccessException) { return true; }
                }
            }
            catch (IOException)
            {
                // A failure while enumerating the folder is also treated as locked.
                return true;
            }
            return false;
        }

        /// <summary>
        /// The path "C:\Program Files\Autodesk\Revit 2024\Revit.exe" matches "\Revit 2024\" and
        /// gives 2024. Otherwise a file major version from 19 to 40 maps to 2000 plus that number,
        /// so 24 gives 2024. Anything else returns 0, which RevitsHolding counts as holding every
        /// year.
        /// </summary>
        private static int YearFromPath(string path)
        {
            if (string.IsNullOrEmpty(path)) { return 0; }

            var m = Regex.Match(path, @"\\Revit (\d{4})\\", RegexOptions.IgnoreCase);
            if (m.Success) { return int.Parse(m.Groups[1].Value); }

            try
            {
                int major = FileVersionInfo.GetVersionInfo(path).FileMajorPart;
                if (major >= 19 && major <= 40) { return 2000 + major; }
            }
            catch
            {
            }
            return 0;
        }

        private static string ImagePath(int pid)
        {
            // Limited query access is enough to read the image name.
            IntPtr handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (handle == IntPtr.Zero) { return null; }
            try
            {
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                // size goes in as the buffer capacity of 1024 characters and is updated by the
                // call. null is returned on failure, and the handle is always closed in finally.
                return QueryFullProcessImageName(handle, 0, sb, ref size) ? sb.ToString() : null;
            }
            finally
            {
                CloseHandle(handle);
            }
        }

        /// <summary>
        /// Returns null when neither manifest exists and prefers the current layout when both do. A
        /// missing version.txt reads as "0.1.0", and a read error gives "?".
        /// </summary>
        public static string InstalledVersion(int year)
        {
            bool modern = File.Exists(ManifestPath(year));
            if (!modern && !File.Exists(LegacyManifestPath(year))) { return null; }

            string vfile = Path.Combine(modern ? PayloadDir(year) : LegacyPayloadDir(year), "version.txt");
            try
            {
                return File.Exists(vfile) ? File.ReadAllText(vfile).Trim() : "0.1.0";
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>
        /// Only the default Program Files location is checked; null means Revit.exe was not found
        /// there.
        /// </summary>
        public static string RevitExe(int year)
        {
            string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk", "Revit " + year, "Revit.exe");
            return File.Exists(exe) ? exe : null;
        }

        /// <summary>
        /// For each year it clears the current and legacy folders, recreates the folder, extracts
        /// that year's entries, and then writes version.txt and the manifest. The first lock error
        /// aborts the whole call with a message, so later years are not attempted. The uninstaller
        /// is registered afterwards even for an empty list.
        /// </summary>
        public static List<int> Install(IEnumerable<int> years, Action<string> log)
        {
            var done = new List<int>();
            using (var zip = OpenPayload())
            {
                foreach (int y in years)
                {
                    log("Revit " + y + " installeren…");
                    string dir = PayloadDir(y);
                    try
                    {
                        DeleteDir(dir);
                        RemoveLegacy(y);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        throw new IOException("De Velvarel-bestanden voor Revit " + y + " zijn nog in gebruik. Sluit Revit " + y + " af en probeer het opnieuw.", ex);
                    }
                    Directory.CreateDirectory(dir);

                    string prefix = y + "/";
                    foreach (ZipArchiveEntry e in zip.Entries)
                    {
                        string full = e.FullName.Replace('\\', '/');
                        // Skips entries for other years and directory entries, whose names end in
                        // "/".
                        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || full.EndsWith("/")) { continue; }

                        // "2024/lib/x.dll" becomes lib\x.dll under the year's folder, overwriting
                        // any existing file.
                        string rel = full.Substring(prefix.Length).Replace('/', Path.DirectorySeparatorChar);
                        string target = Path.Combine(dir, rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        e.ExtractToFile(target, true);
                    }

                    File.WriteAllText(Path.Combine(dir, "version.txt"), Version);
                    // The manifest holds the absolute path of Velvarel.dll in this year's payload
                    // folder.
                    File.WriteAllText(ManifestPath(y), Manifest(Path.Combine(dir, ProductName + ".dll")));
                    done.Add(y);
                }
            }
            RegisterUninstaller();
            log("Klaar.");
            return done;
        }

        /// <summary>
        /// Sweeps the whole 2019–2035 window. had is read before deleting, so only years that
        /// actually had a manifest are reported, and a failing year is logged without stopping the
        /// loop. Registry cleanup errors are ignored.
        /// </summary>
        public static void Uninstall(Action<string> log)
        {
            for (int y = 2019; y <= 2035; y++)
            {
                try
                {
                    bool had = File.Exists(ManifestPath(y)) || File.Exists(LegacyManifestPath(y));
                    if (File.Exists(ManifestPath(y))) { File.Delete(ManifestPath(y)); }
                    DeleteDir(PayloadDir(y));
                    RemoveLegacy(y);
                    if (had) { log("Revit " + y + " verwijderd."); }
                }
                catch (Exception ex)
                {
                    log("Revit " + y + ": " + ex.Message);
                }
            }
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); }
            catch { }
            RemoveLegacyRegistration();
        }

        // De installatielocatie pas opruimen als dit proces weg is.
        public static void ScheduleSelfCleanup()
        {
            // Acts only when this executable runs from the installed copy under
            // LocalAppData\Velvarel.
            string dir = Path.Combine(LocalAppData, ProductName);
            string self = Assembly.GetExecutingAssembly().Location;
            if (!self.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) { return; }

            // A running executable cannot be deleted, so cmd waits about two seconds for this
            // process to exit before removing the folder; Program returns right after this call.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + dir + "\"") { CreateNoWindow = true, UseShellExecute = false });
        }

        /// <summary>
        /// Copies the running executable into LocalAppData\Velvarel unless it already runs from
        /// there, then writes the HKCU uninstall entry. UninstallString and QuietUninstallString
        /// call that copy with the switches Program parses.
        /// </summary>
        private static void RegisterUninstaller()
        {
            string dir = Path.Combine(LocalAppData, ProductName);
            Directory.CreateDirectory(dir);
            string self = Assembly.GetExecutingAssembly().Location;
            string installedSetup = Path.Combine(dir, "Velvarel-Setup.exe");
            if (!string.Equals(self, installedSetup, StringComparison.OrdinalIgnoreCase))
            {
                // The copy is skipped when already running from the target, where copying a file
                // onto itself would fail.
                File.Copy(self, installedSetup, true);
            }

            RemoveLegacyRegistration();

            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", DisplayName);
                key.SetValue("DisplayVersion", Version);
                key.SetValue("Publisher", ProductName);
                key.SetValue("DisplayIcon", installedSetup);
                key.SetValue("UninstallString", "\"" + installedSetup + "\" /uninstall");
                key.SetValue("QuietUninstallString", "\"" + installedSetup + "\" /uninstall /quiet");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                key.SetValue("EstimatedSize", 4096, RegistryValueKind.DWord);
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            }
        }

        /// <summary>
        /// The dll path is escaped, so characters such as &amp; or &lt; in a profile path keep the
        /// XML valid.
        /// </summary>
        private static string Manifest(string dllPath)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
                   "<RevitAddIns>\n" +
                   "  <AddIn Type=\"Application\">\n" +
                   "    <Name>Velvarel</Name>\n" +
                   "    <Assembly>" + SecurityElement.Escape(dllPath) + "</Assembly>\n" +
                   "    <AddInId>" + AddInId + "</AddInId>\n" +
                   "    <FullClassName>Velvarel.App</FullClassName>\n" +
                   "    <VendorId>VELVAREL</VendorId>\n" +
                   "    <VendorDescription>Velvarel voor Revit</VendorDescription>\n" +
                   "  </AddIn>\n" +
                   "</RevitAddIns>\n";
        }

        /// <summary>
        /// A missing folder is a no-op. Attributes are reset first so read-only files do not make
        /// the recursive delete fail, and any remaining error propagates to the caller.
        /// </summary>
        private static void DeleteDir(string dir)
        {
            if (!Directory.Exists(dir)) { return; }
            foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(f, FileAttributes.Normal);
            }
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The caller owns the returned archive and must dispose it, which also disposes the
        /// resource stream.
        /// </summary>
        private static ZipArchive OpenPayload()
        {
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip");
            if (s == null) { throw new InvalidOperationException("Installatiebestanden ontbreken in deze setup."); }
            return new ZipArchive(s, ZipArchiveMode.Read);
        }

        private static bool RegistryHas(string path)
        {
            try
            {
                // The 64-bit view is read explicitly, so the keys are found even from a 32-bit
                // process. Any error counts as absent.
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(path))
                {
                    return k != null;
                }
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// A snapshot of one running Revit process taken by RunningRevits; its fields are not refreshed
    /// afterwards.
    /// </summary>
    sealed class RevitInstance
    {
        public int Pid;
        public int Year;          // 0 = versie niet te bepalen
        public IntPtr Window;
        public string Title;

        public bool HasWindow { get { return Window != IntPtr.Zero; } }

        /// <summary>
        /// A title "Autodesk Revit 2024 - [Project1 - Floor Plan: Level 1]" gives doc "Project1 -
        /// Floor Plan: Level 1", which is cut at the first " - ", so the label is "Revit 2024 ·
        /// Project1". Without a window the title is never read.
        /// </summary>
        public string Label
        {
            get
            {
                string head = Year > 0 ? "Revit " + Year : "Revit";
                if (!HasWindow) { return head + " (op de achtergrond, zonder venster)"; }

                int i = Title.IndexOf('['), j = Title.LastIndexOf(']');
                if (i >= 0 && j > i)
                {
                    string doc = Title.Substring(i + 1, j - i - 1);
                    int dash = doc.IndexOf(" - ", StringComparison.Ordinal);
                    if (dash > 0) { doc = doc.Substring(0, dash); }
                    return head + " · " + doc;
                }
                return head;
            }
        }
    }
}
