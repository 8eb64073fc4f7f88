/*
 * Tests the bookmarks form, the navigation history and the Prompt dialog by driving the add-in
 * through AddInHarness. Each test starts the add-in on a workbook built with ClosedXML: Sheet1 has
 * 3, 4 and 5 in B2:B4, with B2 bold on yellow, and "Data 2" has text in C3. The tests make
 * selections on the interop Application, then check the form's list and the active cell.
 */
using System.Linq;
using System.Windows.Forms;
using ClosedXML.Excel;
using FormulaTracerVSTO;
using Xunit;
using static Tests.AddInHarness;
using Excel = Microsoft.Office.Interop.Excel;

namespace Tests
{
    public class BookmarksTests
    {
        private readonly MainRibbon _ribbon;
        private readonly Excel.Application _app;

        public BookmarksTests()
        {
            _ribbon = Start(out _app, book =>
            {
                var sheet = book.Worksheet("Sheet1");
                sheet.Cell("B2").SetValue(3);
                sheet.Cell("B2").Style.Font.Bold = true;
                sheet.Cell("B2").Style.Fill.BackgroundColor = XLColor.Yellow;
                sheet.Cell("B3").SetValue(4);
                sheet.Cell("B4").SetValue(5);
                book.Worksheets.Add("Data 2").Cell("C3").SetValue("other");
            });
            // ActiveBookmarks is static, so it is cleared here to stop bookmarks from an earlier
            // test showing up in this one.
            MainRibbon.ActiveBookmarks.Clear();
        }

        private HistoryForm OpenBookmarks()
        {
            _ribbon.btnBookmarks_Click(null, System.EventArgs.Empty);
            Pump();
            // The last part of the first test checks that reopening after Escape returns this same
            // instance.
            return Open<HistoryForm>();
        }

        /// <summary>
        /// 1 is Sheet1 and 2 is "Data 2", as the asserts below show.
        /// </summary>
        private void Select(int sheet, string address) => Sheet(_app, sheet).get_Range(address).Select();

        /// <summary>
        /// Joins each item's subitems with '|', so "1|Sheet1|B2||3|" holds the number, sheet,
        /// address and, at subitem 4, the value.
        /// </summary>
        private static string[] Rows(ListView list) =>
            list.Items.Cast<ListViewItem>().Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray();

        [Fact]
        public void Bookmarked_cells_are_listed_with_values_and_Enter_goes_to_them()
        {
            var form = OpenBookmarks();
            var list = Find<ListView>(form, "listBookmarks");
            var add = Find<Button>(form, "btnAddBookmark");

            Select(1, "B2");
            add.PerformClick();
            Select(2, "C3");
            add.PerformClick();
            // Numbers follow the order of adding, and the second bookmark lives on the other
            // sheet.
            Assert.Equal(new[] { "1|Sheet1|B2||3|", "2|Data 2|C3||other|" }, Rows(list));
            // B2's bold font and yellow fill are carried onto its list item.
            Assert.True(list.Items[0].Font.Bold);
            Assert.Equal(System.Drawing.Color.Yellow.ToArgb(), list.Items[0].BackColor.ToArgb());

            Sheet(_app).get_Range("B2").Formula = "30";
            // The value is changed behind the form's back, and the list must show the new value
            // within this wait.
            Pump(3300);
            Assert.Equal("30", list.Items[0].SubItems[4].Text);

            list.Items[0].Selected = true;
            // Return on a selected item makes its sheet and cell active.
            Keys(list, "Return");
            Assert.Equal("Sheet1", _app.ActiveCell.Worksheet.Name);
            Assert.Equal("$B$2", _app.ActiveCell.get_Address());

            Select(2, "C3");
            // alt+Left goes back from C3 to the B2 reached by Return.
            Keys(list, "alt+Left");
            Assert.Equal("Sheet1!$B$2", _app.ActiveCell.Worksheet.Name + "!" + _app.ActiveCell.get_Address());

            Keys(list, "Escape");
            // Escape only hides the form, so it keeps its two items.
            Assert.False(form.Visible);
            Assert.Same(form, OpenBookmarks());
            Assert.Equal(2, list.Items.Count);
        }

