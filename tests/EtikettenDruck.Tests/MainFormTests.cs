/*
 * Drives the main window without showing it. Each test gets a new form, because xUnit builds a new
 * instance per test, over a fresh data folder and 380 demo contacts passed to the private
 * SetContacts. Private members are reached by name through TestSupport's Get and Call, so renaming
 * a field or method in MainForm breaks these tests. Pool is the filtered list and View the part of
 * it that the search keeps. The fixed counts assume the demo data: 380 contacts, 332 of them with
 * an address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static EtikettenDruck.Tests.TestSupport;

namespace EtikettenDruck.Tests
{
    // The main window's jobs, run on the demo contacts as the window joins them.
    public class MainFormTests : IDisposable
    {
        private readonly MainForm form;

        public MainFormTests()
        {
            NewDataFolder();
            form = new MainForm(new Settings(), true, null, null, null, 0);
            // SetContacts is called the way the window calls it after loading, so filters and the
            // print list are built from these 380 contacts.
            Call(form, "SetContacts", DemoData.Create(380));
        }

        public void Dispose()
        {
            form.Dispose();
        }

        /// <summary>
        /// Both properties read the field again on every access, so they always show the form's
        /// latest filtering.
        /// </summary>
        private List<Contact> Pool { get { return Get<List<Contact>>(form, "pool"); } }
        private List<Contact> View { get { return Get<List<Contact>>(form, "view"); } }

        [Fact]
        public void DemoSelfTestWritesItsFilesAndEnds()
        {
            string folder = NewDataFolder();
            string check = Path.Combine(folder, "pruefung.txt"), picture = Path.Combine(folder, "bild.png");
            // The program is run in demo mode and writes a picture and a check file of "name:
            // value" lines; demo mode has no folders in its selection.
            RunProgram("--demo", "--bild", picture, "--pruefung", check);
            string[] lines = File.ReadAllLines(check);
            Assert.Contains("Kontakte: 380", lines);
            Assert.Contains("Ordner in Auswahl: 0", lines);
            Assert.True(new FileInfo(picture).Length > 0);
        }

        [Fact]
        public void CategoryFilterTakesAnyAllOrNoneOfTheTicks()
        {
            CheckedListBox list = Get<CheckedListBox>(form, "lstCategories");
            ComboBox mode = Get<ComboBox>(form, "cboCategoryMode");
            int kunden = Enumerable.Range(0, list.Items.Count).First(i => list.Items[i].ToString().StartsWith("Kunden"));
            int without = list.Items.Count - 1;
            // The last entry of the category list is always the entry for contacts without a
            // category.
            Assert.StartsWith("(ohne Kategorie)", list.Items[without].ToString());
            // Ticking an item filters at once, without a separate refresh call.
            list.SetItemChecked(kunden, true);
            Assert.All(Pool, c => Assert.Contains("Kunden", c.Categories));
            list.SetItemChecked(without, true);
            Assert.All(Pool, c => Assert.True(c.Categories.Length == 0 || c.Categories.Contains("Kunden")));
            // Mode 1 needs every tick, and no contact can have Kunden and no category at the same
            // time, so the pool is empty.
            mode.SelectedIndex = 1;
            Assert.Empty(Pool);
            // Mode 2 keeps contacts matching none of the ticks: contacts with categories, but not
            // Kunden.
            mode.SelectedIndex = 2;
            Assert.All(Pool, c => Assert.True(c.Categories.Length > 0 && !c.Categories.Contains("Kunden")));
        }

        [Fact]
        public void FilterRowsCombineWithAndOrOr()
        {
            // "Berlin, Wien" lists two accepted values, and the city is taken from the mailing
            // address.
            Call(form, "AddFilterRow", new FilterRule { Field = FilterField.City, Op = FilterOp.Equals, Value = "Berlin, Wien" });
            Call(form, "AddFilterRow", new FilterRule { Field = FilterField.Company, Op = FilterOp.IsNotEmpty });
            Assert.NotEmpty(Pool);
            Assert.All(Pool, c => Assert.True(c.Company.Length > 0 && new[] { "Berlin", "Wien" }.Contains(c.GetAddress(AddressKind.Mailing).City)));
            int and = Pool.Count;
            // Index 1 joins the rows with OR, so the pool can only grow compared with AND.
            Get<ComboBox>(form, "cboCombine").SelectedIndex = 1;
            Assert.True(Pool.Count > and);
            Call(form, "ResetFilters");
            // 332 is the default pool: all demo contacts minus the 48 without an address.
            Assert.Equal(332, Pool.Count);
        }

        [Fact]
        public void HidingContactsWithoutAddressCanBeSwitchedOff()
        {
            Assert.Equal(332, Pool.Count);
            Get<CheckBox>(form, "chkHideNoAddress").Checked = false;
            Assert.Equal(380, Pool.Count);
        }

        [Fact]
        public void SearchNeedsEveryWord()
        {
            Contact some = Pool.Last(c => c.Mailing.City.Length > 0);
            // The upper case and the double space show that the search ignores case and extra
            // spaces, and every word has to match.
            Get<TextBox>(form, "txtSearch").Text = some.LastName.ToUpper() + "  " + some.Mailing.City;
            Assert.Contains(some, View);
            Assert.True(View.Count < Pool.Count);
            // SearchText is compared with lowercase words, so it is held in lowercase.
            Assert.All(View, c => Assert.True(c.SearchText.Contains(some.LastName.ToLower()) && c.SearchText.Contains(some.Mailing.City.ToLower())));
        }

        [Fact]
        public void SortingByCompanyPutsEmptyValuesLastBothWays()
        {
            DataGridView grid = Get<DataGridView>(form, "grid");
            // Column 2 is the company column; the first click sorts A to Z and the second Z to A,
            // and empty companies stay last both times.
            ClickHeader(grid, 2);
            Assert.Equal("Autohaus Schneider", Pool[0].Company);
            Assert.Equal("", Pool.Last().Company);
            ClickHeader(grid, 2);
            Assert.Equal("Verlag Becker KG", Pool[0].Company);
            Assert.Equal("", Pool.Last().Company);
        }

        [Fact]
        public void TicksDecideTheLabels()
        {
            Call(form, "SetSelection", false);
            Assert.Empty(Get<List<Contact>>(form, "printList"));
            Assert.False(Get<FlatButton>(form, "btnPrint").Enabled);
            // Setting Selected does not update the print list by itself, hence the explicit
            // RefreshLayout.
            View[0].Selected = true;
            Call(form, "RefreshLayout");
            Assert.Single(Get<List<Contact>>(form, "printList"));
        }

        [Fact]
        public void AddressChoiceOfOneContactIsPrinted()
        {
            Contact multi = Pool.First(c => c.Choices.Length > 1);
            Call(form, "SetAddressOverride", multi, (AddressKind?)AddressKind.Home);
            Assert.Equal(AddressKind.Home, multi.Override);
            // After the override, the first line of the home address appears on the label.
            Assert.Contains(multi.Home.Lines[0], LabelRenderer.BuildLines(multi, Get<Settings>(form, "settings")));
        }

        [Fact]
        public void SkipsAndStartPositionMoveTheLabels()
        {
            // Starting at place 4 of sheet 0 blocks places 0 to 3 (-2), and place 10 is skipped as
            // well.
            Call(form, "StartAt", 0, 4);
            Call(form, "ToggleSkip", 0, 10);
            Call(form, "RefreshLayout");
            int[] first = Get<List<int[]>>(form, "pages")[0];
            Assert.Equal(new[] { -2, -2, -2, -2, 0 }, first.Take(5));
            Assert.Equal(-2, first[10]);
            // Contacts 0 to 5 fill places 4 to 9, so contact 6 moves on to place 11.
            Assert.Equal(6, first[11]);
            // A click before the start frees only that place.
            Call(form, "ToggleSkip", 0, 1);
            Call(form, "RefreshLayout");
            // Place 1 now takes contact 0, places 2 and 3 stay blocked, and contact 1 lands on
            // place 4.
            Assert.Equal(new[] { -2, 0, -2, -2, 1 }, Get<List<int[]>>(form, "pages")[0].Take(5));
        }

        [Fact]
        public void ExcludingFromTheSheetUnticksTheContact()
        {
            // The demo contacts give a print list that is not empty right after SetContacts.
            Contact first = Get<List<Contact>>(form, "printList")[0];
            Call(form, "ExcludeFromPrint", first);
            Assert.False(first.Selected);
            Assert.DoesNotContain(first, Get<List<Contact>>(form, "printList"));
        }
    }
}
