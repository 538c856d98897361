/*
 * Main window that reads contacts from Outlook, or generated demo contacts, lets the user filter
 * and check them, and lays the checked addresses out on label sheets for preview and printing.
 * Contacts move through four lists. `all` holds the loaded contacts. `pool` holds those passing
 * the address, category and rule filters, in grid sort order. `view` holds those that also match
 * the search box, and the virtual grid reads from it. `printList` holds the checked pool contacts,
 * which PrintLayout splits into per-sheet plans. The shared `updating` flag mutes control handlers
 * during programmatic changes. An hourly timer refreshes the license and stages updates, and start
 * options run test passes before closing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;

namespace EtikettenDruck
{
    /// <summary>
    /// Every handler and every async method here starts on the UI thread, and its continuations
    /// resume there after each await. Fields are therefore read and written without locking.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Built-in sheet formats are listed before the custom ones in the format box. When no item
        /// is selected, CurrentFormat falls back to element 0 of this list.
        /// </summary>
        readonly List<LabelFormat> builtInFormats = LabelFormat.BuiltIn();
        readonly bool demo;
        readonly string screenshotPath;
        readonly string selfTestPath;
        readonly string testPrintPath;
        /// <summary>
        /// Horizontal screen DPI, read once in the constructor. S scales every pixel size by dpi /
        /// 96, and the same value is passed to dialogs, cards and buttons so they scale alike.
        /// </summary>
        readonly float dpi;
        readonly Settings settings;
        readonly LicenseService license;
        readonly UpdateService updates;
        /// <summary>
        /// Greater than zero only when the program was started after an update was applied. OnShown
        /// then passes it to UpdateService.ConfirmStarted and shows the new version in the status
        /// bar.
        /// </summary>
        readonly int afterUpdateProcessId;
        LicenseStatus licenseStatus = new LicenseStatus();
        /// <summary>
        /// MinValue makes the first OnlineRefreshAsync run check for an update at once, because
        /// more than six hours lie between it and any real time.
        /// </summary>
        DateTime lastUpdateCheck = DateTime.MinValue;

        /// <summary>
        /// Entry of the category checklist. Key is either the category name or NoCategoryKey, and
        /// it is what goes into checkedCategories. Text carries the visible name plus the contact
        /// count, and ToString returns it because the CheckedListBox displays items through
        /// ToString.
        /// </summary>
        class CategoryItem
        {
            public string Key;
            public string Text;
            public override string ToString() { return Text; }
        }

        /// <summary>
        /// Key of the synthetic "(ohne Kategorie)" entry. HasCategory maps it to contacts whose
        /// Categories array is empty. RebuildCategories exempts it from the pruning of real
        /// category names and removes it only when no such contact is left.
        /// </summary>
        const string NoCategoryKey = "\x1ohne";
        /// <summary>
        /// Grid column that shows which address kind is printed. CellFormatting, CellClick,
        /// CellValueNeeded and SortPool all test against this index, so moving the column means
        /// changing only this constant.
        /// </summary>
        const int AddressColumn = 5;

        HeaderBar header;
        ToolStripStatusLabel updateLink;
        System.Windows.Forms.Timer onlineTimer;
        /// <summary>
        /// True while OnlineRefreshAsync runs. The timer tick and the start-up call therefore never
        /// overlap, and RunStartOptionsAsync polls this flag to wait for a running refresh.
        /// </summary>
        bool onlineBusy;
        /// <summary>
        /// Set after UpdateService.ApplyStaged succeeds. OnFormClosing then skips settings.Save,
        /// and a later ApplyUpdateNow skips its own save as well.
        /// </summary>
        bool closeWithoutSaving;

        OutlookService outlook;
        /// <summary>
        /// Folder whose contacts are currently in `all`. Its StoreId is used to read notes and
        /// details, and its EntryId lets LoadContactsAsync tell a reload of the same folder from a
        /// switch to another one.
        /// </summary>
        FolderInfo loadedFolder;
        /// <summary>
        /// Blocks a second ShowContactAsync while one is still fetching details or showing its
        /// dialog. Without it, a double-click plus a menu click could open two dialogs.
        /// </summary>
        bool showingContact;
        /// <summary>
        /// Set while EnsureNotesAsync runs, so only one run reads notes at a time. A request
        /// arriving during a run is picked up again by that run's finally block.
        /// </summary>
        bool notesLoading;
        /// <summary>
        /// Every contact of the loaded folder. It is replaced as a whole on each load, and
        /// EnsureNotesAsync compares references to this list to notice that a new folder arrived.
        /// </summary>
        List<Contact> all = new List<Contact>();
        /// <summary>
        /// Subset of `all` passing the address, category and rule filters, sorted by SortPool.
        /// Checked contacts in here are printed even when the search box hides them from the grid.
        /// </summary>
        List<Contact> pool = new List<Contact>();
        /// <summary>
        /// Either `pool` itself, when the search box is empty, or a filtered copy of it. Grid row
        /// indexes are indexes into this list, so every grid handler bounds-checks against
        /// view.Count.
        /// </summary>
        List<Contact> view = new List<Contact>();
        /// <summary>
        /// Uses culture-aware, case-insensitive comparison, like the counts dictionary in
        /// RebuildCategories. A checked key survives a rebuild only while some contact still
        /// carries that category.
        /// </summary>
        readonly HashSet<string> checkedCategories = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        readonly List<FilterRow> filterRows = new List<FilterRow>();
        /// <summary>
        /// Rules of the filter rows whose IsActive is true. FiltersChanged rebuilds the list, and
        /// MatchesRules evaluates it for every contact in RefreshPool.
        /// </summary>
        List<FilterRule> activeRules = new List<FilterRule>();
        /// <summary>
        /// Label positions marked as missing, stored as page * 10000 + position, the encoding done
        /// by Key. Together with startByPage these are the marks that ClearMarks drops when the
        /// sheet format changes.
        /// </summary>
        readonly HashSet<long> skipped = new HashSet<long>();
        /// <summary>
        /// Per sheet, the position where printing starts. IsSkipped treats every position below it
        /// as skipped, without storing each one in `skipped`.
        /// </summary>
        readonly Dictionary<int, int> startByPage = new Dictionary<int, int>();
        /// <summary>
        /// Checked contacts of `pool`, in pool order. The non-negative entries in `pages` index
        /// into this list.
        /// </summary>
        List<Contact> printList = new List<Contact>();
        /// <summary>
        /// One plan per sheet from PrintLayout.Compute. BuildSlots reads each entry as -2 for a
        /// skipped position, -1 for an empty one, or an index into printList.
        /// </summary>
        List<int[]> pages = new List<int[]>();
        int currentPage;
        /// <summary>
        /// 1 is the Name column, which sorts by SortName. Column 0, the checkbox, is never a sort
        /// column.
        /// </summary>
        int sortColumn = 1;
        bool sortAscending = true;
        /// <summary>
        /// While true, control event handlers return at once. Code sets it around programmatic
        /// changes to list items, check states and selections, so that they do not trigger
        /// filtering or settings writes.
        /// </summary>
        bool updating;
        /// <summary>
        /// Increased by every LoadContactsAsync call. A load whose ticket is no longer the latest
        /// discards its result and leaves the busy state to the newer load.
        /// </summary>
        int loadTicket;

        SplitContainer splitOuter, splitInner;
        ComboBox cboFolder, cboCategoryMode, cboCombine, cboFormat, cboAddress, cboFont;
        FlatButton btnReload, btnAddFilter, btnSelectAll, btnSelectNone, btnFormats, btnPrev, btnNext, btnResetMarks, btnPrint;
        LinkLabel lnkResetFilters;
        CheckedListBox lstCategories;
        FlowLayoutPanel filterPanel;
        Label lblFilterHint, lblFound, lblCount, lblPage, lblSummary, lblHint;
        TextBox txtSearch, txtHomeCountry;
        DataGridView grid;
        CheckBox chkHideNoAddress, chkCompany, chkCountry, chkBorders, chkFallback;
        NumericUpDown numFontSize, numPadding, numOffsetX, numOffsetY;
        SheetPreview preview;
        ToolStripStatusLabel status;
        Font semibold;
        /// <summary>
        /// Tooltips stay up for 20,000 ms, that is 20 seconds, long enough to read the multi-line
        /// address and filter explanations.
        /// </summary>
        readonly ToolTip tip = new ToolTip { AutoPopDelay = 20000 };

        // ----- Grundlagen -----

        public MainForm(Settings settings, bool demo, string screenshotPath, string selfTestPath, string testPrintPath, int afterUpdateProcessId)
        {
            this.settings = settings;
            this.afterUpdateProcessId = afterUpdateProcessId;
            license = new LicenseService(settings);
            updates = new UpdateService(settings, license);
            this.demo = demo;
            this.screenshotPath = screenshotPath;
            this.selfTestPath = selfTestPath;
            this.testPrintPath = testPrintPath;
            // A Graphics object for the desktop window, handle zero, yields the system DPI before
            // any form handle exists.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                dpi = g.DpiX;

            Text = "Etikettendruck aus Outlook-Kontakten" + (demo ? "  –  DEMO-DATEN" : "");
            Font = Theme.Regular(9f);
            semibold = Theme.Semibold(9f);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            // Automatic scaling is off because every size in this form is already scaled by hand
            // through S.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // The window is capped to the working area minus a margin. At 96 dpi on a 1366 × 728
            // working area this gives 1346 × 708 instead of 1560 × 960.
            Size = new Size(Math.Min(S(1560), wa.Width - S(20)), Math.Min(S(960), wa.Height - S(20)));
            MinimumSize = new Size(Math.Min(S(1180), wa.Width), Math.Min(S(680), wa.Height));
            Icon appIcon = Theme.AppIcon();
            if (appIcon != null) Icon = appIcon;

            // BuildUi must run first, because ApplySettingsToUi writes into the controls it
            // creates.
            BuildUi();
            ApplySettingsToUi();
        }

        /// <summary>
        /// Rounds to whole pixels. At 144 dpi, S(10) = 10 × 144 / 96 = 15, and S(58) = 87.
        /// </summary>
        int S(int value)
        {
            return (int)Math.Round(value * dpi / 96f);
        }

        // ----- Lizenz, Aktualisierung -----

        bool OnlineAllowed
        {
            // Because && binds tighter than ||, online work is allowed either when none of the
            // three test paths is set, or whenever the environment variable checked here holds
            // non-blank text, even during a test run.
            get { return screenshotPath == null && selfTestPath == null && testPrintPath == null
                    || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ETIKETTENDRUCK_PORTAL")); }
        }

        /// <summary>
        /// Takes a fresh status from the license service and maps its stage to header text and
        /// colour. Ok is shown muted, PreWarn orange with the expiry date, Warn red. Every other
        /// stage gets the red "not licensed" text with an empty customer.
        /// </summary>
        void RefreshLicense()
        {
            licenseStatus = license.GetStatus();
            Color warn = Color.FromArgb(160, 100, 0);
            Color bad = Color.FromArgb(190, 50, 50);
            switch (licenseStatus.Stage)
            {
                case LicenseStage.Ok:
                    header.SetLicense("Lizenziert für", licenseStatus.Kunde, Theme.Muted);
                    break;
                case LicenseStage.PreWarn:
                    header.SetLicense(string.Format("Lizenz läuft am {0:dd.MM.yyyy} ab   ·   lizenziert für", licenseStatus.GueltigBis),
                                      licenseStatus.Kunde, warn);
                    break;
                case LicenseStage.Warn:
                    header.SetLicense("Lizenz abgelaufen – bitte verlängern lassen   ·   lizenziert für",
                                      licenseStatus.Kunde, bad);
                    break;
                default:
                    header.SetLicense("Nicht lizenziert – zum Freischalten hier klicken", "", bad);
                    break;
            }
        }

        /// <summary>
        /// Opens the license dialog modally. While it is open, the header follows each
        /// StatusChanged event. Afterwards the license text and the update link are refreshed,
        /// because the dialog may have licensed the workstation or staged an update.
        /// </summary>
        void ShowLicenseDialog()
        {
            bool restart;
            using (LicenseForm form = new LicenseForm(settings, license, updates, dpi))
            {
                form.StatusChanged += delegate { RefreshLicense(); };
                form.ShowDialog(this);
                restart = form.RestartRequested;
            }
            RefreshLicense();
            ShowUpdateLink();
            // The restart request is read before the dialog is disposed, and acted on only after
            // disposal, so ApplyUpdateNow closes this form with no dialog left open.
            if (restart) ApplyUpdateNow();
        }

        void ShowUpdateLink()
        {
            // A non-null staged version means an update package is ready to be applied. Only then
            // does the status-bar link appear.
            Version staged = UpdateService.StagedVersion();
            updateLink.Visible = staged != null;
            if (staged == null) return;
            // ToString(3) shows major, minor and build.
            updateLink.Text = "Version " + staged.ToString(3) + " ist bereit – jetzt einspielen (Neustart)";
            updateLink.ToolTipText = "Die neue Fassung wird sonst beim nächsten Programmstart von selbst eingespielt.";
        }

        /// <summary>
        /// Does nothing when nothing is staged. Settings are saved before applying, because on
        /// success the form closes with closeWithoutSaving set and OnFormClosing will not save
        /// again.
        /// </summary>
        void ApplyUpdateNow()
        {
            if (UpdateService.StagedVersion() == null) return;
            if (!closeWithoutSaving) settings.Save();
            UseWaitCursor = true;
            status.Text = "Die neue Fassung wird eingespielt …";
            // Refresh paints the wait cursor and status text at once, before the apply call runs.
            Refresh();
            string error;
            if (UpdateService.ApplyStaged(settings, "manuell", out error))
            {
                closeWithoutSaving = true;           // die neue Fassung startet das Programm neu
                Close();
                return;
            }
            // Failure path: the link is shown again so the user can retry, and the outcome is
            // reported through SendHeartbeat.
            UseWaitCursor = false;
            ShowUpdateLink();
            status.Text = "Das Update konnte nicht eingespielt werden.";
            MessageBox.Show(this, "Das Update konnte nicht eingespielt werden:\n\n" + error
                + "\n\nDas Programm läuft mit der bisherigen Fassung weiter.",
                "Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            SendHeartbeat();
        }

        /// <summary>
        /// Fire-and-forget. After a successful heartbeat it stores the current UpdateKey, so
        /// OnlineRefreshAsync can tell whether the update state has changed since the last report.
        /// </summary>
        async void SendHeartbeat()
        {
            if (!OnlineAllowed || !await license.HeartbeatAsync()) return;
            settings.UpdateReportedKey = UpdateKey();
        }

        /// <summary>
        /// Fingerprint of the update state, e.g. state, from-version, to-version and time joined
        /// with "|". Any change to one of the four values yields a different key and triggers a
        /// heartbeat on the next refresh.
        /// </summary>
        string UpdateKey()
        {
            return string.Join("|", settings.UpdateState, settings.UpdateFrom, settings.UpdateTo, settings.UpdateTime);
        }

        // Stündlich: Lizenz holen und Stand melden; alle sechs Stunden nach einer neuen Fassung sehen und sie bereitlegen
        async Task OnlineRefreshAsync()
        {
            // Skips when a refresh is already running, when online work is not allowed, or when
            // the form has been disposed. The flag is cleared in finally, so an exception cannot
            // leave it set.
            if (onlineBusy || !OnlineAllowed || IsDisposed) return;
            onlineBusy = true;
            try
            {
                // The license is pulled only when a customer name is present, that is, once the
                // workstation has a license to refresh.
                if (license.Kunde.Length > 0)
                {
                    LicenseStage before = licenseStatus.Stage;
                    await license.PullAsync();
                    if (IsDisposed) return;
                    RefreshLicense();
                    // A heartbeat is sent when the service reports one due (argument 12), when the
                    // license stage changed through the pull, or when the update state differs
                    // from the last reported key.
                    if (license.HeartbeatDue(12) || licenseStatus.Stage != before || settings.UpdateReportedKey != UpdateKey())
                        if (await license.HeartbeatAsync()) settings.UpdateReportedKey = UpdateKey();
                }
                // Checks for a new version at most every six hours, and not while one is already
                // staged waiting to be applied.
                if ((DateTime.UtcNow - lastUpdateCheck).TotalHours >= 6 && UpdateService.StagedVersion() == null)
                {
                    // The timestamp is set before the check. A failed or throwing check therefore
                    // waits another six hours instead of repeating every hour.
                    lastUpdateCheck = DateTime.UtcNow;
                    UpdatePackage package = null;
                    try
                    {
                        package = await updates.CheckAsync();
                        if (package != null) await updates.StageAsync(package);
                    }
                    catch (UpdateException error)
                    {
                        // A failure is recorded only when a package was found, i.e. staging
                        // failed. A failure inside CheckAsync leaves package null, so there is
                        // nothing to record.
                        if (package != null)
                        {
                            updates.RecordFailure(package, error.Message);
                            if (await license.HeartbeatAsync()) settings.UpdateReportedKey = UpdateKey();
                        }
                    }
                    catch (Exception) { }
                }
                // After every pass the link is updated, so a freshly staged version becomes
                // visible without a restart.
                if (!IsDisposed) ShowUpdateLink();
            }
            catch (Exception) { }                             // kein Absturz von einem zweitrangigen Vorgang aus
            finally { onlineBusy = false; }
        }

        // ----- Oberfläche aufbauen -----

        Label L(string text)
        {
            // Left-anchored plain label with small side margins, used for inline captions such as
            // "pt" and "mm" inside Row.
            return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left,
                               Margin = new Padding(S(3), 0, S(2), 0) };
        }

        Label Caption(string text)
        {
            // Section caption in the semibold font, left-anchored, for headings above the filter
            // blocks.
            return new Label { Text = text, AutoSize = true, Font = semibold, Anchor = AnchorStyles.Left,
                               Margin = new Padding(S(1), 0, 0, 0) };
        }

        LinkLabel Link(string text)
        {
            // Right-anchored link styled with the theme accent. Its disabled colour is grey, which
            // matters for "Filter zurücksetzen", whose Enabled state RefreshPool toggles.
            return new LinkLabel { Text = text, AutoSize = true, Anchor = AnchorStyles.Right,
                                   Margin = new Padding(S(8), 0, S(1), 0),
                                   LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentDown,
                                   DisabledLinkColor = Color.FromArgb(160, 166, 176),
                                   LinkBehavior = LinkBehavior.HoverUnderline };
        }

        /// <summary>
        /// Horizontal, non-wrapping row that sizes to its content. Non-label controls are anchored
        /// left; labels keep the Left anchor they already got from L.
        /// </summary>
        FlowLayoutPanel Row(params Control[] controls)
        {
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                                        WrapContents = false, Margin = new Padding(0, S(3), 0, S(3)) };
            foreach (Control c in controls)
            {
                if (!(c is Label)) c.Anchor = AnchorStyles.Left;
                row.Controls.Add(c);
            }
            return row;
        }

        /// <summary>
        /// Arguments come in pairs of control and width, e.g. Line(0, cboFolder, 100, btnReload, 0)
        /// builds two columns. A width of exactly 100 makes a percent column that takes the
        /// remaining space; any other value makes an AutoSize column.
        /// </summary>
        TableLayoutPanel Line(int topMargin, params object[] controlsAndWidths)
        {
            int count = controlsAndWidths.Length / 2;
            TableLayoutPanel t = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true,
                                                        ColumnCount = count, RowCount = 1,
                                                        Margin = new Padding(0, S(topMargin), 0, S(3)) };
            for (int i = 0; i < count; i++)
            {
                Control c = (Control)controlsAndWidths[2 * i];
                int widthPercent = (int)controlsAndWidths[2 * i + 1];
                // A value like 50 does not make a 50 % column: every value except 100 falls
                // through to AutoSize.
                if (widthPercent == 100) t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                else t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                t.Controls.Add(c, i, 0);
            }
            return t;
        }

        /// <summary>
        /// Wraps a control in a panel with one pixel of padding. The panel's border-coloured
        /// background shows through that padding as a thin frame around the filling inner control.
        /// </summary>
        Panel Bordered(Control inner)
        {
            Panel p = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1), BackColor = Theme.Border,
                                  Margin = new Padding(S(1), S(2), S(1), S(2)) };
            inner.Dock = DockStyle.Fill;
            p.Controls.Add(inner);
            return p;
        }

        /// <summary>
        /// Secondary-style flat button with the form's DPI.
        /// </summary>
        FlatButton B(string text)
        {
            return new FlatButton(text, ButtonKind.Secondary, dpi);
        }

        /// <summary>
        /// Right-aligned number box S(58) pixels wide. The min, max, decimals and step given here
        /// bound every value the settings can receive from it.
        /// </summary>
        NumericUpDown Num(decimal min, decimal max, int decimals, decimal step)
        {
            return new NumericUpDown { Minimum = min, Maximum = max, DecimalPlaces = decimals, Increment = step,
                                       Width = S(58), TextAlign = HorizontalAlignment.Right };
        }

        LabelFormat CurrentFormat
        {
            // The selected sheet format, or the first built-in one when nothing is selected, e.g.
            // after the list was cleared.
            get { return cboFormat.SelectedItem as LabelFormat ?? builtInFormats[0]; }
        }

        /// <summary>
        /// Builds the three cards inside two splitters, then the status strip and the header, and
        /// finally shows the license state in the header.
        /// </summary>
        void BuildUi()
        {
            // Layout is suspended until every control has been added, and ResumeLayout(true) then
            // lays everything out in one pass.
            SuspendLayout();

            // --- Spalten und Zeilen, die sich bewegen lassen ---
            splitOuter = new SplitContainer { Dock = DockStyle.Fill, SplitterWidth = S(8), FixedPanel = FixedPanel.Panel1 };
            // The outer splitter was created just above with FixedPanel.Panel1, so the filter card
            // keeps its width when the window is resized. The inner one splits the contacts card
            // from the label card, and ArrangeSplitters sets both distances after load.
            splitInner = new SplitContainer { Dock = DockStyle.Fill, SplitterWidth = S(8) };
            splitOuter.Panel1.Controls.Add(BuildFilterCard());
            splitOuter.Panel2.Controls.Add(splitInner);
            splitInner.Panel1.Controls.Add(BuildContactsCard());
            splitInner.Panel2.Controls.Add(BuildLabelCard());

            // --- Kopf- und Fußzeile außen herum ---
            Panel middle = new Panel { Dock = DockStyle.Fill, Padding = new Padding(S(10), S(10), S(10), S(6)) };
            middle.Controls.Add(splitOuter);

            StatusStrip bar = new StatusStrip { BackColor = Theme.Window };
            status = new ToolStripStatusLabel("Bereit") { Spring = true, TextAlign = ContentAlignment.MiddleLeft,
                                                          ForeColor = Theme.Muted };
            updateLink = new ToolStripStatusLabel("") { IsLink = true, LinkColor = Theme.Accent,
                ActiveLinkColor = Theme.AccentDown, LinkBehavior = LinkBehavior.HoverUnderline, Visible = false };
            // Clicking the update link applies the staged version at once. ShowUpdateLink keeps
            // the link hidden while nothing is staged.
            updateLink.Click += delegate { ApplyUpdateNow(); };
            bar.ShowItemToolTips = true;
            bar.Items.Add(status);
            bar.Items.Add(updateLink);

            header = new HeaderBar(dpi) { SubTitle = "aus Outlook-Kontakten   ·   Version " + LicenseService.AppVersion() };
            header.LicenseClicked += delegate { ShowLicenseDialog(); };

            // The fill panel is added first. WinForms docks the last-added controls first, so the
            // status strip and header claim their edges before the middle panel fills the rest.
            Controls.Add(middle);
            Controls.Add(bar);
            Controls.Add(header);
            ResumeLayout(true);
            // The header exists only now, so the license text can be set here and not any earlier.
            RefreshLicense();
        }

        // Links: Ordner und Kategorien, darunter die weiteren Filter
        Control BuildFilterCard()
        {
            // Filter card with nine rows in one column: folder caption, folder line, category
            // caption, category mode, category list, filter caption, filter panel, address
            // checkbox and result line.
            Card card = new Card(1, "Kontakte filtern", null, dpi);
            TableLayoutPanel t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9 };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Rows 4 and 6, the category list and the filter panel, share all spare height in the
            // ratio 44 to 56. All other rows size to their content.
            foreach (int weight in new[] { 0, 0, 0, 0, 44, 0, 56, 0, 0 })
                t.RowStyles.Add(weight == 0 ? new RowStyle(SizeType.AutoSize)
                                            : new RowStyle(SizeType.Percent, weight));

            cboFolder = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill,
                                       Margin = new Padding(S(1), S(4), S(3), S(3)), DropDownWidth = S(420) };
            // Changing the folder loads its contacts. Programmatic selections made inside an
            // updating block, as in StartOutlookAsync, do not trigger a load.
            cboFolder.SelectedIndexChanged += async delegate
            {
                if (updating) return;
                FolderInfo f = cboFolder.SelectedItem as FolderInfo;
                if (f != null) await LoadContactsAsync(f);
            };
            btnReload = B("Neu laden");
            // With a folder selected, it is reloaded. Otherwise the whole connection is retried,
            // which also refills the folder list.
            btnReload.Click += async delegate
            {
                FolderInfo folder = cboFolder.SelectedItem as FolderInfo;
                if (folder != null) await LoadContactsAsync(folder);
                else await StartOutlookAsync();
            };
            tip.SetToolTip(btnReload, "Kontakte erneut aus Outlook lesen, z. B. nach Änderungen an Kategorien oder Adressen.");

            LinkLabel lnkAll = Link("Alle"), lnkNone = Link("Keine");
            lnkAll.LinkClicked += delegate { SetAllCategories(true); };
            lnkNone.LinkClicked += delegate { SetAllCategories(false); };

            cboCategoryMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill,
                                             Margin = new Padding(S(1), S(2), S(1), S(3)) };
            // The item order fixes the index that MatchesCategory receives: 0 = any checked
            // category, 1 = all checked categories, 2 = none of them.
            cboCategoryMode.Items.AddRange(new object[] {
                "Kontakt hat mindestens eine der angehakten", "Kontakt hat alle angehakten", "Kontakt hat keine der angehakten" });
            cboCategoryMode.SelectedIndex = 0;
            cboCategoryMode.SelectedIndexChanged += delegate { if (!updating) RefreshPool(); };

            lstCategories = new CheckedListBox { CheckOnClick = true, IntegralHeight = false, BorderStyle = BorderStyle.None };
            // ItemCheck fires before the check state changes, so the new state has to be read from
            // e.NewValue, not from the list.
            lstCategories.ItemCheck += delegate (object sender, ItemCheckEventArgs e)
            {
                if (updating) return;
                CategoryItem item = (CategoryItem)lstCategories.Items[e.Index];
                if (e.NewValue == CheckState.Checked) checkedCategories.Add(item.Key);
                else checkedCategories.Remove(item.Key);
                RefreshPool();
            };

            // Index 1 means "einer muss zutreffen" (OR). RefreshPool treats every other index as
            // AND.
            cboCombine = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = S(160),
                                        Anchor = AnchorStyles.Right, Margin = new Padding(S(3), 0, S(1), 0) };
            cboCombine.Items.AddRange(new object[] { "alle müssen zutreffen", "einer muss zutreffen" });
            cboCombine.SelectedIndex = 0;
            cboCombine.SelectedIndexChanged += delegate { if (!updating) RefreshPool(); };
            tip.SetToolTip(cboCombine, "Legt fest, wie mehrere Filterzeilen verknüpft werden:\n"
                + "„alle müssen zutreffen“ = UND, „einer muss zutreffen“ = ODER.\n"
                + "Die Kategorien-Auswahl gilt immer zusätzlich.");

            // Vertical, scrollable panel that holds the filter rows, followed by the add button
            // and the example hint.
            filterPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false,
                                                AutoScroll = true, Padding = new Padding(S(7), S(7), S(7), S(4)),
                                                BackColor = Theme.Surface };
            btnAddFilter = B("+  Filter hinzufügen");
            btnAddFilter.Margin = new Padding(0, 0, 0, S(6));
            btnAddFilter.Click += delegate { AddFilterRow(null); };
            lblFilterHint = new Label { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(0, S(2), 0, 0),
                Text = "Beispiele:  PLZ beginnt mit 80, 81  ·  Ort ist gleich Berlin  ·  Firma ist nicht leer  ·  PLZ liegt zwischen 2 bis 4  ·  Notizen enthält Weihnachtskarte" };
            filterPanel.Controls.Add(btnAddFilter);
            filterPanel.Controls.Add(lblFilterHint);
            // Whenever the panel's inner width changes, for example when the scrollbar appears,
            // the rows are re-fitted to the new width.
            filterPanel.ClientSizeChanged += delegate { SizeFilterRows(); };

            chkHideNoAddress = new CheckBox { Text = "Kontakte ohne Adresse ausblenden", AutoSize = true,
                                              Margin = new Padding(S(2), S(8), 0, S(2)) };
            // Besides filtering, this changes the category counts, because RebuildCategories
            // counts only contacts that pass the address filter.
            chkHideNoAddress.CheckedChanged += delegate
            {
                if (updating) return;
                settings.HideWithoutAddress = chkHideNoAddress.Checked;
                RebuildCategories();
                RefreshPool();
            };

            lblFound = new Label { AutoSize = true, Anchor = AnchorStyles.Left, Font = semibold,
                                   Margin = new Padding(S(1), 0, 0, 0) };
            lnkResetFilters = Link("Filter zurücksetzen");
            lnkResetFilters.LinkClicked += delegate { ResetFilters(); };

            // The controls are placed into rows 0 to 8, matching the nine row styles set above.
            t.Controls.Add(Caption("Kontaktordner"), 0, 0);
            t.Controls.Add(Line(0, cboFolder, 100, btnReload, 0), 0, 1);
            t.Controls.Add(Line(8, Caption("Kategorien"), 100, lnkAll, 0, lnkNone, 0), 0, 2);
            t.Controls.Add(cboCategoryMode, 0, 3);
            t.Controls.Add(Bordered(lstCategories), 0, 4);
            t.Controls.Add(Line(10, Caption("Weitere Filter"), 100, cboCombine, 0), 0, 5);
            t.Controls.Add(Bordered(filterPanel), 0, 6);
            t.Controls.Add(chkHideNoAddress, 0, 7);
            t.Controls.Add(Line(6, lblFound, 100, lnkResetFilters, 0), 0, 8);
            card.Controls.Add(t);
            return card;
        }

        // Die Filterzeilen nehmen die volle Breite des Filterbereichs ein
        void SizeFilterRows()
        {
            // Usable width inside the panel padding. Below S(80), i.e. while the panel is still
            // collapsed during layout, nothing is resized.
            int w = filterPanel.ClientSize.Width - filterPanel.Padding.Horizontal;
            if (w < S(80)) return;
            foreach (FilterRow row in filterRows)
                if (row.Width != w) row.Width = w;
            lblFilterHint.MaximumSize = new Size(w, 0);
        }

        void AddFilterRow(FilterRule initial)
        {
            // GetSuggestions is passed in, so the row can ask for value lists from the current
            // contacts for the field the user picks.
            FilterRow row = new FilterRow(dpi, GetSuggestions, initial);
            row.Changed += FiltersChanged;
            // Removing a row detaches and disposes it, shows the example hint again once no row is
            // left, and re-filters.
            row.RemoveRequested += delegate (FilterRow r)
            {
                filterRows.Remove(r);
                filterPanel.Controls.Remove(r);
                r.Dispose();
                lblFilterHint.Visible = filterRows.Count == 0;
                FiltersChanged();
            };
            filterRows.Add(row);
            filterPanel.Controls.Add(row);
            // Controls start as [add button, hint], and a new row is appended at the end. Moving
            // it to index Count - 1 keeps all rows in creation order above the button: the first
            // row goes to 0, the second to 1.
            filterPanel.Controls.SetChildIndex(row, filterRows.Count - 1);
            lblFilterHint.Visible = false;
            SizeFilterRows();
            // Keeps the add button visible after the list grows, so further rows can be added
            // without scrolling.
            filterPanel.ScrollControlIntoView(btnAddFilter);
            FiltersChanged();
        }

        void FiltersChanged()
        {
            // Only active rules take part, e.g. a row whose value is still blank may count as
            // inactive. RefreshPool then re-applies every filter.
            activeRules = filterRows.Select(r => r.Rule).Where(r => r.IsActive).ToList();
            RefreshPool();
            // Any row on the Notes field, even an inactive one, starts the full reading of notes,
            // so that the notes are complete once its value is typed.
            if (filterRows.Any(r => r.Rule.Field == FilterField.Notes))
                EnsureNotesAsync();
        }

        // Sobald nach Notizen gefiltert wird, müssen vorher alle vollständig gelesen sein
        async void EnsureNotesAsync()
        {
            // Skipped in demo mode, without a connection or folder, and while another run is busy;
            // that run's finally block starts another run when needed.
            if (demo || outlook == null || loadedFolder == null || notesLoading) return;
            // The reference to the current list is kept so that a later folder load, which
            // replaces `all`, can be detected.
            List<Contact> list = all;
            // Only contacts with an EntryId can be read again, so contacts without one are never
            // in the pending list.
            List<Contact> pending = list.Where(c => !c.NotesComplete && c.EntryId.Length > 0).ToList();
            if (pending.Count == 0) return;
            notesLoading = true;
            FolderInfo folder = loadedFolder;
            try
            {
                // Notes are read in batches of 50. For 120 pending contacts that is 0–49, 50–99
                // and 100–119, with progress shown as 50, 100 and 120 of 120.
                for (int i = 0; i < pending.Count; i += 50)
                {
                    if (IsDisposed || !ReferenceEquals(all, list)) break;   // inzwischen ein anderer Ordner
                    List<Contact> chunk = pending.GetRange(i, Math.Min(50, pending.Count - i));
                    Dictionary<string, string> notes = await outlook.GetNotesAsync(
                        chunk.Select(c => c.EntryId).ToList(), folder.StoreId);
                    foreach (Contact c in chunk)
                    {
                        string text;
                        // A contact missing from the result keeps its loaded notes, but it is
                        // still marked complete so it is not requested again.
                        if (notes.TryGetValue(c.EntryId, out text)) c.Notes = text;
                        c.NotesComplete = true;
                    }
                    if (!IsDisposed) status.Text = "Notizen werden vollständig gelesen …  "
                        + Math.Min(i + 50, pending.Count).ToString("N0") + " von " + pending.Count.ToString("N0");
                }
                if (!IsDisposed && ReferenceEquals(all, list))
                {
                    status.Text = "Notizen vollständig gelesen.";
                    // The pool is re-filtered only if a notes rule is active. For an inactive
                    // notes row nothing has changed yet.
                    if (activeRules.Any(r => r.Field == FilterField.Notes)) RefreshPool();
                }
            }
            catch (Exception) { if (!IsDisposed) status.Text = "Die Notizen konnten nicht vollständig gelesen werden; der Filter berücksichtigt bei langen Notizen nur den Anfang."; }
            finally
            {
                notesLoading = false;
                // A folder loaded or reloaded meanwhile found this run busy, so its notes are read
                // now.
                if (!IsDisposed && !ReferenceEquals(all, list) && filterRows.Any(r => r.Rule.Field == FilterField.Notes))
                    EnsureNotesAsync();
            }
        }

        /// <summary>
        /// Clears categories, both mode boxes and every filter row with handlers muted, then
        /// re-filters once through FiltersChanged instead of once per change.
        /// </summary>
        void ResetFilters()
        {
            updating = true;
            checkedCategories.Clear();
            for (int i = 0; i < lstCategories.Items.Count; i++) lstCategories.SetItemChecked(i, false);
            cboCategoryMode.SelectedIndex = 0;
            cboCombine.SelectedIndex = 0;
            foreach (FilterRow row in filterRows) { filterPanel.Controls.Remove(row); row.Dispose(); }
            filterRows.Clear();
            lblFilterHint.Visible = true;
            updating = false;
            FiltersChanged();
        }

        /// <summary>
        /// Distinct, sorted values of the chosen field across all loaded contacts. Address fields
        /// use the address kind currently set. Null means "no list", both for fields without
        /// suggestions and for lists over 3000 entries.
        /// </summary>
        string[] GetSuggestions(FilterField field)
        {
            AddressKind kind = settings.AddressKind;
            IEnumerable<string> values;
            switch (field)
            {
                case FilterField.Company: values = all.Select(c => c.Company); break;
                case FilterField.Department: values = all.Select(c => c.Department); break;
                case FilterField.JobTitle: values = all.Select(c => c.JobTitle); break;
                case FilterField.City: values = all.Select(c => c.GetAddress(kind).City); break;
                case FilterField.State: values = all.Select(c => c.GetAddress(kind).State); break;
                case FilterField.Country: values = all.Select(c => c.GetAddress(kind).Country); break;
                case FilterField.Category: values = all.SelectMany(c => c.Categories); break;
                default: return null;
            }
            // Blank values are dropped, and duplicates differing only in case are merged, e.g.
            // "Berlin" and "berlin" become one entry.
            string[] result = values.Where(v => v.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase)
                                    .OrderBy(v => v, StringComparer.CurrentCultureIgnoreCase).ToArray();
            return result.Length > 3000 ? null : result;    // eine zu lange Liste wäre unübersichtlich
        }

        Control BuildContactsCard()
        {
            // Contacts card: the search box on top, the grid filling the middle, and the
            // bulk-check buttons with the count label below.
            Card card = new Card(2, "Kontakte auswählen", "Häkchen = Etikett wird gedruckt", dpi);
            TableLayoutPanel t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            txtSearch = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(S(1), S(1), S(1), S(6)) };
            Theme.SetCue(txtSearch, "In der Liste suchen (Name, Firma, Ort, PLZ) …");
            // Each keystroke filters `pool` again. It does not touch the category or rule filters.
            txtSearch.TextChanged += delegate { RefreshView(); };

            BuildGrid();

            btnSelectAll = B("Alle anhaken");
            btnSelectNone = B("Alle abhaken");
            btnSelectAll.Click += delegate { SetSelection(true); };
            btnSelectNone.Click += delegate { SetSelection(false); };
            tip.SetToolTip(btnSelectAll, "Hakt alle angezeigten Kontakte an.");
            tip.SetToolTip(btnSelectNone, "Entfernt das Häkchen bei allen angezeigten Kontakten.\nTipp: Mehrere Zeilen markieren und die Leertaste drücken schaltet sie gemeinsam um.");
            lblCount = L("");
            lblCount.ForeColor = Theme.Muted;
            lblCount.Margin = new Padding(S(8), 0, 0, 0);
            FlowLayoutPanel bottom = Row(btnSelectAll, btnSelectNone, lblCount);
            bottom.Margin = new Padding(0, S(6), 0, 0);

            t.Controls.Add(txtSearch, 0, 0);
            t.Controls.Add(Bordered(grid), 0, 1);
            t.Controls.Add(bottom, 0, 2);
            card.Controls.Add(t);
            return card;
        }

        /// <summary>
        /// Virtual-mode grid: rows hold no data and ask CellValueNeeded for each cell value from
        /// `view`. Checkbox edits come back through CellValuePushed.
        /// </summary>
        void BuildGrid()
        {
            // EditOnEnter lets a single click toggle the checkbox. The text columns are read-only,
            // so only column 0 is ever edited.
            grid = new DataGridView
            {
                VirtualMode = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, AllowUserToOrderColumns = false, RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Theme.Surface, BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal, GridColor = Theme.Line,
                EnableHeadersVisualStyles = false, ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = S(30),
                EditMode = DataGridViewEditMode.EditOnEnter
            };
            grid.RowTemplate.Height = S(26);
            grid.DefaultCellStyle.BackColor = Theme.Surface;
            grid.DefaultCellStyle.ForeColor = Theme.Text;
            grid.DefaultCellStyle.SelectionBackColor = Theme.Selection;
            grid.DefaultCellStyle.SelectionForeColor = Theme.Text;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Surface;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Muted;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Theme.Surface;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Theme.Muted;
            grid.ColumnHeadersDefaultCellStyle.Font = semibold;
            // DoubleBuffered is protected on DataGridView, so it is set through reflection to cut
            // flicker while scrolling.
            typeof(DataGridView).GetProperty("DoubleBuffered", BindingFlags.NonPublic | BindingFlags.Instance)
                                .SetValue(grid, true, null);

            // Column 0 holds the print checkbox, so the text columns follow at indexes 1 to 6:
            // Name, Firma, PLZ, Ort, Adresse, Kategorien.
            grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "", Width = S(32), Resizable = DataGridViewTriState.False });
            string[] headers = { "Name", "Firma", "PLZ", "Ort", "Adresse", "Kategorien" };
            int[] fill = { 28, 26, 0, 20, 0, 22 };                 // Teile der verteilbaren Breite
            int[] fixedWidth = { 0, 0, 58, 0, 106, 0 };
            for (int i = 0; i < headers.Length; i++)
            {
                DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn { HeaderText = headers[i], ReadOnly = true,
                    SortMode = DataGridViewColumnSortMode.Programmatic, MinimumWidth = S(50) };
                // PLZ and Adresse keep fixed widths of S(58) and S(106). Name, Firma, Ort and
                // Kategorien share the rest in the ratio 28 : 26 : 20 : 22.
                if (fill[i] == 0) col.Width = S(fixedWidth[i]);
                else { col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; col.FillWeight = fill[i]; }
                grid.Columns.Add(col);
            }
            // The initial glyph matches the default sortColumn of 1, ascending.
            grid.Columns[1].HeaderCell.SortGlyphDirection = SortOrder.Ascending;
            grid.Columns[AddressColumn].HeaderCell.ToolTipText =
                "Welche Adresse des Kontakts gedruckt wird.\n"
                + "Bei Kontakten mit mehreren Adressen (▾) lässt sie sich per Klick ändern.";
            grid.ShowCellToolTips = true;

            // In the address column, a per-contact override is shown in accent colour and
            // semibold. Contacts with nothing to choose are shown muted.
            grid.CellFormatting += delegate (object sender, DataGridViewCellFormattingEventArgs e)
            {
                if (e.ColumnIndex != AddressColumn || e.RowIndex < 0 || e.RowIndex >= view.Count) return;
                Contact c = view[e.RowIndex];
                if (c.Override != null)
                {
                    e.CellStyle.ForeColor = e.CellStyle.SelectionForeColor = Theme.Accent;
                    e.CellStyle.Font = semibold;
                }
                else if (!CanChooseAddress(c))
                    e.CellStyle.ForeColor = e.CellStyle.SelectionForeColor = Theme.Muted;
            };
            // Every text column shows the address tooltip. Only the address column adds the hint
            // that clicking chooses another address.
            grid.CellToolTipTextNeeded += delegate (object sender, DataGridViewCellToolTipTextNeededEventArgs e)
            {
                if (e.RowIndex < 0 || e.RowIndex >= view.Count || e.ColumnIndex < 1) return;
                e.ToolTipText = AddressToolTip(view[e.RowIndex], e.ColumnIndex == AddressColumn);
            };
            // A click on the address cell opens a menu of the contact's stored addresses just
            // below the cell, but only when CanChooseAddress allows a choice.
            grid.CellClick += delegate (object sender, DataGridViewCellEventArgs e)
            {
                if (e.ColumnIndex != AddressColumn || e.RowIndex < 0 || e.RowIndex >= view.Count) return;
                Contact c = view[e.RowIndex];
                if (!CanChooseAddress(c)) return;
                ContextMenuStrip menu = new ContextMenuStrip();
                AddAddressItems(menu.Items, c);
                // Disposal is posted with BeginInvoke instead of done inside Closed, so it runs
                // after the menu's current event processing has finished.
                menu.Closed += delegate { BeginInvoke(new Action(menu.Dispose)); };
                Rectangle cell = grid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false);
                menu.Show(grid, new Point(cell.Left, cell.Bottom));
            };
            // Header cells only (row -1): everything except the border is painted, then a single
            // bottom line in the border colour is drawn. Handled stops the default painting.
            grid.CellPainting += delegate (object sender, DataGridViewCellPaintingEventArgs e)
            {
                if (e.RowIndex != -1) return;
                e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.ContentBackground
                    | DataGridViewPaintParts.ContentForeground | DataGridViewPaintParts.ErrorIcon
                    | DataGridViewPaintParts.Focus | DataGridViewPaintParts.SelectionBackground);
                using (Pen pen = new Pen(Theme.Border))
                    e.Graphics.DrawLine(pen, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right, e.CellBounds.Bottom - 1);
                e.Handled = true;
            };
            // Address-based columns use the kind set for all contacts. The Adresse column itself
            // shows the label from AddressLabel, which reflects a per-contact override.
            grid.CellValueNeeded += delegate (object sender, DataGridViewCellValueEventArgs e)
            {
                if (e.RowIndex < 0 || e.RowIndex >= view.Count) return;
                Contact c = view[e.RowIndex];
                Address a = c.GetAddress(settings.AddressKind);
                switch (e.ColumnIndex)
                {
                    case 0: e.Value = c.Selected; break;
                    case 1: e.Value = c.DisplayName; break;
                    case 2: e.Value = c.Company; break;
                    case 3: e.Value = a.PostalCode; break;
                    case 4: e.Value = a.City; break;
                    case AddressColumn: e.Value = AddressLabel(c); break;
                    case 6: e.Value = c.CategoriesText; break;
                }
            };
            // The checkbox value goes straight into the contact, and the sheet layout is
            // recomputed so the preview and counts follow at once.
            grid.CellValuePushed += delegate (object sender, DataGridViewCellValueEventArgs e)
            {
                if (e.ColumnIndex != 0 || e.RowIndex < 0 || e.RowIndex >= view.Count) return;
                view[e.RowIndex].Selected = e.Value is bool && (bool)e.Value;
                RefreshLayout();
            };
            // Commits the checkbox as soon as it turns dirty, so CellValuePushed fires on the
            // click instead of when the cell is left.
            grid.CurrentCellDirtyStateChanged += delegate
            {
                if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            // Space toggles every selected row together. Rows past view.Count are ignored.
            grid.KeyDown += delegate (object sender, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Space || grid.SelectedRows.Count == 0) return;
                List<DataGridViewRow> rows = grid.SelectedRows.Cast<DataGridViewRow>()
                                                  .Where(r => r.Index < view.Count).ToList();
                if (rows.Count == 0) return;
                // If all selected rows are already checked, they are all unchecked; otherwise all
                // are checked. Two checked rows and one unchecked row thus all become checked.
                bool value = !rows.All(r => view[r.Index].Selected);
                // Edit mode is cancelled first, so the checkbox's own Space handling does not
                // toggle the current row a second time.
                grid.CancelEdit();
                foreach (DataGridViewRow r in rows) view[r.Index].Selected = value;
                e.Handled = e.SuppressKeyPress = true;
                grid.Invalidate();
                RefreshLayout();
            };
            // Double-clicking a text cell opens the contact. The checkbox column is excluded so
            // that fast toggling does not open dialogs.
            grid.CellDoubleClick += async delegate (object sender, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0 || e.RowIndex >= view.Count || e.ColumnIndex == 0) return;
                await ShowContactAsync(view[e.RowIndex]);
            };
            // A right click selects only the clicked row, then offers show, toggle print and,
            // where available, a submenu of other addresses.
            grid.CellMouseDown += delegate (object sender, DataGridViewCellMouseEventArgs e)
            {
                if (e.Button != MouseButtons.Right || e.RowIndex < 0 || e.RowIndex >= view.Count) return;
                Contact contact = view[e.RowIndex];
                grid.CancelEdit();
                grid.ClearSelection();
                grid.Rows[e.RowIndex].Selected = true;
                ContextMenuStrip menu = new ContextMenuStrip();
                menu.Items.Add("Kontakt anzeigen …", null, async delegate { await ShowContactAsync(contact); }).Font = semibold;
                menu.Items.Add(contact.Selected ? "Etikett nicht drucken (Häkchen entfernen)" : "Etikett drucken (Häkchen setzen)",
                               null, delegate { contact.Selected = !contact.Selected; grid.Invalidate(); RefreshLayout(); });
                if (CanChooseAddress(contact))
                {
                    ToolStripMenuItem sub = new ToolStripMenuItem("Andere Adresse verwenden");
                    AddAddressItems(sub.DropDownItems, contact);
                    menu.Items.Add(sub);
                }
                menu.Closed += delegate { BeginInvoke(new Action(menu.Dispose)); };
                menu.Show(Cursor.Position);
            };
            // Clicking the current sort column reverses the direction; clicking another column
            // sorts it ascending. The glyphs are reset on every other column.
            grid.ColumnHeaderMouseClick += delegate (object sender, DataGridViewCellMouseEventArgs e)
            {
                if (e.ColumnIndex < 1) return;
                if (sortColumn == e.ColumnIndex) sortAscending = !sortAscending;
                else { sortColumn = e.ColumnIndex; sortAscending = true; }
                foreach (DataGridViewColumn col in grid.Columns)
                    if (col.Index > 0) col.HeaderCell.SortGlyphDirection = col.Index == sortColumn
                        ? (sortAscending ? SortOrder.Ascending : SortOrder.Descending) : SortOrder.None;
                SortPool();
                RefreshView();
            };
        }

        /// <summary>
        /// Label card with nine rows. Only row 7, the sheet preview, takes the spare height; all
        /// other rows size to their content.
        /// </summary>
        Control BuildLabelCard()
        {
            Card card = new Card(3, "Etiketten einrichten und drucken", null, dpi);
            TableLayoutPanel t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9 };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < 9; i++)
                t.RowStyles.Add(i == 7 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));

            cboFormat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill,
                                       DropDownHeight = S(420), Margin = new Padding(S(3), S(4), S(3), S(3)) };
            // Marks refer to positions of the old format, so they are cleared and the preview
            // returns to the first sheet.
            cboFormat.SelectedIndexChanged += delegate
            {
                if (updating) return;
                settings.FormatName = CurrentFormat.Name;
                ClearMarks();
                currentPage = 0;
                RefreshLayout();
            };
            btnFormats = B("Eigene Formate …");
            btnFormats.Click += delegate { EditFormats(); };

            cboAddress = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = S(160) };
            cboAddress.Items.AddRange(new object[] { "Postanschrift (Standard)", "Geschäftlich", "Privat", "Weitere" });
            // The address kind affects filters, category counts (through the address filter) and
            // the suggestion lists, so all three are rebuilt.
            cboAddress.SelectedIndexChanged += delegate
            {
                if (updating) return;
                settings.AddressKind = (AddressKind)cboAddress.SelectedIndex;
                // The fallback setting has no effect when Mailing itself is chosen, so the
                // checkbox is disabled then.
                chkFallback.Enabled = settings.AddressKind != AddressKind.Mailing;
                RebuildCategories();
                foreach (FilterRow f in filterRows) f.RefreshSuggestions();
                RefreshPool();
            };
            chkFallback = new CheckBox { Text = "ersatzweise Postanschrift", AutoSize = true,
                                         Margin = new Padding(S(10), 0, 0, 0) };
            chkFallback.CheckedChanged += delegate
            {
                if (updating) return;
                // The static Contact.UseMailingFallback is set together with the setting, so every
                // contact's address lookup changes at once.
                settings.FallbackToMailing = Contact.UseMailingFallback = chkFallback.Checked;
                RebuildCategories();
                foreach (FilterRow f in filterRows) f.RefreshSuggestions();
                RefreshPool();
            };
            tip.SetToolTip(chkFallback, "Gilt, wenn oben z. B. „Privat“ gewählt ist: Hat ein Kontakt keine Privatadresse,\n"
                + "wird ersatzweise seine Postanschrift verwendet. Ohne Häkchen gilt er als „ohne Adresse“.");

            cboFont = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = S(160) };
            // Installed font family names, skipping empty ones and duplicates.
            using (System.Drawing.Text.InstalledFontCollection fonts = new System.Drawing.Text.InstalledFontCollection())
                cboFont.Items.AddRange(fonts.Families.Select(f => f.Name).Where(n => n.Length > 0).Distinct().Cast<object>().ToArray());
            cboFont.SelectedIndexChanged += delegate
            {
                if (updating) return;
                settings.FontName = (string)cboFont.SelectedItem;
                UpdatePreview();
            };
            // Font size from 5 to 30 pt in steps of 0.5. Clamp keeps stored settings inside this
            // range.
            numFontSize = Num(5, 30, 1, 0.5m);
            numFontSize.ValueChanged += delegate { if (!updating) { settings.FontSize = (float)numFontSize.Value; UpdatePreview(); } };

            chkCompany = new CheckBox { Text = "Firma drucken", AutoSize = true, Margin = new Padding(S(3), 0, S(14), 0) };
            chkCompany.CheckedChanged += delegate { if (!updating) { settings.PrintCompany = chkCompany.Checked; UpdatePreview(); } };
            chkCountry = new CheckBox { Text = "Land drucken, außer:", AutoSize = true, Margin = new Padding(S(3), 0, 0, 0) };
            chkCountry.CheckedChanged += delegate { if (!updating) { settings.PrintCountry = chkCountry.Checked; txtHomeCountry.Enabled = chkCountry.Checked; UpdatePreview(); } };
            txtHomeCountry = new TextBox { Width = S(130) };
            txtHomeCountry.TextChanged += delegate { if (!updating) { settings.HomeCountry = txtHomeCountry.Text; UpdatePreview(); } };

            numPadding = Num(0, 30, 1, 0.5m);
            numPadding.ValueChanged += delegate { if (!updating) { settings.LabelPadding = (float)numPadding.Value; UpdatePreview(); } };
            // Offsets range from −30 to 30 mm. They are only stored here and are applied through
            // the translate transform in PreparePrint.
            numOffsetX = Num(-30, 30, 1, 0.5m);
            numOffsetY = Num(-30, 30, 1, 0.5m);
            numOffsetX.ValueChanged += delegate { if (!updating) settings.OffsetX = (float)numOffsetX.Value; };
            numOffsetY.ValueChanged += delegate { if (!updating) settings.OffsetY = (float)numOffsetY.Value; };
            tip.SetToolTip(numPadding, "Abstand des Textes vom linken Etikettenrand in Millimetern.");
            string offsetTip = "Feinjustierung für Ihren Drucker in Millimetern:\n"
                + "Sitzt der Druck zu weit links, hier einen positiven Wert nach rechts eintragen;\n"
                + "sitzt er zu hoch, einen positiven Wert nach unten.";
            tip.SetToolTip(numOffsetX, offsetTip);
            tip.SetToolTip(numOffsetY, offsetTip);
            tip.SetToolTip(txtHomeCountry, "Dieses Land wird nicht auf das Etikett gedruckt. Mehrere Schreibweisen mit Komma trennen.");
            tip.SetToolTip(cboAddress, "Legt für alle Kontakte fest, welche Adresse gedruckt wird.\n"
                + "Postanschrift ist die Adresse, die im Outlook-Kontakt als Postanschrift markiert ist.\n"
                + "Für einzelne Kontakte lässt sich in der Kontaktliste (Spalte „Adresse“) eine andere wählen.");

            btnPrev = B("◀"); btnNext = B("▶");
            // The arrows move within 0 … pages.Count − 1 and only redraw the preview, because the
            // page plans do not change.
            btnPrev.Click += delegate { if (currentPage > 0) { currentPage--; UpdatePreview(); } };
            btnNext.Click += delegate { if (currentPage < pages.Count - 1) { currentPage++; UpdatePreview(); } };
            lblPage = new Label { AutoSize = true, Anchor = AnchorStyles.None, Font = semibold,
                                  Margin = new Padding(S(6), 0, S(6), 0) };
            lblHint = new Label { Text = "Klick auf ein Etikett: Platz auslassen   ·   Rechtsklick: Menü (Startpunkt, Adresse, Kontakt)", AutoSize = false,
                                  AutoEllipsis = true, Dock = DockStyle.Fill, Height = S(20),
                                  TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Muted,
                                  Margin = new Padding(S(3), 0, 0, S(2)) };
            tip.SetToolTip(lblHint, "Linksklick auf ein Etikett in der Vorschau: Dieser Platz fehlt auf dem Bogen und wird ausgelassen (erneuter Klick hebt das auf).\n"
                + "Rechtsklick: Den Druck auf diesem Bogen an dieser Stelle beginnen, die Adresse vom Druck ausnehmen,\n"
                + "eine andere Adresse des Kontakts wählen oder alle Angaben des Kontakts anzeigen.\n"
                + "Mit ◀ ▶ lassen sich auch auf den folgenden Bögen Plätze auslassen.");
            btnResetMarks = B("Markierungen aufheben");
            btnResetMarks.Click += delegate { ClearMarks(); RefreshLayout(); };
            // Clicks on a label position in the preview arrive in Preview_LabelClicked with the
            // position and the mouse button.
            preview = new SheetPreview { BackColor = Theme.PreviewBack };
            preview.LabelClicked += Preview_LabelClicked;

            lblSummary = new Label { AutoSize = true, Anchor = AnchorStyles.Left, Font = Theme.Semibold(11f),
                                     Margin = new Padding(S(1), 0, 0, 0) };
            chkBorders = new CheckBox { Text = "Rahmen mitdrucken (Testdruck)", AutoSize = true,
                                        Anchor = AnchorStyles.Right, Margin = new Padding(S(3), 0, S(10), 0) };
            chkBorders.CheckedChanged += delegate { if (!updating) settings.PrintBorders = chkBorders.Checked; };
            tip.SetToolTip(chkBorders, "Druckt um jedes Etikett einen dünnen Rahmen. Damit lässt sich auf Normalpapier\n"
                + "prüfen, ob der Druck genau auf den Etikettenbogen passt (Blatt hinter den Bogen halten).");
            // Primary print button, S(160) × S(40) pixels. RefreshLayout enables it only while at
            // least one contact is checked.
            btnPrint = new FlatButton("Drucken …", ButtonKind.Primary, dpi) { AutoSize = false, Size = new Size(S(160), S(40)),
                                                                              Font = Theme.Semibold(10.5f),
                                                                              Margin = new Padding(S(3), S(8), 0, 0) };
            btnPrint.Click += delegate { Print(); };

            // The format box takes the width left between its label and the custom-formats button.
            t.Controls.Add(Line(0, L("Etikettenbogen:"), 0, cboFormat, 100, btnFormats, 0), 0, 0);
            t.Controls.Add(Row(L("Adresse:"), cboAddress, chkFallback), 0, 1);
            t.Controls.Add(Row(L("Schrift:"), cboFont, numFontSize, L("pt"), L("      Abstand links:"), numPadding, L("mm")), 0, 2);
            t.Controls.Add(Row(chkCompany, chkCountry, txtHomeCountry), 0, 3);
            t.Controls.Add(Row(L("Druckversatz  →"), numOffsetX, L("↓"), numOffsetY, L("mm")), 0, 4);
            // An empty panel with a height of 1 fills the middle column and pushes the reset
            // button to the right edge.
            t.Controls.Add(Line(8, btnPrev, 0, lblPage, 0, btnNext, 0, new Panel { Height = 1 }, 100, btnResetMarks, 0), 0, 5);
            t.Controls.Add(lblHint, 0, 6);
            t.Controls.Add(Bordered(preview), 0, 7);
            t.Controls.Add(Line(4, lblSummary, 100, chkBorders, 0, btnPrint, 0), 0, 8);
            card.Controls.Add(t);
            return card;
        }

        /// <summary>
        /// Copies the settings into the controls with handlers muted, then lays out once. Values
        /// the controls cannot hold are corrected and, for the format and font, written back.
        /// </summary>
        void ApplySettingsToUi()
        {
            updating = true;
            FillFormats(settings.FormatName);
            // An out-of-range stored address kind is clamped to the four items, 0 to 3.
            cboAddress.SelectedIndex = Math.Max(0, Math.Min(3, (int)settings.AddressKind));
            chkFallback.Checked = Contact.UseMailingFallback = settings.FallbackToMailing;
            chkFallback.Enabled = settings.AddressKind != AddressKind.Mailing;
            int f = cboFont.FindStringExact(settings.FontName);
            if (f < 0) f = cboFont.FindStringExact("Arial");
            // Font order: the stored name, else Arial, else the first installed font, else no
            // selection when none is installed.
            cboFont.SelectedIndex = f >= 0 ? f : (cboFont.Items.Count > 0 ? 0 : -1);
            if (cboFont.SelectedItem != null) settings.FontName = (string)cboFont.SelectedItem;
            // Stored numbers are rounded and clamped to the box limits, because setting Value
            // outside Minimum or Maximum would throw.
            numFontSize.Value = Clamp(numFontSize, settings.FontSize);
            numPadding.Value = Clamp(numPadding, settings.LabelPadding);
            numOffsetX.Value = Clamp(numOffsetX, settings.OffsetX);
            numOffsetY.Value = Clamp(numOffsetY, settings.OffsetY);
            chkCompany.Checked = settings.PrintCompany;
            chkCountry.Checked = settings.PrintCountry;
            txtHomeCountry.Text = settings.HomeCountry;
            txtHomeCountry.Enabled = settings.PrintCountry;
            chkBorders.Checked = settings.PrintBorders;
            chkHideNoAddress.Checked = settings.HideWithoutAddress;
            updating = false;
            RefreshLayout();
        }

        /// <summary>
        /// Rounds to one decimal and clamps. For the font box (5 to 30), 42.37 becomes 42.4 and
        /// then 30.
        /// </summary>
        static decimal Clamp(NumericUpDown n, float value)
        {
            decimal d = (decimal)Math.Round(value, 1);
            return Math.Max(n.Minimum, Math.Min(n.Maximum, d));
        }

        /// <summary>
        /// Refills the format list, built-in formats first, then custom ones, and selects by name.
        /// It restores the caller's updating flag, so it also works inside ApplySettingsToUi.
        /// </summary>
        void FillFormats(string selectName)
        {
            bool wasUpdating = updating;
            updating = true;
            cboFormat.Items.Clear();
            cboFormat.Items.AddRange(builtInFormats.Cast<object>().ToArray());
            cboFormat.Items.AddRange(settings.CustomFormats.Cast<object>().ToArray());
            // An unknown or null name selects the first built-in format, and that name is written
            // back to the settings.
            int i = cboFormat.FindStringExact(selectName ?? "");
            cboFormat.SelectedIndex = i >= 0 ? i : 0;
            settings.FormatName = CurrentFormat.Name;
            updating = wasUpdating;
        }

        // Die Teiler reagieren erst, wenn das Fenster seine endgültige Größe hat.
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            ArrangeSplitters();
        }

        /// <summary>
        /// At 96 dpi with an inner width of 1200 and a splitter of 8: Panel2MinSize = min(590, 1200
        /// − 240 − 8) = 590, want = max(610, 600) = 610, and the distance = max(240, min(602, 582))
        /// = 582.
        /// </summary>
        void ArrangeSplitters()
        {
            try
            {
                splitOuter.Panel1MinSize = S(290);
                splitOuter.SplitterDistance = S(340);
                int width = splitInner.Width, sw = splitInner.SplitterWidth;
                splitInner.Panel1MinSize = S(240);
                // The label card's minimum width shrinks on narrow windows but never goes below
                // S(100).
                splitInner.Panel2MinSize = Math.Max(S(100), Math.Min(S(590), width - S(240) - sw));
                int want = Math.Max(S(610), (int)(width * 0.50));
                // The label card gets at least S(610) or half the width, but never less than its
                // minimum, and the contacts card never less than S(240).
                splitInner.SplitterDistance = Math.Max(splitInner.Panel1MinSize,
                                                       Math.Min(width - splitInner.Panel2MinSize - sw, width - want - sw));
            }
            catch (InvalidOperationException) { }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// Shows the form before any slow work. The online refresh starts without being awaited,
        /// then contacts load (demo or Outlook), and the start options run last.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ActiveControl = txtSearch;
            if (afterUpdateProcessId > 0)
            {
                // Marks the update as started, using the process id received on the command line.
                UpdateService.ConfirmStarted(settings, afterUpdateProcessId);
                status.Text = "Das Programm wurde auf Version " + LicenseService.AppVersion() + " aktualisiert.";
            }
            ShowUpdateLink();

            // Prüfung und Aktualisierung im Hintergrund, die Oberfläche baut sich schon auf
            Task online = OnlineRefreshAsync();
            // The first refresh is already running at this point. The timer repeats it every
            // 3,600,000 ms, i.e. hourly, and the busy flag prevents overlaps.
            onlineTimer = new System.Windows.Forms.Timer { Interval = 60 * 60 * 1000 };       // stündlich
            onlineTimer.Tick += async delegate { await OnlineRefreshAsync(); };
            onlineTimer.Start();
            // In a normal run without a license, the license dialog appears once the first online
            // refresh has finished and the form is still unlicensed. BeginInvoke lets OnShown
            // continue with the contact loading meanwhile.
            if (!licenseStatus.Licensed && OnlineAllowed && screenshotPath == null && selfTestPath == null && testPrintPath == null)
                BeginInvoke(new Action(async delegate { await online; if (!IsDisposed && !licenseStatus.Licensed) ShowLicenseDialog(); }));

            if (demo)
            {
                cboFolder.Enabled = btnReload.Enabled = false;
                // Demo mode disables the folder controls and loads 380 generated contacts instead
                // of opening Outlook.
                SetContacts(DemoData.Create(380));
                status.Text = "Demo-Modus: Es werden erfundene Kontakte angezeigt, Outlook wird nicht verwendet.";
            }
            else
            {
                outlook = new OutlookService();
                await StartOutlookAsync();
            }
            // Runs only when a test path was given. It ends by closing the window.
            await RunStartOptionsAsync();
        }

        /// <summary>
        /// Stops the timer, saves settings if allowed, and releases the Outlook connection.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (onlineTimer != null) onlineTimer.Stop();
            bool throwaway = selfTestPath != null || screenshotPath != null || testPrintPath != null;
            // Normal runs save unless an update has just been applied. Test runs save only when
            // online work is allowed, so their changes are otherwise discarded.
            if (!closeWithoutSaving && (!throwaway || OnlineAllowed)) settings.Save();
            if (outlook != null) outlook.Dispose();
        }

        // ----- Outlook: verbinden und Ordner wechseln -----

        void SetBusy(bool busy)
        {
            // While busy, the folder box and reload button are disabled, so no second load can
            // start.
            UseWaitCursor = busy;
            cboFolder.Enabled = btnReload.Enabled = !busy;
        }

        // Kommt der erste Versuch zu früh, geben die Wiederholungen dem Nutzer Zeit, ein Anmeldefenster zu
        // bestätigen; antwortet Outlook gar nicht, wird die Verbindung gelöst und der Fehler angezeigt.
        async Task StartOutlookAsync()
        {
            // Retries every 1.5 s for up to 180 s. It tries the folder stored in the settings
            // first, then the default contacts folder. Permanent errors stop the loop at once.
            SetBusy(true);
            status.Text = "Verbindung zu Outlook wird hergestellt …";
            OutlookService.AllowOutlookToFront();
            FolderInfo folder = null;
            Exception error = null;
            DateTime begin = DateTime.Now;
            while (!IsDisposed)
            {
                try
                {
                    // A stored folder that no longer resolves yields null, so the default folder
                    // is used instead.
                    if (settings.FolderEntryId.Length > 0)
                        folder = await outlook.TryGetFolderAsync(settings.FolderEntryId, settings.FolderStoreId);
                    if (folder == null) folder = await outlook.GetDefaultFolderAsync();
                    break;
                }
                catch (Exception ex)
                {
                    error = ex;
                    if (OutlookService.IsPermanentError(ex)) break;   // dauerhafter Fehler: Neuversuchen hilft nicht
                }
                double waited = (DateTime.Now - begin).TotalSeconds;
                if (waited > 180) break;                          // dann hilft nur noch Fehleranzeige
                // The countdown appears after two seconds of waiting. With 30 s waited it shows
                // "(noch 150 s)".
                if (waited > 2) status.Text = "Warte auf Outlook …  Falls Outlook nach dem Profil oder einer Anmeldung fragt, bitte dort bestätigen.  (noch "
                                              + Math.Max(0, 180 - waited).ToString("N0") + " s)";
                await Task.Delay(1500);
            }
            // The form may have closed during the retries; then nothing further is touched.
            if (IsDisposed) return;
            if (folder == null)
            {
                await outlook.DisconnectAsync();              // beim nächsten Versuch neu starten, falls Outlook gleich fertig wird
                SetBusy(false);
                ShowOutlookError(error ?? new InvalidOperationException("Outlook antwortet nicht."));
                return;
            }
            // The combo box first shows only the loaded folder, so its contacts appear without
            // waiting for the full folder scan.
            updating = true;
            cboFolder.Items.Clear();
            cboFolder.Items.Add(folder);
            cboFolder.SelectedIndex = 0;
            updating = false;
            // reconnectOnError is false here, so a failing load shows the error instead of
            // reconnecting and calling this method again.
            await LoadContactsAsync(folder, false);

            // Die übrigen Kontaktordner nachladen
            try
            {
                // Adds the remaining contact folders sorted by name, skipping entries already
                // listed, and restores the current selection with handlers muted.
                List<FolderInfo> folders = await outlook.ScanFoldersAsync();
                FolderInfo current = cboFolder.SelectedItem as FolderInfo;
                updating = true;
                foreach (FolderInfo f in folders.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                    if (!cboFolder.Items.Cast<FolderInfo>().Any(x => x.EntryId == f.EntryId)) cboFolder.Items.Add(f);
                cboFolder.SelectedItem = current;
                updating = false;
            }
            catch
            {
                // A scan failure only leaves the list shorter, but the muting flag must still be
                // cleared.
                updating = false;
            }
        }

        /// <summary>
        /// Loads one folder. On success it stores the folder in the settings, carries over choices
        /// on a reload, and installs the contacts. On failure it either reconnects through
        /// StartOutlookAsync or shows the error.
        /// </summary>
        async Task LoadContactsAsync(FolderInfo folder, bool reconnectOnError = true)
        {
            int ticket = ++loadTicket;                       // ein neuerer Ladevorgang macht diesen hinfällig
            SetBusy(true);
            status.Text = "Kontakte werden geladen …";
            bool reconnect = false;
            try
            {
                // Progress updates from a superseded load are ignored, so the status bar shows
                // only the latest load.
                Progress<int> progress = new Progress<int>(n =>
                {
                    if (ticket == loadTicket) status.Text = "Kontakte werden geladen … " + n.ToString("N0");
                });
                List<Contact> contacts = await outlook.LoadContactsAsync(folder, progress);
                if (ticket != loadTicket) return;             // der Nutzer ist inzwischen auf einen anderen Ordner gewechselt
                settings.FolderEntryId = folder.EntryId;
                settings.FolderStoreId = folder.StoreId;
                // Only a reload of the same folder keeps the checks and address overrides; a
                // different folder starts fresh.
                if (loadedFolder != null && loadedFolder.EntryId == folder.EntryId) KeepChoices(all, contacts);
                loadedFolder = folder;
                SetContacts(contacts);
                status.Text = contacts.Count.ToString("N0") + " Kontakte aus „" + folder.Name + "“ geladen.";
            }
            catch (Exception ex)
            {
                if (ticket != loadTicket) return;
                // With reconnecting allowed and no self-test running, the connection is restarted
                // after the finally block. Otherwise the error is shown.
                if (reconnectOnError && selfTestPath == null) reconnect = true;
                else ShowOutlookError(ex);
            }
            finally
            {
                // The busy state is cleared only by the latest load, and not when reconnecting,
                // because StartOutlookAsync sets it busy again.
                if (ticket == loadTicket && !reconnect) SetBusy(false);
            }
            // Reconnecting drops the connection, waits 1.5 s and starts over. StartOutlookAsync
            // then loads with reconnecting off, so this cannot loop.
            if (reconnect && !IsDisposed)
            {
                await outlook.DisconnectAsync();
                await Task.Delay(1500);
                await StartOutlookAsync();
            }
        }

        /// <summary>
        /// Always updates the status bar. The message box with the checklist is shown only outside
        /// the self-test.
        /// </summary>
        void ShowOutlookError(Exception ex)
        {
            status.Text = "Outlook konnte nicht gelesen werden.";
            if (selfTestPath != null) return;                // im Prüfmodus nur die Statusleiste
            MessageBox.Show(this,
                "Die Outlook-Kontakte konnten nicht gelesen werden.\n\n"
                + "Bitte prüfen:\n"
                + "•  Es wird das klassische Outlook benötigt (das „neue Outlook“ bietet diese Schnittstelle nicht).\n"
                + "•  Fragt Outlook beim Start nach dem Profil oder einer Anmeldung, muss das dort bestätigt werden.\n"
                + "    Am einfachsten ist es, Outlook vorher selbst zu öffnen.\n"
                + "•  Dieses Programm und Outlook müssen mit denselben Rechten laufen (nicht eines davon „als Administrator“).\n\n"
                + "Danach auf „Neu laden“ klicken.\n\nTechnische Meldung: " + ex.Message,
                "Outlook", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // Wird derselbe Ordner neu geladen, bleiben die Häkchen und Adresswahlen
        // der Kontakte erhalten, die noch vorhanden sind.
        static void KeepChoices(List<Contact> before, List<Contact> after)
        {
            // Keyed by EntryId. Only contacts that were unchecked or had an override are
            // remembered. Checked contacts without an override need nothing restored, so the
            // reloaded contact keeps its own Selected value.
            Dictionary<string, Contact> old = new Dictionary<string, Contact>();
            foreach (Contact c in before)
                if (c.EntryId.Length > 0 && (!c.Selected || c.Override != null)) old[c.EntryId] = c;
            if (old.Count == 0) return;
            foreach (Contact c in after)
            {
                Contact o;
                if (c.EntryId.Length == 0 || !old.TryGetValue(c.EntryId, out o)) continue;
                c.Selected = o.Selected;
                // An override is kept only if the reloaded contact still has an address of that
                // kind. Otherwise the general setting applies again.
                if (o.Override != null && !c.Stored(o.Override.Value).IsEmpty) c.Override = o.Override;
            }
        }

        // ----- Kontaktliste -----

        void SetContacts(List<Contact> contacts)
        {
            // Replaces the contact list and starts again at the first sheet. It rebuilds the
            // categories and suggestions, re-filters, and reads the notes in full if a notes row
            // exists.
            all = contacts;
            currentPage = 0;
            RebuildCategories();
            foreach (FilterRow f in filterRows) f.RefreshSuggestions();
            RefreshPool();
            if (filterRows.Any(r => r.Rule.Field == FilterField.Notes)) EnsureNotesAsync();
        }

        bool PassesAddressFilter(Contact c)
        {
            // With "hide without address" on, a contact passes only if the configured kind (with
            // fallback, if enabled) gives a non-empty address.
            return !settings.HideWithoutAddress || !c.GetAddress(settings.AddressKind).IsEmpty;
        }

        /// <summary>
        /// Counts the contacts per category and those with none, among contacts passing the address
        /// filter only. It then rebuilds the checklist and keeps the checks of entries that still
        /// exist.
        /// </summary>
        void RebuildCategories()
        {
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            int without = 0;
            foreach (Contact c in all)
            {
                if (!PassesAddressFilter(c)) continue;
                if (c.Categories.Length == 0) without++;
                foreach (string cat in c.Categories)
                {
                    int n;
                    // TryGetValue leaves n at 0 for a new category, so the first sighting stores
                    // 1.
                    counts.TryGetValue(cat, out n);
                    counts[cat] = n + 1;
                }
            }
            // Checks on categories that no longer occur are dropped, otherwise they would filter
            // on something invisible. The no-category key is kept here and checked separately.
            checkedCategories.RemoveWhere(k => k != NoCategoryKey && !counts.ContainsKey(k));
            if (without == 0) checkedCategories.Remove(NoCategoryKey);

            // Adding checked items raises ItemCheck, so handlers are muted while the list is
            // refilled.
            updating = true;
            lstCategories.BeginUpdate();
            lstCategories.Items.Clear();
            foreach (KeyValuePair<string, int> p in counts.OrderBy(p => p.Key, StringComparer.CurrentCultureIgnoreCase))
                lstCategories.Items.Add(new CategoryItem { Key = p.Key, Text = p.Key + "  (" + p.Value.ToString("N0") + ")" },
                                        checkedCategories.Contains(p.Key));
            if (without > 0)
                lstCategories.Items.Add(new CategoryItem { Key = NoCategoryKey, Text = "(ohne Kategorie)  (" + without.ToString("N0") + ")" },
                                        checkedCategories.Contains(NoCategoryKey));
            lstCategories.EndUpdate();
            updating = false;
        }

        /// <summary>
        /// Checks or unchecks every listed entry with handlers muted, rebuilding checkedCategories
        /// from the list, then filters once.
        /// </summary>
        void SetAllCategories(bool value)
        {
            updating = true;
            checkedCategories.Clear();
            for (int i = 0; i < lstCategories.Items.Count; i++)
            {
                lstCategories.SetItemChecked(i, value);
                if (value) checkedCategories.Add(((CategoryItem)lstCategories.Items[i]).Key);
            }
            updating = false;
            RefreshPool();
        }

        bool HasCategory(Contact c, string key)
        {
            // The no-category key matches contacts without categories; other keys compare
            // case-insensitively in the current culture.
            if (key == NoCategoryKey) return c.Categories.Length == 0;
            return c.Categories.Contains(key, StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// No checked category means no category constraint. Mode 1 requires every checked
        /// category, mode 2 excludes contacts with any of them, and every other mode requires at
        /// least one.
        /// </summary>
        bool MatchesCategory(Contact c, int mode)
        {
            if (checkedCategories.Count == 0) return true;
            switch (mode)
            {
                case 1: return checkedCategories.All(k => HasCategory(c, k));
                case 2: return !checkedCategories.Any(k => HasCategory(c, k));
                default: return checkedCategories.Any(k => HasCategory(c, k));
            }
        }

        /// <summary>
        /// AND stops at the first failing rule and returns true after all rules pass; OR stops at
        /// the first match and returns false when none matched. With rules A true and B false, AND
        /// gives false and OR gives true.
        /// </summary>
        bool MatchesRules(Contact c, bool requireAll)
        {
            if (activeRules.Count == 0) return true;
            AddressKind kind = settings.AddressKind;
            foreach (FilterRule r in activeRules)
            {
                bool m = r.Matches(c, kind);
                if (requireAll && !m) return false;
                if (!requireAll && m) return true;
            }
            return requireAll;
        }

        void RefreshPool()
        {
            // A missing selection (−1) counts as mode 0.
            int mode = Math.Max(0, cboCategoryMode.SelectedIndex);
            bool requireAll = cboCombine.SelectedIndex != 1;
            // All three filters apply together. The OR choice in cboCombine only joins the rule
            // rows among themselves.
            pool = all.Where(c => PassesAddressFilter(c) && MatchesCategory(c, mode) && MatchesRules(c, requireAll)).ToList();
            bool constrained = checkedCategories.Count > 0 || activeRules.Count > 0;
            lblFound.Text = pool.Count.ToString("N0") + " von " + all.Count.ToString("N0") + " Kontakten";
            // The reset link stays enabled while filter rows exist, even inactive ones, because
            // resetting removes them.
            lnkResetFilters.Enabled = constrained || filterRows.Count > 0;
            SortPool();
            RefreshView();
        }

        void SortPool()
        {
            // A culture-aware comparer that ignores case, so "müller" and "Müller" sort together.
            StringComparer comparer = StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, true);
            AddressKind kind = settings.AddressKind;
            Func<Contact, string> key;
            switch (sortColumn)
            {
                case 2: key = c => c.Company; break;
                case 3: key = c => c.GetAddress(kind).PostalCode; break;
                case 4: key = c => c.GetAddress(kind).City; break;
                case AddressColumn: key = c => AddressLabel(c); break;
                case 6: key = c => c.CategoriesText; break;
                default: key = c => c.SortName; break;
            }
            bool ascending = sortAscending;
            // Sorts in place. Contacts with an empty key go last in both directions; ties fall
            // back to SortName, always ascending.
            pool.Sort(delegate (Contact x, Contact y)
            {
                string a = key(x), b = key(y);
                if ((a.Length == 0) != (b.Length == 0)) return a.Length == 0 ? 1 : -1;     // leere Werte immer nach unten
                int result = comparer.Compare(a, b);
                if (!ascending) result = -result;
                // Equal keys, e.g. two contacts in the same city, are ordered by SortName even in
                // descending mode.
                return result != 0 ? result : comparer.Compare(x.SortName, y.SortName);
            });
        }

        void RefreshView()
        {
            // The search text is lower-cased with the current culture and split on spaces. Every
            // token must occur in the contact's SearchText, so "mül berlin" needs both parts.
            string[] tokens = txtSearch.Text.ToLower().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            view = tokens.Length == 0 ? pool : pool.Where(c => tokens.All(t => c.SearchText.Contains(t))).ToList();
            grid.CancelEdit();                 // ein ungültig gewordenes Textfeld löst sonst Fehler aus
            // Setting RowCount to 0 first discards all existing rows, so every row asks
            // CellValueNeeded again even when the count did not change.
            grid.RowCount = 0;
            grid.RowCount = view.Count;
            grid.Invalidate();
            RefreshLayout();
        }

        /// <summary>
        /// Acts on the displayed `view` only. Contacts hidden by the search box keep their checks.
        /// </summary>
        void SetSelection(bool value)
        {
            grid.CancelEdit();
            foreach (Contact c in view) c.Selected = value;
            grid.Invalidate();
            RefreshLayout();
        }

        // ----- Blattaufteilung (Etiketten auslassen, Druck ab fester Stelle) -----

        static long Key(int page, int position) { return page * 10000L + position; }

        /// <summary>
        /// Positions are encoded as page * 10000 + position, e.g. sheet 2, position 7 becomes
        /// 20007. A position counts as skipped if it lies before the sheet's start position or is
        /// marked individually.
        /// </summary>
        bool IsSkipped(int page, int position)
        {
            int from;
            if (startByPage.TryGetValue(page, out from) && position < from) return true;
            return skipped.Contains(Key(page, position));
        }

        /// <summary>
        /// Removes every individual skip and every start position on all sheets.
        /// </summary>
        void ClearMarks()
        {
            skipped.Clear();
            startByPage.Clear();
        }

        /// <summary>
        /// Recomputes the print list and sheet plans, keeps the current sheet within range, and
        /// updates the counts, the print button and the preview. It returns early while the format
        /// box is still empty.
        /// </summary>
        void RefreshLayout()
        {
            if (cboFormat == null || cboFormat.Items.Count == 0) return;
            // Only checked contacts of `pool` are printed. The search box does not restrict
            // printing.
            printList = pool.Where(c => c.Selected).ToList();
            // IsSkipped is passed in, so the layout can place contacts around the skipped
            // positions and start positions.
            pages = PrintLayout.Compute(printList.Count, CurrentFormat.Count, IsSkipped);
            // Clamps the current sheet after the count changed. With an empty plan list, −1 is
            // raised to 0.
            if (currentPage >= pages.Count) currentPage = pages.Count - 1;
            if (currentPage < 0) currentPage = 0;

            int total = pool.Count, marked = printList.Count;
            // When the search hides rows, the number shown is added, e.g. "12 von 80 angehakt · 30
            // angezeigt".
            lblCount.Text = view.Count == total ? marked.ToString("N0") + " von " + total.ToString("N0") + " angehakt"
                                                : marked.ToString("N0") + " von " + total.ToString("N0") + " angehakt  ·  " + view.Count.ToString("N0") + " angezeigt";
            lblSummary.Text = marked == 0 ? "Keine Etiketten ausgewählt"
                : marked.ToString("N0") + " " + (marked == 1 ? "Etikett" : "Etiketten") + " auf "
                  + pages.Count.ToString("N0") + " " + (pages.Count == 1 ? "Bogen" : "Bögen");
            btnPrint.Enabled = marked > 0;
            // The reset button is enabled only when a mark exists on some sheet.
            btnResetMarks.Enabled = skipped.Count > 0 || startByPage.Count > 0;
            UpdatePreview();
        }

        /// <summary>
        /// Turns one sheet plan into slots for preview and print. Used slots get their text lines
        /// from LabelRenderer with the current settings.
        /// </summary>
        Slot[] BuildSlots(int page)
        {
            int[] plan = pages[page];
            Slot[] slots = new Slot[plan.Length];
            for (int i = 0; i < plan.Length; i++)
            {
                if (plan[i] == -2) slots[i] = new Slot { State = SlotState.Skipped };
                else if (plan[i] == -1) slots[i] = new Slot { State = SlotState.Empty };
                else slots[i] = new Slot { State = SlotState.Used, Lines = LabelRenderer.BuildLines(printList[plan[i]], settings) };
            }
            return slots;
        }

        /// <summary>
        /// Shows the current sheet and its number and enables the arrows within range. Nothing is
        /// shown while no plan exists.
        /// </summary>
        void UpdatePreview()
        {
            if (pages.Count == 0 || preview == null) return;
            preview.SetPage(CurrentFormat, BuildSlots(currentPage), settings);
            lblPage.Text = "Bogen " + (currentPage + 1).ToString("N0") + " von " + pages.Count.ToString("N0");
            btnPrev.Enabled = currentPage > 0;
            btnNext.Enabled = currentPage < pages.Count - 1;
        }

        /// <summary>
        /// On a sheet with start 5, a click on position 2 turns the start into skips 0, 1, 3 and 4
        /// and leaves 2 usable. Elsewhere the click simply toggles the individual skip.
        /// </summary>
        void ToggleSkip(int page, int position)
        {
            int from;
            if (startByPage.TryGetValue(page, out from) && position < from)
            {
                // An diesem Bogen wird ab der Startposition gedruckt: ein Klick davor fehlt auch
                startByPage.Remove(page);
                for (int i = 0; i < from; i++) if (i != position) skipped.Add(Key(page, i));
                skipped.Remove(Key(page, position));
                return;
            }
            // Remove returns false when the position was not marked, and then it is added. So each
            // click flips the mark.
            if (!skipped.Remove(Key(page, position))) skipped.Add(Key(page, position));
        }

        /// <summary>
        /// Clears the skips up to and including the position, then stores it as the start. Position
        /// 0 stores nothing, since printing starts there anyway.
        /// </summary>
        void StartAt(int page, int position)
        {
            for (int i = 0; i <= position; i++) skipped.Remove(Key(page, i));
            if (position > 0) startByPage[page] = position; else startByPage.Remove(page);
        }

        /// <summary>
        /// A left click toggles a skip on the current sheet. A right click opens a menu that also
        /// names the contact printed at that position, if any.
        /// </summary>
        void Preview_LabelClicked(int position, MouseEventArgs e)
        {
            int page = currentPage;
            if (e.Button == MouseButtons.Left)
            {
                ToggleSkip(page, position);
                RefreshLayout();
            }
            else if (e.Button == MouseButtons.Right)
            {
                bool isSkipped = IsSkipped(page, position);
                // The plan entry for the clicked position, or −1 when the click lies outside the
                // plan.
                int plan = page < pages.Count && position < pages[page].Length ? pages[page][position] : -1;
                // Only non-negative entries are contacts; −1 and −2 leave the contact null, so the
                // contact items are left out of the menu.
                Contact contact = plan >= 0 && plan < printList.Count ? printList[plan] : null;
                ContextMenuStrip menu = new ContextMenuStrip();
                if (contact != null)
                {
                    // Der Kontakt, um den es an dieser Stelle geht
                    ToolStripMenuItem title = new ToolStripMenuItem(
                        contact.DisplayName.Length > 0 ? contact.DisplayName : "Kontakt") { Enabled = false, Font = semibold };
                    menu.Items.Add(title);
                    menu.Items.Add("Kontakt anzeigen …", null, async delegate { await ShowContactAsync(contact); });
                    menu.Items.Add("Adresse nicht drucken", null, delegate { ExcludeFromPrint(contact); });
                    // The address submenu appears only for contacts with more than one stored
                    // address.
                    if (contact.Choices.Length > 1)
                    {
                        ToolStripMenuItem sub = new ToolStripMenuItem("Andere Adresse verwenden");
                        AddAddressItems(sub.DropDownItems, contact);
                        menu.Items.Add(sub);
                    }
                    menu.Items.Add(new ToolStripSeparator());
                }
                menu.Items.Add("Druck auf diesem Bogen hier beginnen", null, delegate
                {
                    StartAt(page, position);
                    RefreshLayout();
                });
                menu.Items.Add(isSkipped ? "Etikett wieder verwenden" : "Etikett auslassen (fehlt)", null, delegate
                {
                    ToggleSkip(page, position);
                    RefreshLayout();
                });
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add("Markierungen auf diesem Bogen aufheben", null, delegate
                {
                    startByPage.Remove(page);
                    // The integer division recovers the sheet from a key, e.g. 20007 / 10000 = 2,
                    // so only marks of this sheet are removed.
                    skipped.RemoveWhere(k => k / 10000L == page);
                    RefreshLayout();
                });
                menu.Closed += delegate { BeginInvoke(new Action(menu.Dispose)); };
                menu.Show(preview, e.Location);
            }
        }

        // Adressart des Kontakts: vom Nutzer gewählt, sonst die eingestellte (bzw. Postanschrift als Ersatz)
        string AddressLabel(Contact c)
        {
            // Empty means the configured kind has no address for this contact. The label is then
            // "(keine) ▾" if another address can be chosen, or blank. The arrow marks cells that
            // open a choice menu.
            AddressKind kind = settings.AddressKind;
            if (c.GetAddress(kind).IsEmpty) return CanChooseAddress(c) ? "(keine)  ▾" : "";
            string name = Contact.KindName(c.EffectiveKind(kind));
            return CanChooseAddress(c) ? name + "  ▾" : name;
        }

        bool CanChooseAddress(Contact c)
        {
            // A choice exists with two or more stored addresses, or with exactly one when the
            // configured kind is empty for this contact.
            return c.Choices.Length > 1 || (c.Choices.Length == 1 && c.GetAddress(settings.AddressKind).IsEmpty);
        }

        /// <summary>
        /// Lists each stored address and marks the one that is printed. The printed address goes
        /// first if its kind is not among the stored choices. A note is added when the configured
        /// kind is missing, and optionally a click hint.
        /// </summary>
        string AddressToolTip(Contact c, bool withHint)
        {
            AddressKind kind = settings.AddressKind;
            Address used = c.GetAddress(kind);
            AddressKind active = c.EffectiveKind(kind);
            List<string> parts = new List<string>();
            // This adds the printed address separately only when its effective kind is not one of
            // the contact's choices; otherwise the loop below marks it.
            if (!used.IsEmpty && Array.IndexOf(c.Choices, active) < 0)
                parts.Add(Contact.KindName(active) + "  –  wird gedruckt:\n   " + string.Join("\n   ", used.Lines));
            foreach (AddressKind k in c.Choices)
            {
                bool here = !used.IsEmpty && k == active;
                parts.Add(Contact.KindName(k) + (here ? "  –  wird gedruckt:" : ":") + "\n   " + string.Join("\n   ", c.Stored(k).Lines));
            }
            // No stored address and nothing printed produces only this sentence.
            if (parts.Count == 0) return "Für diesen Kontakt ist keine Adresse hinterlegt.";
            if (used.IsEmpty) parts.Insert(0, "Die eingestellte Adressart ist bei diesem Kontakt nicht hinterlegt.");
            if (withHint && CanChooseAddress(c)) parts.Add("Klicken, um eine andere Adresse zu wählen.");
            return string.Join("\n\n", parts);
        }

        void AddAddressItems(ToolStripItemCollection items, Contact c)
        {
            AddressKind kind = settings.AddressKind;
            bool hasAddress = !c.GetAddress(kind).IsEmpty;
            AddressKind active = c.EffectiveKind(kind);
            foreach (AddressKind k in c.Choices)
            {
                AddressKind choice = k;
                // "&" is doubled because menu items treat a single ampersand as a mnemonic marker
                // and would hide it.
                ToolStripMenuItem item = new ToolStripMenuItem(Contact.KindName(k) + ":   " + c.Stored(k).OneLine.Replace("&", "&&"))
                {
                    Checked = hasAddress && k == active
                };
                item.Click += delegate { SetAddressOverride(c, choice); };
                items.Add(item);
            }
            items.Add(new ToolStripSeparator());
            // The "as set in general" item shows the current combo text and is enabled only while
            // an override exists.
            ToolStripMenuItem standard = new ToolStripMenuItem("Wie allgemein eingestellt (" + cboAddress.Text + ")")
            {
                Enabled = c.Override != null
            };
            standard.Click += delegate { SetAddressOverride(c, null); };
            items.Add(standard);
        }

        /// <summary>
        /// Clears the override, then sets it again only if the chosen kind differs from what the
        /// general setting already prints. It re-filters, keeps the scroll position and selects the
        /// contact again.
        /// </summary>
        void SetAddressOverride(Contact c, AddressKind? kind)
        {
            grid.CancelEdit();
            c.Override = null;
            if (kind != null)
            {
                // Stimmt die gewählte Adressart mit der allgemein eingestellten überein, gibt es nichts festzuhalten
                bool sameAsSetting = !c.GetAddress(settings.AddressKind).IsEmpty
                                     && c.EffectiveKind(settings.AddressKind) == kind.Value;
                if (!sameAsSetting) c.Override = kind;
            }
            // The first visible row is kept, because RefreshPool resets the grid rows and would
            // otherwise scroll to the top.
            int top = grid.FirstDisplayedScrollingRowIndex;
            RebuildCategories();                             // Filter nach Postleitzahl/Ort folgen der Wahl
            RefreshPool();
            if (top >= 0 && top < grid.RowCount)
                try { grid.FirstDisplayedScrollingRowIndex = top; } catch (InvalidOperationException) { }
            int row = view.IndexOf(c);
            // The contact may have left the view through the filters, in which case nothing is
            // selected.
            if (row >= 0) { grid.ClearSelection(); grid.Rows[row].Selected = true; }
            status.Text = c.Override != null
                ? "„" + c.DisplayName + "“: Es wird die Adresse „" + Contact.KindName(c.Override.Value) + "“ gedruckt."
                : "„" + c.DisplayName + "“: Es gilt wieder die allgemein eingestellte Adresse.";
        }

        /// <summary>
        /// Unchecks the contact and recomputes the layout. The user gets it back by checking it in
        /// the grid again.
        /// </summary>
        void ExcludeFromPrint(Contact contact)
        {
            grid.CancelEdit();
            contact.Selected = false;
            grid.Invalidate();
            RefreshLayout();
            status.Text = "„" + contact.DisplayName + "“ wird nicht gedruckt. Zum Rückgängigmachen das Häkchen in der Kontaktliste wieder setzen.";
        }

        // Doppelklick/Rechtsklick: alle Angaben des Kontakts, bei Bedarf direkt in Outlook
        async Task ShowContactAsync(Contact contact)
        {
            // Ignores calls while a contact is already being shown and for a null contact.
            if (showingContact || contact == null) return;
            showingContact = true;
            try
            {
                ContactDetails details;
                // Full details come from Outlook only with a live connection, a loaded folder and
                // an EntryId. Otherwise the loaded data is shown with a note.
                bool fromOutlook = !demo && outlook != null && loadedFolder != null && contact.EntryId.Length > 0;
                if (fromOutlook)
                {
                    UseWaitCursor = true;
                    try { details = await outlook.GetDetailsAsync(contact.EntryId, loadedFolder.StoreId); }
                    catch (Exception) { details = ContactDetails.FromContact(contact, "Outlook ist gerade nicht erreichbar. Angezeigt werden nur die bereits geladenen Angaben; nach „Neu laden“ sind wieder alle Angaben verfügbar."); fromOutlook = false; }
                    finally { UseWaitCursor = false; }
                }
                else details = ContactDetails.FromContact(contact,
                    demo ? "Demo-Kontakt: Mit Outlook erscheinen hier alle ausgefüllten Felder des Kontakts (Telefon, E-Mail, Notizen, Bild …)." : "");
                // The dialog is not shown if the form closed while details were loading.
                if (IsDisposed) return;
                bool openInOutlook;
                using (ContactForm form = new ContactForm(details, dpi, fromOutlook))
                {
                    form.ShowDialog(this);
                    openInOutlook = form.OpenInOutlookRequested;
                }
                // The open-in-Outlook request is handled after the dialog is closed. A failure is
                // reported in a message box.
                if (openInOutlook)
                {
                    try
                    {
                        OutlookService.AllowOutlookToFront();
                        await outlook.DisplayAsync(contact.EntryId, loadedFolder.StoreId);
                        status.Text = "Kontakt in Outlook geöffnet. Nach Änderungen bitte auf „Neu laden“ klicken.";
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, "Der Kontakt konnte nicht in Outlook geöffnet werden:\n\n" + ex.Message,
                                        "Outlook", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            finally { showingContact = false; }
        }

        // ----- Druckformate bearbeiten -----

        void EditFormats()
        {
            // After the dialog, the previous format stays selected unless the dialog picked one.
            // The list is refilled, settings are saved, and the marks are cleared because the
            // positions may differ.
            using (FormatDialog dialog = new FormatDialog(builtInFormats, settings.CustomFormats, CurrentFormat, settings, dpi))
            {
                dialog.ShowDialog(this);
                string before = CurrentFormat.Name;
                string select = dialog.SelectedFormat != null ? dialog.SelectedFormat.Name : before;
                FillFormats(select);
                settings.Save();
                ClearMarks();
                currentPage = 0;
                RefreshLayout();
            }
        }

        // ----- Drucken -----

        void PreparePrint(PrintDocument doc, int firstPage, int lastPage)
        {
            // Picks A4 from the printer's paper sizes if it offers one, portrait with zero
            // margins, and places the origin at the paper corner instead of at the margins.
            foreach (PaperSize size in doc.PrinterSettings.PaperSizes)
                if (size.Kind == PaperKind.A4) { doc.DefaultPageSettings.PaperSize = size; break; }
            doc.DefaultPageSettings.Landscape = false;
            doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            doc.OriginAtMargins = false;
            LabelFormat format = CurrentFormat;
            // Counter of the sheet printed next, captured by the handler. It starts at firstPage
            // and advances once per PrintPage call.
            int printed = firstPage;

            doc.PrintPage += delegate (object sender, PrintPageEventArgs e)
            {
                Graphics g = e.Graphics;
                g.PageUnit = GraphicsUnit.Millimeter;
                float hardX = 0, hardY = 0;
                try
                {
                    // Hard margins come in hundredths of an inch, and 1/100 inch = 0.254 mm, so 25
                    // becomes 6.35 mm. They are subtracted because the printer's origin already
                    // sits this far into the sheet.
                    hardX = e.PageSettings.HardMarginX * 0.254f;       // Nicht bedruckbarer Rand des Druckers
                    hardY = e.PageSettings.HardMarginY * 0.254f;
                }
                catch { }
                // Druckversatz verschiebt den Inhalt einheitlich auf dem ganzen Blatt
                g.TranslateTransform(settings.OffsetX - hardX, settings.OffsetY - hardY);
                LabelRenderer.DrawForPrint(g, format, BuildSlots(printed), settings);
                printed++;
                // More pages follow while the counter has not passed lastPage. For sheets 2 to 3
                // there are two calls.
                e.HasMorePages = printed <= lastPage;
            };
        }

        void Print()
        {
            // Nothing is printed without checked contacts.
            if (printList.Count == 0) return;
            // EndEdit commits any pending checkbox edit.
            grid.EndEdit();
            RefreshLicense();
            // If printing is not allowed, the license message and the license dialog are shown.
            // The print continues only if the dialog has unlocked printing.
            if (!licenseStatus.CanPrint)
            {
                MessageBox.Show(this, licenseStatus.Message + "\n\nIm folgenden Fenster lässt sich dieser Arbeitsplatz freischalten.",
                                "Lizenz", MessageBoxButtons.OK, MessageBoxIcon.Information);
                ShowLicenseDialog();
                if (!licenseStatus.CanPrint) return;
            }
            using (PrintDocument doc = new PrintDocument())
            {
                doc.DocumentName = "Etiketten";
                // The last printer used is preselected. If it is no longer valid, the default
                // printer settings are used.
                if (settings.PrinterName.Length > 0)
                {
                    doc.PrinterSettings.PrinterName = settings.PrinterName;
                    if (!doc.PrinterSettings.IsValid) doc.PrinterSettings = new PrinterSettings();
                }
                // The dialog offers sheet numbers 1 to pages.Count, so a page range maps directly
                // onto sheet plans.
                doc.PrinterSettings.MinimumPage = 1;
                doc.PrinterSettings.MaximumPage = pages.Count;
                doc.PrinterSettings.FromPage = 1;
                doc.PrinterSettings.ToPage = pages.Count;
                using (PrintDialog dialog = new PrintDialog())
                {
                    dialog.Document = doc;
                    dialog.AllowSomePages = true;
                    dialog.UseEXDialog = true;
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                }
                // With four sheets and a range of 3 to 5, first = 2, last = min(3, 4) = 3, so two
                // sheets are printed. The range is clamped into the plan list.
                int first = 0, last = pages.Count - 1;
                if (doc.PrinterSettings.PrintRange == PrintRange.SomePages)
                {
                    first = Math.Max(0, Math.Min(last, doc.PrinterSettings.FromPage - 1));
                    last = Math.Max(first, Math.Min(last, doc.PrinterSettings.ToPage - 1));
                }
                int count = last - first + 1;
                // More than 20 sheets need an extra confirmation before printing.
                if (count > 20 && MessageBox.Show(this, "Es werden " + count.ToString("N0") + " Bögen auf „"
                        + doc.PrinterSettings.PrinterName + "“ gedruckt.\n\nFortfahren?", "Drucken",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                try
                {
                    PreparePrint(doc, first, last);
                    doc.Print();
                    // The printer name is remembered only after Print returned without an
                    // exception.
                    settings.PrinterName = doc.PrinterSettings.PrinterName;
                    status.Text = count.ToString("N0") + " " + (count == 1 ? "Bogen" : "Bögen") + " an „" + doc.PrinterSettings.PrinterName + "“ gesendet.";
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Der Druck ist fehlgeschlagen:\n\n" + ex.Message, "Drucken",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        // ----- Starten mit Optionen (Prüfung, Bilderzeugung, Testdruck) -----

        async Task RunStartOptionsAsync()
        {
            // Runs only when at least one test path was given.
            if (screenshotPath == null && selfTestPath == null && testPrintPath == null) return;

            if (OnlineAllowed)
            {
                // Waits up to 300 ms plus 150 × 200 ms, about 30 s, for a running online refresh
                // to finish.
                await Task.Delay(300);                          // Abruf und eine laufende Aktualisierung zuerst
                for (int i = 0; i < 150 && onlineBusy; i++) await Task.Delay(200);

                // Testbild vom Lizenzfenster
                string licenseShot = Environment.GetEnvironmentVariable("ETIKETTEN_TESTLIZENZ");
                // When this environment variable names a file, a picture of the license dialog is
                // saved there as PNG.
                if (!string.IsNullOrEmpty(licenseShot))
                    using (LicenseForm form = new LicenseForm(settings, license, updates, dpi))
                    {
                        form.StartPosition = FormStartPosition.CenterScreen;
                        form.Show(this);
                        await Task.Delay(500);
                        using (Bitmap bmp = new Bitmap(form.Width, form.Height))
                        {
                            form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height));
                            bmp.Save(licenseShot, ImageFormat.Png);
                        }
                    }

                // Writes the first self-test lines with the license state and the update state.
                // They are written only in online mode.
                if (selfTestPath != null)
                    File.WriteAllLines(selfTestPath, new[] {
                        "Lizenz: " + licenseStatus.Stage + " | Kunde: " + licenseStatus.Kunde + " | bis: "
                        + (licenseStatus.GueltigBis != null ? licenseStatus.GueltigBis.Value.ToString("yyyy-MM-dd") : "-")
                        + " | " + licenseStatus.Message,
                        "Version: " + LicenseService.AppVersion() + " | bereitliegend: "
                        + (UpdateService.StagedVersion() == null ? "-" : UpdateService.StagedVersion().ToString(3))
                        + " | Update-Stand: " + settings.UpdateState + " " + settings.UpdateFrom + "->" + settings.UpdateTo + " " + settings.UpdateReason });
            }
            if (screenshotPath != null || testPrintPath != null)
            {
                // Bildgröße für Dokumentation und Prüfung (ETIKETTEN_TESTGROESSE=1200x900)
                string size = Environment.GetEnvironmentVariable("ETIKETTEN_TESTGROESSE");
                if (!string.IsNullOrEmpty(size))
                {
                    // The size must have the form width x height, e.g. "1200x900"; the splitters
                    // are arranged again after resizing.
                    string[] wh = size.Split('x');
                    Size = new Size(int.Parse(wh[0]), int.Parse(wh[1]));
                    ArrangeSplitters();
                }
                // Markierungen und Filter, damit das Bild das Zusammenspiel zeigt
                StartAt(0, 4);
                // For the picture, printing on sheet 1 starts at position 4 and positions 10 and
                // 13 are skipped. The second category is checked and two rules are added: PLZ
                // between 1 and 6, and country Deutschland.
                ToggleSkip(0, 10);
                ToggleSkip(0, 13);
                if (lstCategories.Items.Count > 1) lstCategories.SetItemChecked(1, true);
                AddFilterRow(new FilterRule { Field = FilterField.PostalCode, Op = FilterOp.Between, Value = "1", Value2 = "6" });
                AddFilterRow(new FilterRule { Field = FilterField.Country, Op = FilterOp.Equals, Value = "Deutschland" });
                // Für den Bildschirmausschnitt eine Adresswahl eines Kontakts mit mehreren Adressen festhalten
                Contact multi = pool.FirstOrDefault(c => c.Choices.Length > 1);
                // Chooses for the first contact with several addresses a kind other than its
                // effective one, so the picture shows an override.
                if (multi != null) SetAddressOverride(multi, multi.Choices.First(k => k != multi.EffectiveKind(settings.AddressKind)));
                RefreshLayout();
            }
            // Pause before the detail check and the picture, so pending work can finish.
            await Task.Delay(700);

            // Details eines Kontakts: Umfang und einzelne Abschnitte in die Prüfung
            string detailInfo = "Details: nicht geprüft";
            // The sample is the first pool contact with a company, or else the first pool contact.
            Contact sample = pool.FirstOrDefault(c => c.Company.Length > 0) ?? pool.FirstOrDefault();
            if (sample != null)
            {
                try
                {
                    // Outside demo mode, details are read from Outlook; otherwise they are built
                    // from the contact. The section counts, row counts and presence flags go into
                    // the self-test text.
                    ContactDetails d = !demo && loadedFolder != null && sample.EntryId.Length > 0
                        ? await outlook.GetDetailsAsync(sample.EntryId, loadedFolder.StoreId)
                        : ContactDetails.FromContact(sample, "Demo-Kontakt");
                    detailInfo = "Details: " + d.Sections.Count + " Abschnitte ("
                        + string.Join("/", d.Sections.Select(s => s.Title + "=" + s.Rows.Count)) + "), "
                        + d.Sections.Sum(s => s.Rows.Count) + " Zeilen, Name vorhanden: " + (d.Name.Length > 0)
                        + ", Notizen: " + (d.Notes.Length > 0) + ", Bild: " + (d.Photo != null)
                        + ", EntryID-Laenge: " + sample.EntryId.Length;
                    // In demo mode, this variable can name a file for a picture of the contact
                    // dialog.
                    string one = Environment.GetEnvironmentVariable("ETIKETTEN_TESTKONTAKT");
                    if (demo && !string.IsNullOrEmpty(one))
                        using (ContactForm form = new ContactForm(d, dpi, true))
                        {
                            form.StartPosition = FormStartPosition.CenterScreen;
                            form.Show(this);
                            await Task.Delay(500);
                            using (Bitmap bmp = new Bitmap(form.Width, form.Height))
                            {
                                form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height));
                                bmp.Save(one, ImageFormat.Png);
                            }
                        }
                }
                catch (Exception ex) { detailInfo = "Details: FEHLER " + ex.GetType().Name + " " + ex.Message; }
            }

            if (selfTestPath != null)
            {
                // Nach Notizen filtern und den Durchlauf zeitlich prüfen
                int withText = all.Count(c => c.Notes.Length > 0);
                // Counts taken before the notes are read in full, for comparison with the values
                // written afterwards.
                int incomplete = all.Count(c => !c.NotesComplete);
                int maxBefore = all.Count == 0 ? 0 : all.Max(c => c.Notes.Length);
                System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                // Adding the notes rule starts EnsureNotesAsync; the loop waits for it.
                AddFilterRow(new FilterRule { Field = FilterField.Notes, Op = FilterOp.IsNotEmpty });
                int matchBefore = pool.Count;
                // Waits up to 600 × 200 ms, i.e. 120 s, while notes are still being read or
                // incomplete contacts with an EntryId remain.
                for (int i = 0; i < 600 && (notesLoading || all.Any(c => !c.NotesComplete && c.EntryId.Length > 0)); i++) await Task.Delay(200);
                watch.Stop();
                if (!OnlineAllowed) File.WriteAllText(selfTestPath, "");       // im Prüfmodus ohne Lizenz frisch beginnen
                File.AppendAllLines(selfTestPath, new[] {
                    "Notizen: " + withText + " Kontakte mit Text, " + incomplete + " moeglicherweise abgeschnitten, laengster Anfang " + maxBefore + " Zeichen, Treffer 'ist nicht leer': " + matchBefore,
                    "Notizen nachgelesen in " + watch.Elapsed.TotalSeconds.ToString("N1") + " s, noch unvollstaendig: " + all.Count(c => !c.NotesComplete) + ", laengste Notiz jetzt " + (all.Count == 0 ? 0 : all.Max(c => c.Notes.Length)) + " Zeichen" });
                // Afterwards every filter is reset, so the counts below describe the unfiltered
                // state.
                ResetFilters();
            }

            if (selfTestPath != null)
            {
                File.AppendAllLines(selfTestPath, new[] { detailInfo });
                // The status line is cut before the first „, which drops a folder name from the
                // self-test output.
                string[] lines = new[] {
                    "Status: " + status.Text.Split('„')[0],
                    "Kontakte: " + all.Count,
                    "Kategorien: " + lstCategories.Items.Count,
                    "Nach Filter: " + pool.Count,
                    "Etiketten: " + printList.Count,
                    "Boegen: " + pages.Count,
                    "Ordner in Auswahl: " + cboFolder.Items.Count,
                    "Adressen je Kontakt: keine " + all.Count(c => c.Choices.Length == 0) + ", eine " + all.Count(c => c.Choices.Length == 1)
                    + ", mehrere " + all.Count(c => c.Choices.Length > 1)
                    + "; Postanschrift nicht zuordenbar: " + all.Count(c => c.Choices.Length != 0 && c.EffectiveKind(AddressKind.Mailing) == AddressKind.Mailing),
                    "Tooltip-Zeilen (Beispiel): " + (all.Count > 0 ? AddressToolTip(all.First(c => c.Choices.Length != 0), true).Split('\n').Length : 0),
                    "Vorschlaege Ort/Land/Firma: " + Count(GetSuggestions(FilterField.City)) + "/" + Count(GetSuggestions(FilterField.Country))
                        + "/" + Count(GetSuggestions(FilterField.Company)),
                    "Fenster: " + Width + " x " + Height + " bei " + dpi + " dpi" };
                File.AppendAllLines(selfTestPath, lines);
            }
            // Saves the whole window as a PNG picture.
            if (screenshotPath != null)
                using (Bitmap bmp = new Bitmap(Width, Height))
                {
                    DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                    bmp.Save(screenshotPath, ImageFormat.Png);
                }
            if (testPrintPath != null)
            {
                using (PrintDocument doc = new PrintDocument())
                {
                    // The test print goes to the given file through a print-to-file driver.
                    // StandardPrintController shows no progress dialog, and frames are switched
                    // on.
                    doc.PrinterSettings.PrinterName = "Microsoft Print to PDF";
                    doc.PrinterSettings.PrintToFile = true;
                    doc.PrinterSettings.PrintFileName = testPrintPath;
                    doc.PrintController = new StandardPrintController();
                    settings.PrintBorders = true;
                    // Prints the first one or two sheets: pages 0 to min(1, pages.Count − 1).
                    PreparePrint(doc, 0, Math.Min(1, pages.Count - 1));
                    doc.Print();
                }
            }
            // Every start option ends by closing the window, which runs OnFormClosing.
            Close();
        }

        /// <summary>
        /// Length of a suggestion list, or −1 when GetSuggestions returned null.
        /// </summary>
        static int Count(string[] values)
        {
            return values == null ? -1 : values.Length;
        }
    }
}
