using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace EtikettenDruck
{
    // "Eigene Formate …": lists the built-in and the own label formats; own ones can be made,
    // edited and deleted, built-in ones only viewed. Changes go straight into the custom list.
    internal sealed class FormatDialog : Form
    {
        private readonly List<LabelFormat> builtIn;
        private readonly List<LabelFormat> custom;
        private readonly Settings settings;
        private readonly float scale;
        private readonly ListBox list;
        private readonly TextBox txtName;
        private readonly NumericUpDown numColumns, numRows, numWidth, numHeight, numLeft, numTop, numGapX, numGapY;
        private readonly FlatButton btnSave, btnDelete;
        private readonly Label lblProblem;
        private readonly SheetPreview preview;
        /// <summary>A new own format that is not kept yet; null while a listed one is shown.</summary>
        private LabelFormat draft;
        private bool filling;

        /// <summary>The format the user chose to use; null when closed without a choice.</summary>
        public LabelFormat SelectedFormat { get; private set; }

        public FormatDialog(List<LabelFormat> builtIn, List<LabelFormat> custom, LabelFormat current, Settings settings, float dpi)
        {
            this.builtIn = builtIn;
            this.custom = custom;
            this.settings = settings;
            scale = dpi / 96f;

            Text = "Etikettenformate";
            Font = Theme.Regular(9f);
            BackColor = Theme.Surface;
            ForeColor = Theme.Text;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(S(900), S(580));
            MinimumSize = new Size(S(760), S(480));
            Icon icon = Theme.AppIcon();
            if (icon != null) Icon = icon;

            list = new ListBox { Dock = DockStyle.Left, Width = S(380), IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
            list.SelectedIndexChanged += delegate { if (!filling) { draft = null; ShowFormat(list.SelectedItem as LabelFormat); } };
            list.DoubleClick += delegate { Use(); };

            txtName = new TextBox { Dock = DockStyle.Fill, MaxLength = 120 };
            numColumns = Num(0, 20, 0);
            numRows = Num(0, 40, 0);
            numWidth = Num(1, 210, 1);
            numHeight = Num(1, 297, 1);
            numLeft = Num(0, 210, 2);
            numTop = Num(0, 297, 2);
            numGapX = Num(0, 100, 2);
            numGapY = Num(0, 100, 2);
            txtName.TextChanged += delegate { Edited(); };

            TableLayoutPanel fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4 };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            fields.Controls.Add(L("Name:"), 0, 0);
            fields.Controls.Add(txtName, 1, 0);
            fields.SetColumnSpan(txtName, 3);
            AddPair(fields, 1, "Spalten:", numColumns, "Zeilen:", numRows);
            AddPair(fields, 2, "Breite (mm):", numWidth, "Höhe (mm):", numHeight);
            AddPair(fields, 3, "Rand links (mm):", numLeft, "Rand oben (mm):", numTop);
            AddPair(fields, 4, "Abstand waagerecht (mm):", numGapX, "Abstand senkrecht (mm):", numGapY);

            lblProblem = new Label { Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(S(440), 0),
                                     Padding = new Padding(0, S(6), 0, S(6)), ForeColor = Color.FromArgb(196, 60, 60) };
            preview = new SheetPreview { BackColor = Theme.PreviewBack };

            Panel right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(S(14), 0, 0, 0) };
            right.Controls.Add(preview);
            right.Controls.Add(lblProblem);
            right.Controls.Add(fields);
            Panel body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(S(18), S(16), S(18), S(10)) };
            body.Controls.Add(right);
            body.Controls.Add(list);

            FlatButton btnNew = new FlatButton("Neues Format", ButtonKind.Secondary, dpi) { Margin = new Padding(0, 0, S(8), 0) };
            btnSave = new FlatButton("Speichern", ButtonKind.Secondary, dpi) { Margin = new Padding(0, 0, S(8), 0) };
            btnDelete = new FlatButton("Löschen", ButtonKind.Secondary, dpi) { Margin = new Padding(0) };
            FlatButton btnUse = new FlatButton("Verwenden", ButtonKind.Primary, dpi) { Margin = new Padding(0, 0, S(8), 0) };
            FlatButton close = new FlatButton("Schließen", ButtonKind.Secondary, dpi) { Margin = new Padding(0), DialogResult = DialogResult.Cancel };
            btnNew.Click += delegate { NewFormat(); };
            btnSave.Click += delegate { Keep(); };
            btnDelete.Click += delegate { Delete(); };
            btnUse.Click += delegate { Use(); };

            FlowLayoutPanel leftButtons = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, WrapContents = false, Padding = new Padding(S(18), S(12), 0, 0) };
            leftButtons.Controls.AddRange(new Control[] { btnNew, btnSave, btnDelete });
            FlowLayoutPanel rightButtons = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, Padding = new Padding(0, S(12), S(18), 0) };
            rightButtons.Controls.AddRange(new Control[] { btnUse, close });
            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = S(58), BackColor = Theme.Window };
            footer.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (Pen line = new Pen(Theme.Border)) e.Graphics.DrawLine(line, 0, 0, footer.Width, 0);
            };
            footer.Controls.Add(leftButtons);
            footer.Controls.Add(rightButtons);

            Controls.Add(body);
            Controls.Add(footer);
            AcceptButton = btnUse;
            CancelButton = close;

            FillList(current);
        }

        private int S(int value) { return (int)Math.Round(value * scale); }

        private Label L(string text)
        {
            return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, S(4), S(6), S(4)) };
        }

        private NumericUpDown Num(decimal min, decimal max, int decimals)
        {
            NumericUpDown n = new NumericUpDown { Minimum = min, Maximum = max, DecimalPlaces = decimals,
                                                  Increment = decimals == 0 ? 1m : 0.5m, Dock = DockStyle.Fill,
                                                  TextAlign = HorizontalAlignment.Right };
            n.ValueChanged += delegate { Edited(); };
            return n;
        }

        private void AddPair(TableLayoutPanel table, int row, string text1, Control control1, string text2, Control control2)
        {
            table.Controls.Add(L(text1), 0, row);
            table.Controls.Add(control1, 1, row);
            table.Controls.Add(L(text2), 2, row);
            table.Controls.Add(control2, 3, row);
        }

        private IEnumerable<LabelFormat> All { get { return builtIn.Concat(custom); } }

        private void FillList(LabelFormat select)
        {
            filling = true;
            list.Items.Clear();
            foreach (LabelFormat f in All) list.Items.Add(f);
            int index = select == null ? -1 : list.Items.IndexOf(select);
            if (index < 0 && select != null) index = list.FindStringExact(select.Name);
            list.SelectedIndex = index >= 0 ? index : (list.Items.Count > 0 ? 0 : -1);
            filling = false;
            draft = null;
            ShowFormat(list.SelectedItem as LabelFormat);
        }

        // Puts a format into the fields; only own formats can be edited.
        private void ShowFormat(LabelFormat f)
        {
            if (f == null) return;
            filling = true;
            txtName.Text = f.Name;
            numColumns.Value = Clamp(numColumns, f.Columns);
            numRows.Value = Clamp(numRows, f.Rows);
            numWidth.Value = Clamp(numWidth, f.Width);
            numHeight.Value = Clamp(numHeight, f.Height);
            numLeft.Value = Clamp(numLeft, f.MarginLeft);
            numTop.Value = Clamp(numTop, f.MarginTop);
            numGapX.Value = Clamp(numGapX, f.GapX);
            numGapY.Value = Clamp(numGapY, f.GapY);
            filling = false;
            bool editable = f.Custom;
            txtName.ReadOnly = !editable;
            foreach (NumericUpDown n in new[] { numColumns, numRows, numWidth, numHeight, numLeft, numTop, numGapX, numGapY })
                n.Enabled = editable;
            btnSave.Enabled = editable;
            btnDelete.Enabled = editable && draft == null;
            lblProblem.Text = editable ? "" : "Eingebaute Formate lassen sich nicht ändern. „Neues Format“ legt eine Kopie an.";
            lblProblem.ForeColor = Theme.Muted;
            ShowPreview(f);
        }

        private static decimal Clamp(NumericUpDown n, float value)
        {
            return Math.Max(n.Minimum, Math.Min(n.Maximum, (decimal)Math.Round(value, n.DecimalPlaces)));
        }

        private void ShowPreview(LabelFormat f)
        {
            // Up to a full sheet of free places; a format too large for the sheet shows nothing.
            int count = f.Columns > 0 && f.Rows > 0 && f.Count <= 2000 ? f.Count : 0;
            Slot[] slots = new Slot[count];
            for (int i = 0; i < count; i++) slots[i] = new Slot { State = SlotState.Empty };
            preview.SetPage(f, slots, settings);
        }

        private LabelFormat FromFields()
        {
            return new LabelFormat
            {
                Name = txtName.Text.Trim(), Custom = true,
                Columns = (int)numColumns.Value, Rows = (int)numRows.Value,
                Width = (float)numWidth.Value, Height = (float)numHeight.Value,
                MarginLeft = (float)numLeft.Value, MarginTop = (float)numTop.Value,
                GapX = (float)numGapX.Value, GapY = (float)numGapY.Value
            };
        }

        private void Edited()
        {
            if (filling) return;
            lblProblem.Text = "";
            ShowPreview(FromFields());
        }

        /// <summary>Why a format cannot be kept, or null when it can.</summary>
        internal static string Problem(LabelFormat f, IEnumerable<LabelFormat> others)
        {
            if (f.Name.Trim().Length == 0) return "Bitte einen Namen für das Format eintragen.";
            if (others.Any(o => string.Equals(o.Name.Trim(), f.Name.Trim(), StringComparison.CurrentCultureIgnoreCase)))
                return "Ein Format mit dem Namen „" + f.Name.Trim() + "“ gibt es schon. Bitte einen anderen Namen wählen.";
            if (f.Columns < 1 || f.Rows < 1) return "Das Format braucht mindestens eine Spalte und eine Zeile.";
            if (!f.FitsOnPage) return "Die Etiketten passen so nicht auf einen A4-Bogen (210 × 297 mm). Bitte Maße, Ränder und Abstände prüfen.";
            return null;
        }

        // A new own format starts as a copy of the one shown.
        private void NewFormat()
        {
            LabelFormat source = draft ?? list.SelectedItem as LabelFormat ?? builtIn[0];
            LabelFormat copy = source.Clone();
            copy.Custom = true;
            copy.Name = "Eigenes Format";
            for (int n = 2; All.Any(f => string.Equals(f.Name, copy.Name, StringComparison.CurrentCultureIgnoreCase)); n++)
                copy.Name = "Eigenes Format " + n;
            filling = true;
            list.ClearSelected();
            filling = false;
            draft = copy;
            ShowFormat(copy);
            lblProblem.Text = "Neues Format: Werte anpassen und „Speichern“ wählen.";
            txtName.Focus();
            txtName.SelectAll();
        }

        // Keeps the edited own format, or says why it cannot be kept.
        private bool Keep()
        {
            LabelFormat target = draft ?? list.SelectedItem as LabelFormat;
            if (target == null || !target.Custom) return target != null;
            LabelFormat edited = FromFields();
            string problem = Problem(edited, All.Where(f => f != target));
            if (problem != null)
            {
                lblProblem.ForeColor = Color.FromArgb(196, 60, 60);
                lblProblem.Text = problem;
                return false;
            }
            target.Name = edited.Name;
            target.Columns = edited.Columns; target.Rows = edited.Rows;
            target.Width = edited.Width; target.Height = edited.Height;
            target.MarginLeft = edited.MarginLeft; target.MarginTop = edited.MarginTop;
            target.GapX = edited.GapX; target.GapY = edited.GapY;
            if (target == draft) custom.Add(target);
            FillList(target);
            lblProblem.ForeColor = Color.FromArgb(22, 128, 60);
            lblProblem.Text = "Das Format „" + target.Name + "“ ist gespeichert.";
            return true;
        }

        private void Delete()
        {
            LabelFormat f = list.SelectedItem as LabelFormat;
            if (f == null || !f.Custom) return;
            if (MessageBox.Show(this, "Das Format „" + f.Name + "“ löschen?", "Etikettenformate",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            custom.Remove(f);
            FillList(null);
        }

        private void Use()
        {
            LabelFormat target = draft ?? list.SelectedItem as LabelFormat;
            if (target == null || !Keep()) return;
            SelectedFormat = target;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
