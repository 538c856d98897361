/*
 * FilterRule holds one condition and tests it against a contact. FilterRow is the panel that edits
 * one rule and returns a fresh FilterRule from its Rule property. The row's combo boxes list
 * FieldNames and OpNames in array order, and their selected indices are cast straight to
 * FilterField and FilterOp, so both arrays must keep the order of those enums. User edits raise
 * Changed, while the updating flag suppresses it during the row's own changes. Arrange repositions
 * the controls on each resize and comparison change and sets the row to one or two lines high.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace EtikettenDruck
{
    // One rule of the filter builder: a field, a comparison and a value.
    public sealed class FilterRule
    {
        public FilterField Field;
        /// <summary>
        /// A fresh rule compares by containment with empty values.
        /// </summary>
        public FilterOp Op = FilterOp.Contains;
        public string Value = "";
        public string Value2 = "";

        /// <summary>
        /// False only for the two emptiness tests, which ignore Value and Value2.
        /// </summary>
        public bool NeedsValue { get { return Op != FilterOp.IsEmpty && Op != FilterOp.IsNotEmpty; } }

        // A row counts as set once it actually constrains: "zwischen" needs at
        // least one bound, the other operators need a non-whitespace value.
        public bool IsActive
        {
            get
            {
                // A Value made only of separators, such as " , ;", counts as unset because
                // SplitValues returns nothing for it.
                if (!NeedsValue) return true;
                if (Op == FilterOp.Between) return Value.Trim().Length > 0 || Value2.Trim().Length > 0;
                return SplitValues(Value).Length > 0;
            }
        }

        public static readonly string[] FieldNames = { "Name", "Vorname", "Nachname", "Firma", "Abteilung", "Position",
                                                       "Straße", "PLZ", "Ort", "Bundesland", "Land", "Kategorie", "Notizen" };
        public static readonly string[] OpNames = { "enthält", "enthält nicht", "ist gleich", "ist nicht",
                                                    "beginnt mit", "liegt zwischen", "ist leer", "ist nicht leer" };

        private static string[] SplitValues(string text)
        {
            // Splits on commas and semicolons, trims each piece and drops empty ones: "40, 41;;"
            // gives 40 and 41.
            return (text ?? "").Split(',', ';').Select(v => v.Trim()).Where(v => v.Length > 0).ToArray();
        }

        // The values of the contact field the rule is about. Address fields
        // respect the printed address kind.
        private string[] FieldValues(Contact c, AddressKind kind)
        {
            switch (Field) {
                // The name field matches the full name or the file-as form, so either one can
                // satisfy the rule.
                case FilterField.Name: return new[] { c.FullName, c.FileAs };
                case FilterField.FirstName: return new[] { c.FirstName };
                case FilterField.LastName: return new[] { c.LastName };
                case FilterField.Company: return new[] { c.Company };
                case FilterField.Department: return new[] { c.Department };
                case FilterField.JobTitle: return new[] { c.JobTitle };
                case FilterField.Street: return new[] { c.GetAddress(kind).Street };
                case FilterField.PostalCode: return new[] { c.GetAddress(kind).PostalCode };
                case FilterField.City: return new[] { c.GetAddress(kind).City };
                case FilterField.State: return new[] { c.GetAddress(kind).State };
                case FilterField.Country: return new[] { c.GetAddress(kind).Country };
                case FilterField.Notes: return new[] { c.Notes };
                // Any other field falls through to the contact's categories, testing each category
                // separately.
                default: return c.Categories;
            }
        }

        // Culture-aware, case-insensitive comparison; the two bounds of
        // "zwischen" are compared by their own length.
        private static readonly CompareInfo Compare = CultureInfo.CurrentCulture.CompareInfo;

        public bool Matches(Contact c, AddressKind kind)
        {
            string[] values = FieldValues(c, kind);
            switch (Op) {
                // All over an empty array is true, so a contact without categories passes "ist
                // leer"; for Name, both full name and file-as must be empty.
                case FilterOp.IsEmpty: return values.All(v => v.Length == 0);
                case FilterOp.IsNotEmpty: return values.Any(v => v.Length > 0);
                // Empty field values never fall within a range, even when both bounds are empty.
                case FilterOp.Between: return values.Any(v => v.Length > 0 && InRange(v));
            }
            // Separated values are alternatives: the rule hits as soon as any field value matches
            // any wanted value, and both loops stop at the first hit.
            string[] wanted = SplitValues(Value);
            bool hit = false;
            foreach (string has in values) {
                foreach (string want in wanted) {
                    if (Op == FilterOp.Contains || Op == FilterOp.NotContains) hit = Compare.IndexOf(has, want, CompareOptions.IgnoreCase) >= 0;
                    else if (Op == FilterOp.StartsWith) hit = Compare.IsPrefix(has, want, CompareOptions.IgnoreCase);
                    else hit = Compare.Compare(has, want, CompareOptions.IgnoreCase) == 0;
                    if (hit) break;
                }
                if (hit) break;
            }
            // The negated comparisons invert the whole result, so "enthält nicht a, b" keeps only
            // contacts where no field value contains a or b. With no wanted values, hit stays
            // false: positive comparisons fail and negated ones pass.
            return Op == FilterOp.NotContains || Op == FilterOp.NotEquals ? !hit : hit;
        }

        private bool InRange(string value)
        {
            string from = Value.Trim(), to = Value2.Trim();
            // Each bound is compared with as many leading characters of the value as the bound
            // has, so bounds act as prefixes and both ends are inclusive. With von "4" and bis
            // "5", "40210" and "59000" pass and "60311" fails. An empty bound leaves that side
            // open.
            if (from.Length > 0 && Compare.Compare(Prefix(value, from.Length), from, CompareOptions.IgnoreCase) < 0) return false;
            if (to.Length > 0 && Compare.Compare(Prefix(value, to.Length), to, CompareOptions.IgnoreCase) > 0) return false;
            return true;
        }

        private static string Prefix(string value, int length)
        {
            // A value shorter than the bound is compared whole.
            return value.Length > length ? value.Substring(0, length) : value;
        }
    }

    // One row of the filter builder — field  ·  comparison  ·  value [ · bis value ].
    internal sealed class FilterRow : Panel
    {
        public event Action Changed;
        public event Action<FilterRow> RemoveRequested;

        private readonly ComboBox cboField;
        private readonly ComboBox cboOp;
        private readonly ComboBox cboValue;
        private readonly TextBox txtValue2;
        private readonly Label lblTo;
        private readonly FlatButton btnRemove;
        /// <summary>
        /// Supplies the distinct values offered for a field; when it is null, the value list stays
        /// empty.
        /// </summary>
        private readonly Func<FilterField, string[]> suggestions;
        private readonly float scale;
        /// <summary>
        /// True while the row sets its own controls, so their change handlers neither cascade nor
        /// raise Changed.
        /// </summary>
        private bool updating;

        public FilterRow(float dpi, Func<FilterField, string[]> suggestions, FilterRule initial)
        {
            this.suggestions = suggestions;
            scale = dpi / 96f;
            Margin = new Padding(0, 0, 0, S(8));

            cboField = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DropDownHeight = S(300) };
            cboField.Items.AddRange(FilterRule.FieldNames.Cast<object>().ToArray());
            cboOp = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            cboOp.Items.AddRange(FilterRule.OpNames.Cast<object>().ToArray());

            // The value box is a dropdown AND a text box: type anything, or pick
            // one of the values already present in the loaded contact list.
            cboValue = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, DropDownHeight = S(260) };
            txtValue2 = new TextBox();
            lblTo = new Label { Text = "bis", AutoSize = true, ForeColor = Theme.Muted };

            btnRemove = new FlatButton("×", ButtonKind.Subtle, dpi) {
                AutoSize = false, Margin = Padding.Empty, Padding = Padding.Empty, TabStop = false,
                Font = Theme.Regular(13f), TextColor = Color.FromArgb(196, 60, 60),
            };
            ToolTip tip = new ToolTip();
            tip.SetToolTip(btnRemove, "Diesen Filter entfernen");
            Disposed += delegate { tip.Dispose(); };

            Controls.AddRange(new Control[] { cboField, cboOp, btnRemove, cboValue, lblTo, txtValue2 });

            // Initial selections are made with updating set and before the handlers below are
            // attached. A row without an initial rule starts on PLZ with that field's default
            // comparison.
            updating = true;
            cboField.SelectedIndex = initial != null ? (int)initial.Field : (int)FilterField.PostalCode;
            cboOp.SelectedIndex = (int)(initial != null ? initial.Op : DefaultOp((FilterField)cboField.SelectedIndex));
            if (initial != null) {
                cboValue.Text = initial.Value;
                txtValue2.Text = initial.Value2;
            }
            updating = false;
            RefreshSuggestions();
            UpdateCue();

            cboField.SelectedIndexChanged += delegate {
                if (updating) return;
                updating = true;
                // A field change resets the comparison to the field's default and clears both
                // values. Changed is raised once at the end rather than once per control.
                cboOp.SelectedIndex = (int)DefaultOp((FilterField)cboField.SelectedIndex);
                cboValue.Text = "";
                txtValue2.Text = "";
                updating = false;
                RefreshSuggestions();
                UpdateCue();
                Arrange();
                OnChanged();
            };
            cboOp.SelectedIndexChanged += delegate {
                // Ignored while the field handler resets the comparison, since that handler raises
                // Changed itself.
                if (updating) return;
                UpdateCue();
                Arrange();
                OnChanged();
            };
            cboValue.TextChanged += delegate { OnChanged(); };
            txtValue2.TextChanged += delegate { OnChanged(); };
            btnRemove.Click += delegate { if (RemoveRequested != null) RemoveRequested(this); };

            Arrange();
        }

        private int S(int value) { return (int)Math.Round(value * scale); }

        // Postal codes are matched by prefix, place and category fields by
        // equality; containment is the friendlier guess for everything else.
        private static FilterOp DefaultOp(FilterField field)
        {
            switch (field) {
                case FilterField.PostalCode: return FilterOp.StartsWith;
                case FilterField.City:
                case FilterField.State:
                case FilterField.Country:
                case FilterField.Category: return FilterOp.Equals;
                default: return FilterOp.Contains;
            }
        }

        public FilterRule Rule
        {
            get {
                return new FilterRule {
                    Field = (FilterField)Math.Max(0, cboField.SelectedIndex),
                    Op = (FilterOp)Math.Max(0, cboOp.SelectedIndex),
                    Value = cboValue.Text,
                    Value2 = txtValue2.Text,
                };
            }
        }

        /// <summary>
        /// Single gate for Changed, so every programmatic change made under updating stays silent.
        /// </summary>
        private void OnChanged() { if (!updating && Changed != null) Changed(); }

        // Distinct values of the selected field from the loaded contacts,
        // recomputed after every load or field change.
        public void RefreshSuggestions()
        {
            string typed = cboValue.Text;
            // The flag is saved and restored rather than cleared, so a call made while already
            // updating stays suppressed. The typed text is put back after the item list is rebuilt
            // without raising Changed.
            bool wasUpdating = updating;
            updating = true;
            cboValue.BeginUpdate();
            cboValue.Items.Clear();
            string[] values = suggestions != null ? suggestions((FilterField)Math.Max(0, cboField.SelectedIndex)) : null;
            if (values != null)
                cboValue.Items.AddRange(values.Cast<object>().ToArray());
            cboValue.EndUpdate();
            cboValue.Text = typed;
            updating = wasUpdating;
        }

        private void UpdateCue()
        {
            // In range mode the first box serves as the lower bound, so its hint changes to "von".
            bool range = cboOp.SelectedIndex == (int)FilterOp.Between;
            Theme.SetCue(cboValue, range ? "von" : "Wert (mehrere mit Komma trennen)");
            Theme.SetCue(txtValue2, "bis");
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Arrange();
        }

        // The field uses 44% of the first row, the comparison the rest, the
        // remove button is a square at the right. The value (for "zwischen"
        // split into "von" and "bis") sits on a second row, which is dropped
        // for operators that need no value.
        private void Arrange()
        {
            // Returns early when called before the controls exist or a comparison is selected, and
            // when the row is narrower than S(60).
            if (cboField == null || cboOp.SelectedIndex < 0) return;
            int w = ClientSize.Width;
            int gap = S(4);
            int top = cboField.Height;
            int remove = top;
            if (w < S(60)) return;

            // With w 300, gap 4 and a control height of 21, the field gets (300 − 21 − 8) × 0.44 =
            // 119, the comparison 152 and the square button starts at 279.
            int fieldWidth = (int)((w - remove - 2 * gap) * 0.44);
            cboField.SetBounds(0, 0, fieldWidth, top);
            cboOp.SetBounds(fieldWidth + gap, 0, w - remove - 2 * gap - fieldWidth, top);
            btnRemove.SetBounds(w - remove, 0, remove, top);

            FilterOp op = (FilterOp)cboOp.SelectedIndex;
            bool needsValue = op != FilterOp.IsEmpty && op != FilterOp.IsNotEmpty;
            bool range = op == FilterOp.Between;
            cboValue.Visible = needsValue;
            lblTo.Visible = txtValue2.Visible = range;

            int valueTop = top + gap;
            if (range) {
                // The label's gap is taken out first and the rest is split in half; the "bis" box
                // gets whatever is left, including an odd pixel.
                int labelWidth = lblTo.PreferredWidth + 2 * gap;
                int half = (w - labelWidth) / 2;
                cboValue.SetBounds(0, valueTop, half, top);
                lblTo.Location = new Point(half + gap, valueTop + (top - lblTo.PreferredHeight) / 2);
                txtValue2.SetBounds(half + labelWidth, valueTop, w - half - labelWidth, top);
            } else if (needsValue) {
                cboValue.SetBounds(0, valueTop, w, top);
            }

            int wanted = needsValue ? 2 * top + gap : top;
            // Setting Height resizes the row and runs Arrange again, which then finds the height
            // already correct and stops.
            if (Height != wanted) Height = wanted;
        }
    }
}
