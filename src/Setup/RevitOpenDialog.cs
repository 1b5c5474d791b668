/*
 * A modal dialog that lists the Revit instances holding the files for the given years and guides
 * the user through closing them. The constructor builds the controls and calls ShowState, which
 * asks Installer which Revit instances hold those years; if none do, only Retry and Cancel are
 * offered. Clicking the primary button asks each instance to close and starts a half-second timer.
 * OnTick then polls the processes and, after 20 seconds, turns the button into a force-close
 * action. The dialog returns OK once no listed process runs and Installer reports no locked years;
 * otherwise it ends as Retry or Cancel from those buttons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Velvarel.Setup
{
    /// <summary>
    /// Shown when files are still in use, usually because Revit itself holds them.
    /// Lets the user close Revit, retry or cancel.
    /// </summary>
    internal sealed class RevitOpenDialog : Form
    {
        /// <summary>
        /// Seconds after the polite close request before the primary button switches to
        /// force-closing; OnTick compares it with the time elapsed since _closeRequested.
        /// </summary>
        private const int ForceAfterSeconds = 20;

        private readonly List<int> _years;
        /// <summary>
        /// Filled only by ShowState in the constructor, so OnClose and OnTick act on the instances
        /// found when the dialog opened.
        /// </summary>
        private List<RevitInstance> _revits;
        private DateTime _closeRequested;
        /// <summary>
        /// Set once in OnTick and never cleared, so every later click on the primary button takes
        /// the force-close branch of OnClose.
        /// </summary>
        private bool _forceMode;

        private readonly Label _title = new Label
        {
            Font = new Font("Segoe UI Semibold", 13f),
            Location = new Point(24, 20), Size = new Size(412, 30),
        };
        private readonly Label _text = new Label
        {
            ForeColor = SetupForm.Muted,
            Location = new Point(24, 56), Size = new Size(412, 112),
        };
        private readonly Button _closeBtn = SetupForm.PrimaryButton("Revit afsluiten");
        private readonly Button _retry = SetupForm.SecondaryButton("Opnieuw");
        private readonly Button _cancel = SetupForm.SecondaryButton("Annuleren");
        /// <summary>
        /// A 500 ms polling timer, started by OnClose and stopped in OnTick once the files are
        /// free.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 500 };

        public RevitOpenDialog(List<int> lockedYears)
        {
            _years = lockedYears;

            Text = "Velvarel voor Revit";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 10f);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(460, 240);

            _closeBtn.Size = new Size(190, 40);
            _closeBtn.Location = new Point(24, 180);
            _closeBtn.Click += delegate { OnClose(); };

            _retry.Size = new Size(110, 40);
            _retry.Location = new Point(224, 180);
            // Retry and Cancel close the modal dialog through DialogResult alone, so the caller
            // decides what a retry does.
            _retry.DialogResult = DialogResult.Retry;

            _cancel.Size = new Size(102, 40);
            _cancel.Location = new Point(334, 180);
            _cancel.DialogResult = DialogResult.Cancel;

            Controls.AddRange(new Control[] { _title, _text, _closeBtn, _retry, _cancel });
            AcceptButton = _closeBtn;
            CancelButton = _cancel;

            _timer.Tick += delegate { OnTick(); };
            // Disposing on close stops a timer that may still be running when the user cancels
            // mid-wait.
            FormClosed += delegate { _timer.Dispose(); };

            ShowState();
        }

        private string YearsText
        {
            get { return "Revit " + string.Join(", ", _years); }
        }

        private void ShowState()
        {
            _revits = Installer.RevitsHolding(_years);

            if (_revits.Count == 0)
            {
                // No Revit holds the files, so something else does - usually a virus
                // scanner. There is nothing to close; just retry.
                _title.Text = "Bestanden zijn in gebruik";
                _text.Text = "De Velvarel-bestanden voor " + YearsText + " worden door een ander programma gebruikt "
                           + "(bijvoorbeeld een virusscanner). Wacht even en kies 'Opnieuw'.";
                _closeBtn.Visible = false;
                // The close button is hidden, so Enter triggers Retry instead.
                AcceptButton = _retry;
                return;
            }

            // For example, instances for 2023 and 2024 make several true and give the title "Revit
            // is nog open", while a single 2024 instance gives "Revit 2024 is nog open". A year of
            // zero or less also falls back to plain "Revit".
            bool several = _revits.Select(r => r.Year).Distinct().Count() > 1;
            _title.Text = (several || _revits[0].Year <= 0 ? "Revit" : "Revit " + _revits[0].Year) + " is nog open";
            _text.Text = "Velvarel is geladen in " + YearsText + " en kan daarom nu niet worden bijgewerkt:\n"
                       + string.Join("\n", _revits.Select(r => "•  " + r.Label))
                       + "\n\nKies 'Revit afsluiten': Revit vraagt dan zelf of je je werk wilt opslaan.";
        }

        private void OnClose()
        {
            if (_forceMode)
            {
                if (MessageBox.Show(this,
                        "Revit wordt direct beëindigd. Niet-opgeslagen werk gaat verloren.\n\nDoorgaan?",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;

                // Only instances whose process still runs are force-closed. Each call returns an
                // error text or null, and ShowErrors shows the non-null ones.
                ShowErrors(_revits.Where(r => Installer.IsRunning(r.Pid)).Select(Installer.ForceClose).ToList());

                _title.Text = "Revit wordt afgesloten…";
                _closeBtn.Enabled = false;
                _timer.Start();
                return;
            }

            // A close is requested from every listed instance, and the 20-second countdown starts
            // from the timestamp taken right after.
            ShowErrors(_revits.Select(Installer.RequestClose).ToList());
            _closeRequested = DateTime.Now;

            _closeBtn.Enabled = false;
            _closeBtn.Text = "Bezig…";
            _title.Text = "Wachten tot Revit is afgesloten…";
            _text.Text = "Sla je werk op als Revit daarom vraagt (dat venster staat nu vooraan).\n\n"
                       + string.Join("\n", _revits.Select(r => "•  " + r.Label));
            _timer.Start();
        }

        private void OnTick()
        {
            // While any listed process runs, nothing else happens except the one-time switch to
            // force mode, which re-enables the button and lists only the instances still running.
            if (_revits.Any(r => Installer.IsRunning(r.Pid)))
            {
                // Seconds are truncated, so 19.9 s counts as 19 and the switch happens on the
                // first tick at or after 20 s.
                int waited = (int)(DateTime.Now - _closeRequested).TotalSeconds;
                if (!_forceMode && waited >= ForceAfterSeconds)
                {
                    _forceMode = true;
                    _title.Text = "Revit is nog niet afgesloten";
                    _text.Text = "Staat er in Revit nog een vraag open (bijvoorbeeld 'Opslaan?')? Beantwoord die dan eerst.\n\n"
                               + "Reageert Revit niet? Kies dan 'Geforceerd afsluiten'. Niet-opgeslagen werk gaat verloren.\n"
                               + string.Join("\n", _revits.Where(r => Installer.IsRunning(r.Pid)).Select(r => "•  " + r.Label));
                    _closeBtn.Text = "Geforceerd afsluiten";
                    _closeBtn.Enabled = true;
                }
                return;
            }

            // The processes are gone but Windows may still be releasing file handles.
            if (Installer.LockedYears(_years).Count == 0)
            {
                // Stopping first keeps another tick from firing while setting DialogResult closes
                // the modal dialog with OK.
                _timer.Stop();
                DialogResult = DialogResult.OK;
            }
            else
            {
                // The timer keeps running, so this check repeats every 500 ms until the years are
                // unlocked.
                _title.Text = "Bijna klaar…";
                _text.Text = "Revit is afgesloten. De bestanden worden nog even vrijgegeven.";
            }
        }

        private void ShowErrors(List<string> results)
        {
            // Null results mean success. Any errors are joined with blank lines into one message
            // box, and nothing is shown when every call succeeded.
            var errors = results.Where(e => e != null).ToList();
            if (errors.Count > 0)
                MessageBox.Show(this, string.Join("\n\n", errors), Text,
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
