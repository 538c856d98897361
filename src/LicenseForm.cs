/*
 * A fixed-size dialog that shows the license state from LicenseService in a painted banner and
 * lets the user enter a licensee name, request a license or fetch one. It also lets the user check
 * for program updates and stage them through UpdateService. The constructor stores the services
 * and the DPI scale, then builds the controls before the first status and update refresh. The
 * three async actions share the busy flag through SetBusy, so only one runs at a time. After a
 * license call, the form refreshes its status and raises StatusChanged. The restart button only
 * sets RestartRequested and closes the dialog, leaving the restart to the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EtikettenDruck
{
    /// <summary>License status and updates in one small form.</summary>
    internal sealed class LicenseForm : Form
    {
        private readonly Settings settings;
        private readonly LicenseService license;
        private readonly UpdateService updates;
        /// <summary>
        /// Ratio of the given DPI to 96, applied to every pixel size through S. For example, 144
        /// dpi gives 1.5, so the 600-pixel client width becomes 900.
        /// </summary>
        private readonly float scale;

        private readonly Font statusFont = Theme.Semibold(12.5f);
        private readonly Font semibold = Theme.Semibold(9f);

        /// <summary>
        /// Stays null until RefreshStatus first runs; PaintStatus draws nothing while it is null.
        /// </summary>
        private LicenseStatus status;
        private Panel statusPanel;
        private TextBox txtKunde;
        private TextBox txtPc;
        private FlatButton btnEnroll;
        private FlatButton btnPull;
        private FlatButton btnCheck;
        private FlatButton btnRestart;
        private Label lblResult;
        private Label lblUpdate;
        /// <summary>
        /// Set by SetBusy so that a second click on any action button returns at once instead of
        /// starting overlapping service calls.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Raised after each pull, and after an enroll only when the enroll call itself succeeded.
        /// </summary>
        public event Action StatusChanged;
        public bool RestartRequested { get; private set; }

        public LicenseForm(Settings settings, LicenseService license, UpdateService updates, float dpi)
        {
            this.settings = settings;
            this.license = license;
            this.updates = updates;
            scale = dpi / 96f;

            Text = "Lizenz und Updates";
            Font = Theme.Regular(9f);
            BackColor = Theme.Surface; ForeColor = Theme.Text;
            // Automatic scaling is off because every size is already multiplied by the DPI ratio
            // through S, and scaling twice would enlarge the layout again.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(S(600), S(590));
            Icon icon = Theme.AppIcon(); if (icon != null) Icon = icon;

            // BuildUi must come first, because RefreshStatus writes to statusPanel, txtKunde and
            // btnEnroll, and ShowUpdateState writes to lblUpdate and btnRestart.
            BuildUi(dpi);
            RefreshStatus();
            ShowUpdateState();
        }

        /// <summary>
        /// Math.Round rounds halves to even. At 120 dpi the ratio is 1.25, so S(22) is 27.5, which
        /// rounds to 28.
        /// </summary>
        private int S(int value) { return (int)Math.Round(value * scale); }

        /// <summary>
        /// The top margin separates a caption from the control above it; the small bottom margin
        /// keeps the caption close to its field.
        /// </summary>
        private Label Caption(string text, int top)
        {
            return new Label { Text = text, AutoSize = true, Font = semibold,
                Margin = new Padding(0, S(top), 0, S(3)) };
        }

        private void BuildUi(float dpi)
        {
            statusPanel = new Panel { Dock = DockStyle.Top, Height = S(92) };
            statusPanel.Paint += PaintStatus;

            var content = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1,
                Padding = new Padding(S(22), S(12), S(22), S(8))
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            txtKunde = new TextBox { Dock = DockStyle.Fill, MaxLength = 120,
                Margin = new Padding(0, 0, 0, S(2)) };
            txtPc = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, TabStop = false,
                Margin = new Padding(0, 0, 0, S(2)) };
            // Read-only and skipped by Tab, because it only displays the machine name and the GUID
            // that LicenseService reports for this PC.
            txtPc.Text = Environment.MachineName + "   ·   " + LicenseService.MachineGuid();

            btnEnroll = new FlatButton("Lizenz anfordern", ButtonKind.Primary, dpi)
            { Margin = new Padding(0, 0, S(8), 0), Padding = new Padding(S(14), S(5), S(14), S(5)) };
            btnPull = new FlatButton("Lizenz abrufen", ButtonKind.Secondary, dpi)
            { Margin = new Padding(0), Padding = new Padding(S(14), S(5), S(14), S(5)) };
            btnEnroll.Click += async delegate { await EnrollAsync(); };
            btnPull.Click += async delegate { await PullAsync(true); };

            var buttons = new FlowLayoutPanel
            { AutoSize = true, WrapContents = false, Margin = new Padding(0, S(10), 0, S(4)) };
            buttons.Controls.Add(btnEnroll); buttons.Controls.Add(btnPull);

            // The 556-pixel limit is the 600-pixel width minus the 22-pixel padding on each side,
            // so long messages wrap inside the content column.
            lblResult = new Label { AutoSize = true, MaximumSize = new Size(S(556), 0),
                Margin = new Padding(0, S(2), 0, S(2)), ForeColor = Theme.Muted };

            var howTo = new Label
            {
                AutoSize = true, MaximumSize = new Size(S(556), 0), ForeColor = Theme.Muted,
                Margin = new Padding(0, S(8), 0, 0),
                Text = "So wird das Programm freigeschaltet:\n"
                    + "1.  Lizenznehmer eintragen und „Lizenz anfordern“ wählen – der Arbeitsplatz wird bei RALRANIX angemeldet.\n"
                    + "2.  RALRANIX stellt die Lizenz für diesen Arbeitsplatz aus.\n"
                    + "3.  Das Programm holt sie beim nächsten Start von selbst ab (oder sofort über „Lizenz abrufen“).\n"
                    + "Die Lizenz gilt für genau diesen PC. Kontakt: www.ralranix.example"
            };

            // A one-pixel-high panel filled with the border colour serves as a horizontal divider
            // between the license and update sections.
            var rule = new Panel { Height = 1, Dock = DockStyle.Fill, BackColor = Theme.Border,
                Margin = new Padding(0, S(16), 0, S(2)) };

            lblUpdate = new Label { AutoSize = true, MaximumSize = new Size(S(556), 0),
                Margin = new Padding(0, 0, 0, S(2)) };

            btnCheck = new FlatButton("Nach Updates suchen", ButtonKind.Secondary, dpi)
            { Margin = new Padding(0, 0, S(8), 0), Padding = new Padding(S(14), S(5), S(14), S(5)) };
            btnRestart = new FlatButton("Jetzt einspielen (Neustart)", ButtonKind.Primary, dpi)
            { Margin = new Padding(0), Padding = new Padding(S(14), S(5), S(14), S(5)), Visible = false };
            btnCheck.Click += async delegate { await CheckUpdatesAsync(); };
            // No update work happens here; the caller reads RestartRequested after the dialog
            // closes.
            btnRestart.Click += delegate { RestartRequested = true; Close(); };

            var updateButtons = new FlowLayoutPanel
            { AutoSize = true, WrapContents = false, Margin = new Padding(0, S(8), 0, 0) };
            updateButtons.Controls.Add(btnCheck); updateButtons.Controls.Add(btnRestart);

            content.Controls.Add(Caption("Lizenznehmer (Firma oder Name)", 0));
            content.Controls.Add(txtKunde);
            content.Controls.Add(Caption("Dieser Arbeitsplatz", 10));
            content.Controls.Add(txtPc);
            content.Controls.Add(buttons);
            content.Controls.Add(lblResult);
            content.Controls.Add(howTo);
            content.Controls.Add(rule);
            content.Controls.Add(Caption("Programmversion " + LicenseService.AppVersion(), 10));
            content.Controls.Add(lblUpdate);
            content.Controls.Add(updateButtons);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = S(58), BackColor = Theme.Window };
            footer.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (var border = new Pen(Theme.Border))
                    e.Graphics.DrawLine(border, 0, 0, footer.Width, 0);
            };
            var close = new FlatButton("Schließen", ButtonKind.Secondary, dpi)
            {
                AutoSize = false, Size = new Size(S(120), S(34)), DialogResult = DialogResult.Cancel
            };
            // The position is computed from the ClientSize set in the constructor. At scale 1 the
            // left edge is 600 − 120 − 18 = 462, right-aligned in the footer.
            close.Location = new Point(ClientSize.Width - close.Width - S(18), S(12));
            footer.Controls.Add(close);

            // WinForms docks controls in reverse order of addition. The status panel, added last,
            // takes the top first, the footer then takes the bottom, and the content fills what
            // remains.
            Controls.Add(content); Controls.Add(footer); Controls.Add(statusPanel);
            // Pressing Escape clicks this button, whose DialogResult of Cancel closes the dialog.
            CancelButton = close;
        }

        private void PaintStatus(object sender, PaintEventArgs e)
        {
            if (status == null) return;
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            Color accent, tint; string headline;
            // Blocked and NoLicense both fall into the default branch, so they share the red
            // colours and the not-licensed headline.
            switch (status.Stage)
            {
                case LicenseStage.Ok:
                    accent = Color.FromArgb(22, 128, 60); tint = Color.FromArgb(232, 246, 236);
                    headline = "Lizenziert für " + status.Kunde; break;
                case LicenseStage.PreWarn:
                    accent = Color.FromArgb(176, 112, 0); tint = Color.FromArgb(255, 245, 224);
                    headline = "Lizenziert für " + status.Kunde; break;
                case LicenseStage.Warn:
                    accent = Color.FromArgb(196, 60, 60); tint = Color.FromArgb(253, 235, 235);
                    headline = "Lizenz abgelaufen"; break;
                default:
                    accent = Color.FromArgb(196, 60, 60); tint = Color.FromArgb(253, 235, 235);
                    headline = "Nicht lizenziert"; break;
            }
            using (var fill = new SolidBrush(tint)) g.FillRectangle(fill, statusPanel.ClientRectangle);
            using (var stripe = new SolidBrush(accent)) g.FillRectangle(stripe, 0, 0, S(6), statusPanel.Height);
            using (var line = new Pen(Theme.Border))
                g.DrawLine(line, 0, statusPanel.Height - 1, statusPanel.Width, statusPanel.Height - 1);

            using (var accentBrush = new SolidBrush(accent))
            using (var inkBrush = new SolidBrush(Theme.Text))
            using (var noWrap = new StringFormat { Trimming = StringTrimming.EllipsisCharacter })
            {
                // The headline box is one line high: the font height plus two pixels for rounding.
                RectangleF headlineRect = new RectangleF(S(22), S(14), statusPanel.Width - S(40),
                    statusFont.GetHeight(g) + 2);
                // The headline is forced onto one line and cut with an ellipsis. The flags are
                // then reset so the message below wraps, keeping the ellipsis only for its last
                // visible line.
                noWrap.FormatFlags = StringFormatFlags.NoWrap;
                g.DrawString(headline, statusFont, accentBrush, headlineRect, noWrap);
                noWrap.FormatFlags = 0;
                // The message starts three pixels below the headline and uses the remaining height
                // less an eight-pixel bottom gap.
                g.DrawString(status.Message, Font, inkBrush,
                    new RectangleF(S(23), headlineRect.Bottom + S(3), statusPanel.Width - S(42),
                    statusPanel.Height - headlineRect.Bottom - S(8)), noWrap);
            }
        }

        private void RefreshStatus()
        {
            status = license.GetStatus();
            // Forces the banner to repaint with the new stage.
            statusPanel.Invalidate();
            bool licensed = status.Licensed;
            // A licensed status shows its own licensee and locks the field. Otherwise the name
            // stored in the license service is shown for editing.
            txtKunde.Text = licensed ? status.Kunde : license.Kunde;
            txtKunde.ReadOnly = licensed;
            btnEnroll.Visible = !licensed;
            // While unlicensed, pressing Enter triggers the request-license button.
            AcceptButton = licensed ? null : btnEnroll;
        }

        private void ShowUpdateState()
        {
            Version staged = UpdateService.StagedVersion();
            // Any staged version makes the restart button visible.
            btnRestart.Visible = staged != null;
            if (staged != null)
            {
                lblUpdate.ForeColor = Theme.Text;
                // ToString(3) shows three version parts, for example 2.4.1.
                lblUpdate.Text = string.Format("Version {0} ist geladen und wird beim nächsten Programmstart eingespielt.",
                    staged.ToString(3));
            }
            else if (settings.UpdateState == "rolledback" || settings.UpdateState == "failed")
            {
                lblUpdate.ForeColor = Color.FromArgb(196, 60, 60);
                lblUpdate.Text = string.Format("Das letzte Update auf Version {0} ist fehlgeschlagen: {1}",
                    settings.UpdateTo, settings.UpdateReason);
            }
            else
            {
                lblUpdate.ForeColor = Theme.Muted;
                lblUpdate.Text = "Neue Fassungen werden beim Programmstart automatisch gesucht und beim darauffolgenden Start eingespielt.";
            }
        }

        private void SetBusy(bool value)
        {
            busy = value; UseWaitCursor = value;
            // The close button is not disabled, so the dialog can close while a call is still
            // running. This is why the finally blocks check IsDisposed before resetting.
            btnEnroll.Enabled = btnPull.Enabled = btnCheck.Enabled = btnRestart.Enabled = !value;
        }

        private void ShowResult(bool ok, string message)
        {
            lblResult.ForeColor = ok ? Color.FromArgb(22, 128, 60) : Color.FromArgb(196, 60, 60);
            lblResult.Text = message;
        }

        private bool StoreKunde()
        {
            // A read-only field means RefreshStatus found a license, so no name is required.
            if (txtKunde.ReadOnly) return true;
            string value = txtKunde.Text.Trim();
            // A name that is empty after trimming stops the action, shows an error and puts the
            // cursor in the field.
            if (value.Length == 0)
            {
                ShowResult(false, "Bitte zuerst den Lizenznehmer eintragen.");
                txtKunde.Focus();
                return false;
            }
            // The trimmed name is saved to settings before any service call is made.
            settings.LicenseKunde = value; settings.Save();
            return true;
        }

        // ----- Async tasks -------------------------------------------------------------

        private async Task EnrollAsync()
        {
            // StoreKunde runs only when no other action is busy, so a rejected click leaves the
            // settings unchanged.
            if (busy || !StoreKunde()) return;
            SetBusy(true);
            try
            {
                KeyValuePair<bool, string> result = await license.EnrollAsync();
                // The early return still passes through finally, which re-enables the buttons.
                if (!result.Key) { ShowResult(false, result.Value); return; }
                // The pull result is ignored here; the refreshed status alone decides which
                // success message is shown.
                await license.PullAsync();
                RefreshStatus();
                if (StatusChanged != null) StatusChanged();
                ShowResult(true, status.Licensed
                    ? "Lizenz übernommen."
                    : "Der Arbeitsplatz wurde bei RALRANIX angemeldet. Sobald die Lizenz ausgestellt ist, holt das Programm sie beim nächsten Start von selbst ab.");
                // The heartbeat is sent only after the status and message are on screen.
                await license.HeartbeatAsync();
            }
            finally { if (!IsDisposed) SetBusy(false); }
        }

        /// <summary>
        /// When showResult is false, the status is refreshed without writing the service's message
        /// to lblResult.
        /// </summary>
        private async Task PullAsync(bool showResult)
        {
            if (busy || !StoreKunde()) return;
            SetBusy(true);
            try
            {
                KeyValuePair<bool, string> result = await license.PullAsync();
                RefreshStatus();
                if (StatusChanged != null) StatusChanged();
                if (showResult) ShowResult(result.Key, result.Value);
                await license.HeartbeatAsync();
            }
            finally { if (!IsDisposed) SetBusy(false); }
        }

        private async Task CheckUpdatesAsync()
        {
            if (busy) return;
            SetBusy(true);
            lblUpdate.ForeColor = Theme.Muted;
            lblUpdate.Text = "Suche nach Updates …";
            // Declared outside the try block so the UpdateException handler can record a failure
            // against the package that was being staged.
            UpdatePackage package = null;
            try
            {
                settings.UpdateFailedVersion = "";            // test a failed version once more
                package = await updates.CheckAsync();
                // The dialog reports "up to date" only when the check finds nothing new and no
                // version is already staged.
                if (package == null && UpdateService.StagedVersion() == null)
                {
                    lblUpdate.ForeColor = Color.FromArgb(22, 128, 60);
                    lblUpdate.Text = "Das Programm ist aktuell.";
                }
                else
                {
                    if (package != null)
                    {
                        lblUpdate.Text = string.Format("Version {0} wird geladen …", package.Version.ToString(3));
                        // Once staging finishes, ShowUpdateState sees the staged version and
                        // reveals the restart button.
                        await updates.StageAsync(package);
                    }
                    ShowUpdateState();
                }
            }
            catch (UpdateException ex)
            {
                // A failure is recorded only when a package was found. An error during the check
                // itself just shows its message.
                if (package != null) updates.RecordFailure(package, ex.Message);
                lblUpdate.ForeColor = Color.FromArgb(196, 60, 60);
                lblUpdate.Text = ex.Message;
            }
            catch (Exception ex)
            {
                lblUpdate.ForeColor = Color.FromArgb(196, 60, 60);
                // A TaskCanceledException is shown as a timeout; other exceptions show their own
                // message.
                lblUpdate.Text = "Die Suche nach Updates ist fehlgeschlagen: "
                    + (ex is TaskCanceledException ? "Zeitüberschreitung." : ex.Message);
            }
            finally { if (!IsDisposed) SetBusy(false); }
        }
    }
}