        [Fact]
        public void A_duplicate_is_refused_and_delete_selects_a_neighbour()
        {
            var form = OpenBookmarks();
            var list = Find<ListView>(form, "listBookmarks");
            foreach (var address in new[] { "B2", "B3", "B4" })
            {
                Select(1, address);
                form.itemAdd();
            }

            Select(1, "B2");
            // Adding B2 a second time shows exactly one message, adds nothing and selects the
            // existing B2 item.
            var shown = AnsweringDialogs(() => form.itemAdd(), d => d.Close());
            Assert.Equal(new[] { "Already exist in the Bookmarks" }, shown);
            Assert.Equal(3, list.Items.Count);
            Assert.True(list.Items[0].Selected);

            list.Items[1].Selected = true;
            // Deleting the middle item selects the one that moves up into its place. The numbers
            // are not renumbered, so B4 keeps 3.
            Keys(list, "Delete");
            Assert.Equal(new[] { "1|Sheet1|B2||3|", "3|Sheet1|B4||5|" }, Rows(list));
            Assert.True(list.Items[1].Selected);

            // With the last item gone, the one before it is selected.
            Keys(list, "Delete");
            Assert.Single(list.Items);
            Assert.True(list.Items[0].Selected);
        }

        [Fact]
        public void History_goes_back_and_forward_and_a_new_selection_drops_the_places_ahead()
        {
            // These three selections alone fill the history, with no form open.
            Select(1, "B2");
            Select(1, "B3");
            Select(2, "C3");

            NavigationHistory.GoBack();
            Assert.Equal("Sheet1!$B$3", _app.ActiveCell.Worksheet.Name + "!" + _app.ActiveCell.get_Address());
            NavigationHistory.GoBack();
            Assert.Equal("$B$2", _app.ActiveCell.get_Address());
            NavigationHistory.GoForward();
            NavigationHistory.GoForward();
            Assert.Equal("Data 2!$C$3", _app.ActiveCell.Worksheet.Name + "!" + _app.ActiveCell.get_Address());

            NavigationHistory.GoBack();
            // History is B2, B3, C3 and the current place is B3, so selecting B4 makes it B2, B3,
            // B4.
            Select(1, "B4");
            NavigationHistory.GoForward();   // nothing ahead any more
            Assert.Equal("$B$4", _app.ActiveCell.get_Address());
            NavigationHistory.GoBack();
            Assert.Equal("$B$3", _app.ActiveCell.get_Address());
        }

        [Fact]
        public void Prompt_gives_the_typed_text_on_OK_and_the_default_on_Cancel()
        {
            string result = null;
            // The answer callback fills the open dialog; OK returns the typed text.
            AnsweringDialogs(() => result = Prompt.ShowDialog("Note", "Bookmark Name", "old"), d =>
            {
                d.Controls.OfType<TextBox>().Single().Text = "new";
                d.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            });
            Assert.Equal("new", result);

            // Cancel returns the default "old" even though the box was edited.
            AnsweringDialogs(() => result = Prompt.ShowDialog("Note", "Bookmark Name", "old"), d =>
            {
                d.Controls.OfType<TextBox>().Single().Text = "new";
                d.Controls.OfType<Button>().Single(b => b.Text == "Cancel").PerformClick();
            });
            Assert.Equal("old", result);
        }

        [Fact]
        public void Paste_Special_opens_only_with_text_on_the_clipboard()
        {
            var form = OpenBookmarks();
            // The built-in dialog counts its Show calls, so the test can see whether it opened.
            var dialog = _app.Dialogs[Excel.XlBuiltInDialog.xlDialogPasteSpecial];

            Clipboard.Clear();
            form.ShowPasteSpecialDialog();
            Assert.Equal(0, dialog.ShowCount);

            Clipboard.SetText("12\t13");
            form.ShowPasteSpecialDialog();
            Assert.Equal(1, dialog.ShowCount);
        }
    }
}
