/*
 * Runs the whole setup in one window made of three full-size panels: a chooser, a working page and
 * a done page, with ShowPage keeping one of them visible. The constructor builds the working and
 * done pages first, then builds either the install chooser or the uninstall chooser, depending on
 * the mode flag. Installing goes from checked Revit years through DoInstall, which waits on
 * EnsureFilesFree and then calls Installer.Install once per year on the thread pool. It finishes
 * on the done page. Uninstalling follows the same route through DoUninstall. _checks, _isUpdate
 * and _launchYear are set while pages are built or work runs, and later handlers read them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Velvarel.Setup
{
    /// <summary>Het hele installatievenster in een: niets meer op de desktop.</summary>
    sealed class SetupForm : Form
    {
        /// <summary>
        /// Set once in the constructor. It picks which chooser page gets built, and DoUninstall
        /// checks it to decide whether to call ScheduleSelfCleanup after a successful removal.
        /// </summary>
        readonly bool _uninstallMode;

        /// <summary>
        /// All three pages fill the client area and overlap. Only _choose starts visible, and
        /// ShowPage later makes exactly one of them visible.
        /// </summary>
        readonly Panel _choose  = new Panel { Dock = DockStyle.Fill };
        readonly Panel _working = new Panel { Dock = DockStyle.Fill, Visible = false };
        readonly Panel _done    = new Panel { Dock = DockStyle.Fill, Visible = false };

        /// <summary>
        /// Holds only the checkboxes of supported years. UpdateInstallButton and DoInstall
        /// therefore never see the disabled rows.
        /// </summary>
        readonly List<CheckBox> _checks = new List<CheckBox>();
        /// <summary>
        /// BuildChoose renames this button to "Bijwerken" for updates, and UpdateInstallButton
        /// changes its enabled state and colour.
        /// </summary>
        readonly Button _install        = PrimaryButton("Installeren");
        readonly LinkLabel _uninstallLink = new LinkLabel();

        /// <summary>
        /// These labels start empty. DoInstall and DoUninstall fill them right before they switch
        /// to the working or done page.
        /// </summary>
        readonly Label _workTitle  = TitleLabel("");
        readonly Label _workStatus = TextLabel("");
        readonly ProgressBar _bar  = new ProgressBar { Style = ProgressBarStyle.Continuous };

        readonly Label _doneTitle = TitleLabel("");
        readonly Label _doneText  = TextLabel("");
        readonly Button _startRevit = PrimaryButton("Start Revit");
        readonly Button _close      = SecondaryButton("Sluiten");

        /// <summary>
        /// DoInstall sets this to the newest just-installed year whose Revit is not running, or 0
        /// if there is none. The Start Revit click handler reads it.
        /// </summary>
        int _launchYear;
        /// <summary>
        /// True when InstalledVelvarelYears returned at least one year. It switches the texts on
        /// the chooser, working and done pages between install and update wording.
        /// </summary>
        bool _isUpdate;

        public SetupForm(bool uninstallMode)
        {
            _uninstallMode = uninstallMode;

            // Niets heet meer "setup".
            Text = "Velvarel voor Revit " + Installer.Version;

            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;

            // Met kleuren en lettertypen die niet meegeschaald worden breekt de tekst
            // uit de knoppen op een schermresolutie hoger dan 100%. Daarom staat hier
            // alles expliciet goed.
            BackColor = Color.White;
            Font = new Font("Segoe UI", 10f);
            AutoScaleMode = AutoScaleMode.Dpi;
            // The fixed pixel coordinates used on every page, such as x 36 and button row y 428,
            // assume this 540 by 500 client area.
            ClientSize = new Size(540, 500);

            // If extracting the icon fails, the error is swallowed and the form opens with the
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }

            Controls.Add(_choose);
            Controls.Add(_working);
            Controls.Add(_done);

            // The working and done pages are built in both modes and before the chooser, so the
            // chooser's handlers can switch to them.
            BuildWorking();
            BuildDone();

            if (_uninstallMode) BuildUninstallChoose();
            else BuildChoose();
        }

        // --------------------------------------------------------- keuze
        void BuildChoose()
        {
            List<int> revitYears;
            List<int> velvarelYears = Installer.InstalledVelvarelYears();
            _isUpdate = velvarelYears.Count > 0;

            if (_isUpdate)
            {
                // Skips years without a known version and removes duplicates, so two Revit years
                // that both have version 1.2 show "1.2" once.
                string current = string.Join(", ", velvarelYears
                    .Select(Installer.InstalledVersion).Where(v => v != null).Distinct());
                AddHeader(_choose, "Velvarel bijwerken",
                    "Geïnstalleerd: " + current + "  →  nieuw: " + Installer.Version);
                _install.Text = "Bijwerken";
            }
            else
            {
                AddHeader(_choose, "Velvarel voor Revit", "AI-assistent direct in Revit · versie " + Installer.Version, wordmark: true);
            }

            List<int> supported;
            // If reading the payload or the installed Revit years throws, the page shows only the
            // header and the error text. It gets no list, no install button and no cancel button.
            try
            {
                supported = Installer.PayloadYears();
                revitYears = Installer.InstalledRevitYears();
            }
            catch (Exception ex)
            {
                _choose.Controls.Add(Place(TextLabel("Deze setup is beschadigd: " + ex.Message), 36, 150, 468, 60));
                return;
            }

            _choose.Controls.Add(Place(Bold("Voor welke Revit-versies wil je installeren?"), 36, 136, 468, 24));

            var list = new Panel
            {
                Location = new Point(36, 168),
                Size = new Size(468, 210),
                AutoScroll = true,
                BackColor = Color.White
            };
            // Dunne rand rond de lijst, zodat zichtbaar is waar de keuze staat.
            list.Paint += (s, e) => ControlPaint.DrawBorder(e.Graphics, list.ClientRectangle,
                Line, ButtonBorderStyle.Solid);
            _choose.Controls.Add(list);

            // The Union only adds years already in revitYears, so the list is each installed Revit
            // year once, newest first. Supported years without a matching Revit appear only in the
            // message for an empty list.
            var years = revitYears.Union(supported.Where(y => revitYears.Contains(y))).Distinct()
                .OrderByDescending(y => y).ToList();

            // Top of the next 44-pixel row inside the scrolling list, starting 6 pixels down. The
            // third row, for example, sits at 6 + 88 = 94.
            int y0 = 6;
            if (years.Count == 0)
            {
                list.Controls.Add(Place(
                    TextLabel("Geen Revit gevonden op deze pc.\nDeze setup ondersteunt Revit " +
                              string.Join(", ", supported) + "."), 14, 14, 430, 60));
            }

            foreach (int year in years)
            {
                // Unsupported years still get a row, but it starts unchecked and disabled and is
                // never added to _checks.
                bool ok = supported.Contains(year);
                string installed = Installer.InstalledVersion(year);

                var row = new Panel { Location = new Point(1, y0), Size = new Size(440, 44), BackColor = Color.White };

                var cb = new CheckBox
                {
                    Text = "Revit " + year,
                    Tag = year,
                    Checked = ok,
                    Enabled = ok,
                    Font = new Font("Segoe UI Semibold", 10.5f),
                    ForeColor = ok ? Ink : Muted,
                    Location = new Point(14, 11),
                    AutoSize = true,
                    Cursor = ok ? Cursors.Hand : Cursors.Default
                };
                // Every toggle recounts the checked boxes, so the install button follows the
                // selection immediately.
                cb.CheckedChanged += (s, e) => UpdateInstallButton();

                // Picks one of four cases: unsupported; supported with no version installed; the
                // same version as this setup; or another version. For example, installed "1.1"
                // with setup "1.2" gives "versie 1.1 → wordt bijgewerkt".
                string status = !ok ? "niet ondersteund"
                    : installed == null ? "gevonden"
                    : installed == Installer.Version ? "al geïnstalleerd · opnieuw installeren"
                    : "versie " + installed + " → wordt bijgewerkt";

                var lbl = new Label
                {
                    Text = status,
                    ForeColor = ok ? (installed == null ? Accent : Muted) : Color.FromArgb(160, 166, 175),
                    AutoSize = false,
                    TextAlign = ContentAlignment.MiddleRight,
                    Location = new Point(160, 12),
                    Size = new Size(268, 22)
                };

                row.Controls.Add(cb);
                row.Controls.Add(lbl);
                // Draws a separator along the bottom pixel row of each row, inset 12 pixels on
                // both sides.
                row.Paint += (s, e) =>
                    e.Graphics.DrawLine(new Pen(Line), 12, row.Height - 1, row.Width - 12, row.Height - 1);
                list.Controls.Add(row);
                if (ok) _checks.Add(cb);

                y0 += 44;
            }

            _choose.Controls.Add(Place(
                Hint(_isUpdate
                    ? "Alle bestanden worden vervangen door versie " + Installer.Version + ". Je API-sleutel en instellingen blijven bewaard."
                    : "Installeert per gebruiker, zonder beheerdersrechten. Duurt een paar seconden."),
                36, 384, 468, 36));

            _install.Location = new Point(36, 428);
            // The handler awaits DoInstall, so the UI thread keeps pumping messages while each
            // year installs on the thread pool.
            _install.Click += async (s, e) => await DoInstall();
            _choose.Controls.Add(_install);

            var cancel = SecondaryButton("Annuleren");
            cancel.Location = new Point(196, 428);
            cancel.Click += (s, e) => Close();
            _choose.Controls.Add(cancel);

            // Verwijderen blijft bereikbaar, maar niet schreeuwend aanwezig.
            if (Installer.InstalledVelvarelYears().Count > 0)
            {
                _uninstallLink.Text = "Verwijderen";
                _uninstallLink.AutoSize = true;
                _uninstallLink.LinkColor = Muted;
                _uninstallLink.ActiveLinkColor = Ink;
                _uninstallLink.LinkBehavior = LinkBehavior.HoverUnderline;
                _uninstallLink.Location = new Point(420, 440);
                _uninstallLink.LinkClicked += async (s, e) => await DoUninstall();
                _choose.Controls.Add(_uninstallLink);
            }

            AcceptButton = _install;
            // Called once after all rows exist. With no supported year checked, the button starts
            // disabled and grey.
            UpdateInstallButton();
        }

        /// <summary>
        /// Builds the uninstall-mode chooser. It has no checkbox list, because the removal always
        /// covers every installed year.
        /// </summary>
        void BuildUninstallChoose()
        {
            AddHeader(_choose, "Velvarel verwijderen", "Versie " + Installer.Version);

            var years = Installer.InstalledVelvarelYears();
            // The list of installed years is shown only when there are any. The rest of the text
            // always appears.
            _choose.Controls.Add(Place(TextLabel(
                (years.Count > 0
                    ? "Geïnstalleerd voor Revit " + string.Join(", ", years) + ".\n\n" : "") +
                "Hiermee haal je Velvarel uit alle Revit-versies op deze pc. Je instellingen blijven bewaard."),
                36, 140, 468, 100));

            var go = PrimaryButton("Verwijderen");
            go.Location = new Point(36, 428);
            go.Click += async (s, e) => await DoUninstall();
            _choose.Controls.Add(go);

            var cancel = SecondaryButton("Annuleren");
            cancel.Location = new Point(196, 428);
            cancel.Click += (s, e) => Close();
            _choose.Controls.Add(cancel);
        }

        void UpdateInstallButton()
        {
            int n = _checks.Count(c => c.Checked);
            _install.Enabled = n > 0;
            // BackColor is set by hand so that the flat button turns grey when disabled and dark
            // when enabled.
            _install.BackColor = n > 0 ? Ink : Color.FromArgb(200, 204, 210);
        }

        // ------------------------------------------------------ werken
        void BuildWorking()
        {
            // The title and subtitle are empty, so AddHeader adds only the mark image to this
            // page.
            AddHeader(_working, "", "");
            _working.Controls.Add(Place(_workTitle, 36, 104, 468, 36));
            _working.Controls.Add(Place(_workStatus, 36, 150, 468, 40));
            _bar.Location = new Point(36, 200);
            _bar.Size = new Size(468, 8);
            _working.Controls.Add(_bar);
        }

        void BuildDone()
        {
            AddHeader(_done, "", "");
            _done.Controls.Add(Place(_doneTitle, 36, 104, 468, 36));
            _done.Controls.Add(Place(_doneText, 36, 148, 468, 200));

            _startRevit.Location = new Point(36, 428);
            _startRevit.Size = new Size(190, 42);
            // Reads _launchYear at click time. If RevitExe returns null, or Process.Start throws,
            // the window still closes.
            _startRevit.Click += (s, e) =>
            {
                string exe = Installer.RevitExe(_launchYear);
                if (exe != null) { try { Process.Start(exe); } catch { } }
                Close();
            };
            _done.Controls.Add(_startRevit);

            _close.Location = new Point(236, 428);
            _close.Click += (s, e) => Close();
            _done.Controls.Add(_close);
        }

        /// <summary>
        /// Comparing each panel against p hides every page except the one asked for. A panel that
        /// is not one of the three hides all of them.
        /// </summary>
        void ShowPage(Panel p)
        {
            _choose.Visible = p == _choose;
            _working.Visible = p == _working;
            _done.Visible = p == _done;
        }

        async Task DoInstall()
        {
            // Years are sorted ascending, so installing and progress run from the oldest Revit to
            // the newest.
            var years = _checks.Where(c => c.Checked).Select(c => (int)c.Tag).OrderBy(y => y).ToList();
            if (years.Count == 0) return;

            // Revit laat zijn bestanden niet los terwijl het open staat. Liever eerst
            // netjes sluiten laten dan halverwege installeren en "is in gebruik" krijgen.
            if (!EnsureFilesFree(years)) return;

            ShowPage(_working);
            _workTitle.Text = _isUpdate ? "Bezig met bijwerken…" : "Bezig met installeren…";
            _bar.Minimum = 0;
            // Each year is worth 10 units. With three years, Maximum is 30 and the bar moves to
            // 10, 20 and 30 as each year finishes.
            _bar.Maximum = years.Count * 10;
            _bar.Value = 0;

            var done = new List<int>();
            try
            {
                foreach (int y in years)
                {
                    _workStatus.Text = "Revit " + y + " installeren…";
                    // Each year is installed in its own call with a no-op progress callback. If
                    // year N throws, the years before it are already in done and are reported as
                    // succeeded.
                    await Task.Run(() => Installer.Install(new[] { y }, _ => { }));
                    done.Add(y);
                    _bar.Value = done.Count * 10;
                    await Task.Delay(250);
                }

                // Start bij voorkeur een Revit-versie die nu niet open staat; van die
                // versies kiezen we de nieuwste.
                var open = Installer.RunningRevits().Select(r => r.Year)
                    .Where(done.Contains).Distinct().OrderBy(y => y).ToList();
                var notOpen = done.Where(y => !open.Contains(y)).ToList();

                _launchYear = notOpen.Count > 0 ? notOpen.Max() : 0;
                _doneTitle.Text = _isUpdate ? "Bijgewerkt!" : "Klaar!";
                _doneText.Text = "Velvarel " + Installer.Version + " is " +
                    (_isUpdate ? "bijgewerkt" : "geïnstalleerd") + " voor Revit " +
                    string.Join(", ", done) + "." +
                    (_isUpdate ? " Je API-sleutel en instellingen zijn bewaard." : "") +
                    "\n\n" +
                    (open.Count > 0
                        ? "Revit " + string.Join(", ", open) + " is nog open: sluit Revit en start het opnieuw om Velvarel te laden.\n\n"
                        : "") +
                    "Zo begin je:\n" +
                    "1.  Start Revit en open een project.\n" +
                    "2.  Kies bij de eerste start 'Altijd laden' als Revit daarom vraagt.\n" +
                    "3.  Open het tabblad 'Velvarel' en klik op 'Assistent'.";
                _startRevit.Text = "Start Revit " + _launchYear;
                // The button shows only when there is a launch year and its executable is found.
                // Otherwise Enter goes to Sluiten.
                _startRevit.Visible = _launchYear > 0 && Installer.RevitExe(_launchYear) != null;
                AcceptButton = _startRevit.Visible ? _startRevit : _close;
                ShowPage(_done);
            }
            catch (Exception ex)
            {
                // The error text lists the years that finished before the exception, so a partial
                // install stays visible to the user.
                _doneTitle.Text = "Installatie mislukt";
                _doneText.Text = ex.Message + (done.Count > 0
                    ? "\n\nWel gelukt: Revit " + string.Join(", ", done) : "");
                _startRevit.Visible = false;
                ShowPage(_done);
            }
        }

        async Task DoUninstall()
        {
            // Checks locks on every installed Velvarel year, because the removal always covers all
            // of them.
            if (!EnsureFilesFree(Installer.InstalledVelvarelYears())) return;

            ShowPage(_working);
            _workTitle.Text = "Bezig met verwijderen…";
            _workStatus.Text = "";
            // The bar stays fixed at 3 of 10 while Uninstall runs, because its progress callback
            // is ignored. It jumps to 10 only on success.
            _bar.Maximum = 10;
            _bar.Value = 3;

            try
            {
                await Task.Run(() => Installer.Uninstall(_ => { }));
                _bar.Value = 10;
                _doneTitle.Text = "Velvarel is verwijderd";
                _doneText.Text = "Je kunt dit venster sluiten.";

                // Self-cleanup is scheduled only in uninstall mode and only after Uninstall
                // returned without throwing.
                if (_uninstallMode) Installer.ScheduleSelfCleanup();
            }
            catch (Exception ex)
            {
                _doneTitle.Text = "Verwijderen mislukt";
                _doneText.Text = ex.Message;
            }

            // Success and failure both end here: Start Revit is hidden and Enter closes the
            // window.
            _startRevit.Visible = false;
            AcceptButton = _close;
            ShowPage(_done);
        }

        // ------------------------------------------------ in gebruik-melding

        /// <summary>
        /// Controleert of de bestanden vrij zijn, en vraagt om Revit te sluiten als dat niet zo is.
        /// Geeft false terug als de gebruiker liever wacht. Duidelijkheid, want het is niet aardig
        /// om ergens halverwege een installatie een ruwe fout over een .exe te krijgen.
        /// </summary>
        bool EnsureFilesFree(List<int> years)
        {
            // Checks the locks again after every dialog. Only Cancel leaves with false, so any
            // other result brings the dialog back for as long as a year is still locked.
            while (true)
            {
                var locked = Installer.LockedYears(years);
                if (locked.Count == 0) return true;

                using (var d = new RevitOpenDialog(locked))
                {
                    if (d.ShowDialog(this) == DialogResult.Cancel) return false;
                    // Of gesloten, of hij heeft net niets open staan: probeer opnieuw.
                }
            }
        }

        // -------------------------------------------------------- hulpjes
        void AddHeader(Panel p, string title, string subtitle, bool wordmark = false)
        {
            // Every header gets the 48-pixel mark. If the resource is missing, Resource returns
            // null and the PictureBox stays empty.
            p.Controls.Add(new PictureBox
            {
                Location = new Point(36, 32),
                Size = new Size(48, 48),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = Resource("mark.png")
            });

            // The wordmark variant ignores title and shows only the subtitle beside the images.
            if (wordmark)
            {
                // Op de beginpagina wordt Velvarel gewoon geschreven, niet als een technische
                // aanduiding. Dit is naast de knop het eerste wat iemand te zien krijgt.
                p.Controls.Add(new PictureBox
                {
                    Location = new Point(98, 30),
                    Size = new Size(90, 30),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Image = Resource("wordmark.png")
                });
                p.Controls.Add(Place(Hint(subtitle), 98, 64, 420, 22));
                return;
            }

            // An empty title adds nothing beyond the mark, which is how the working and done pages
            // get a bare header.
            if (!string.IsNullOrEmpty(title))
            {
                p.Controls.Add(Place(TitleLabel(title), 96, 30, 420, 32));
                p.Controls.Add(Place(Hint(subtitle), 98, 62, 420, 22));
            }
        }

        /// <summary>Haalt een ingebed PNG op uit de installer zelf.</summary>
        static Image Resource(string name)
        {
            // The name must match a manifest resource name exactly. If no resource matches, the
            // stream is null and so is the result.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null) return null;
                // The image is copied into a new Bitmap because an image from Image.FromStream
                // needs its stream to stay open, and this stream is disposed on return.
                using (var img = Image.FromStream(stream))
                    return new Bitmap(img);
            }
        }

        /// <summary>
        /// Returns the same control it received, so creating, placing and adding a control fits in
        /// one Controls.Add call.
        /// </summary>
        static T Place<T>(T c, int x, int y, int w, int h) where T : Control
        {
            c.Location = new Point(x, y);
            c.Size = new Size(w, h);
            return c;
        }

        static readonly Color Ink     = Color.FromArgb(20, 24, 33);
        /// <summary>
        /// Unlike the other colours, this one is internal, so it can be used outside this class
        /// within the assembly.
        /// </summary>
        internal static readonly Color Muted   = Color.FromArgb(107, 114, 128);
        static readonly Color Line    = Color.FromArgb(230, 232, 236);
        static readonly Color Surface = Color.FromArgb(245, 246, 248);
        static readonly Color Accent  = Color.FromArgb(194, 65, 12);

        static Label TitleLabel(string t) => new Label
        {
            Text = t, Font = new Font("Segoe UI Semibold", 16f), ForeColor = Ink, AutoSize = false
        };
        static Label TextLabel(string t) => new Label
        {
            Text = t, ForeColor = Ink, AutoSize = false
        };
        static Label Bold(string t) => new Label
        {
            Text = t, Font = new Font("Segoe UI Semibold", 10.5f), ForeColor = Ink, AutoSize = false
        };
        static Label Hint(string t) => new Label
        {
            Text = t, ForeColor = Muted, Font = new Font("Segoe UI", 9f), AutoSize = false
        };

        /// <summary>
        /// A flat, borderless, dark 150 by 42 button. UpdateInstallButton later overrides the
        /// BackColor of the install button.
        /// </summary>
        internal static Button PrimaryButton(string text) => new Button
        {
            Text = text,
            Size = new Size(150, 42),
            FlatStyle = FlatStyle.Flat,
            BackColor = Ink,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 10.5f),
            Cursor = Cursors.Hand,
            FlatAppearance = { BorderSize = 0 }
        };

        /// <summary>
        /// A light-grey flat 120 by 42 button, used here for the cancel and close buttons.
        /// </summary>
        internal static Button SecondaryButton(string text) => new Button
        {
            Text = text,
            Size = new Size(120, 42),
            FlatStyle = FlatStyle.Flat,
            BackColor = Surface,
            ForeColor = Ink,
            Font = new Font("Segoe UI", 10.5f),
            Cursor = Cursors.Hand,
            FlatAppearance = { BorderSize = 0 }
        };
    }
}
