/*
 * Runs the setup window, or, with /quiet or /silent, installs or uninstalls without any UI and
 * reports the outcome as an exit code. Quiet install targets the years that both the embedded
 * payload and this machine's Revit support, optionally narrowed by /revit=, and skips years whose
 * files are in use.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace Velvarel.Setup
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Switches are matched case-insensitively anywhere in args, so their order does not
            // matter.
            bool quiet = args.Any(delegate (string a) { return a.Equals("/quiet", StringComparison.OrdinalIgnoreCase) || a.Equals("/silent", StringComparison.OrdinalIgnoreCase); });
            bool uninstall = args.Any(delegate (string a) { return a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase); });
            // Only the first /revit= argument is used; later ones are ignored.
            string only = args.FirstOrDefault(delegate (string a) { return a.StartsWith("/revit=", StringComparison.OrdinalIgnoreCase); });

            if (quiet)
            {
                try
                {
                    if (uninstall)
                    {
                        Installer.Uninstall(delegate (string _) { });
                        Installer.ScheduleSelfCleanup();
                        return 0;
                    }

                    var years = Installer.PayloadYears().Intersect(Installer.InstalledRevitYears()).ToList();
                    if (only != null)
                    {
                        // Substring(7) drops the seven characters of "/revit="; "/revit=2024, x"
                        // yields 2024 and 0, and 0 never matches because payload years are above
                        // 2000.
                        var wanted = only.Substring(7).Split(',').Select(delegate (string s) { int y; return int.TryParse(s.Trim(), out y) ? y : 0; });
                        years = years.Intersect(wanted).ToList();
                    }
                    var locked = Installer.LockedYears(years);
                    Installer.Install(years.Except(locked), delegate (string _) { });
                    // Exit code 2 means some years were skipped because their files were in use, 1
                    // means any exception, and 0 means full success.
                    return locked.Count > 0 ? 2 : 0;
                }
                catch
                {
                    return 1;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Only the uninstall flag reaches the form, and the exit code is 0 whatever happens
            // there.
            Application.Run(new SetupForm(uninstall));
            return 0;
        }
    }
}
