/*
 * Drives the formula editor through the Excel.Application the harness hands back. Each test
 * selects a cell, clicks the ribbon's formula-edit button, and picks up the open FormulaEditForm
 * and its rtbFormula box. It then sends text and keys and reads back both the box and the
 * worksheet. Pump is called between actions and checks so the editor's queued work has run before
 * anything is asserted. The constructor's workbook supplies the values, names and sheets that the
 * later tests depend on.
 */
using System.Drawing;
using System.Windows.Forms;
using ClosedXML.Excel;
using FormulaTracerVSTO;
using Xunit;
using static Tests.AddInHarness;
using Excel = Microsoft.Office.Interop.Excel;

namespace Tests
{
    public class FormulaEditTests
    {
        private readonly MainRibbon _ribbon;
        private readonly Excel.Application _app;
        private readonly Excel.Worksheet _sheet;

        /// <summary>
        /// B1 starts as A1*2, which is 10. C3 holds the plain value 4 so a restored value can be
        /// told from a restored formula. Rate names F4, and the sheet name 'Data 2' contains a
        /// space, so references to it need quoting.
        /// </summary>
        public FormulaEditTests()
        {
            _ribbon = Start(out _app, book =>
            {
                var sheet = book.Worksheet("Sheet1");
                sheet.Cell("A1").SetValue(5);
                sheet.Cell("B1").FormulaA1 = "A1*2";
                sheet.Cell("B2").SetValue(7);
                sheet.Cell("C3").SetValue(4);
                book.NamedRanges.Add("Rate", sheet.Range("F4"));
                book.Worksheets.Add("Data 2").Cell("A1").SetValue(1);
            });
            _sheet = Sheet(_app);
        }

        /// <summary>
        /// The cell is selected first because the editor opens on the active cell. The form is
        /// returned with its box so tests can type into it.
        /// </summary>
        private (FormulaEditForm form, RichTextBox box) OpenEditor(string address)
        {
            _sheet.get_Range(address).Select();
            _ribbon.btnFormulaEdit_Click(null, System.EventArgs.Empty);
            Pump();
            var form = Open<FormulaEditForm>();
            return (form, Find<RichTextBox>(form, "rtbFormula"));
        }

        /// <summary>
        /// Setting Text moves the caret, so the selection is applied afterwards. For example, caret
        /// 5 with length 5 in =SUM(A1:B2) selects A1:B2, which is what F4 then acts on.
        /// </summary>
        private static void SetText(RichTextBox box, string text, int caret, int length = 0)
        {
            box.Text = text;
            box.Select(caret, length);
            Pump(200);
        }

        [Fact]
        public void Editing_a_formula_and_pressing_Enter_saves_it_into_the_cell()
        {
            var (form, box) = OpenEditor("B1");
            Assert.Equal("=A1*2", box.Text);

            // Caret 6 is the end of =A1+B2, and the saved formula gives 5+7=12.
            SetText(box, "=A1+B2", 6);
            Keys(box, "Return");

            Assert.Equal("=A1+B2", _sheet.get_Range("B1").Formula);
            Assert.Equal(12.0, _sheet.get_Range("B1").Value2);
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void Opening_colours_by_depth_and_outlines_the_cell_until_it_closes()
        {
            _sheet.get_Range("B1").Formula = "=SUM(A1,(B2+1))";
            var (form, box) = OpenEditor("B1");

            box.Select(4, 1);   // SUM's bracket
            Color bracket = box.SelectionColor;
            box.Select(5, 1);   // A1, inside SUM( ... )
            Color depth2 = box.SelectionColor;
            box.Select(9, 1);   // B2, inside the inner brackets
            // Each nesting level gets its own colour, distinct from black and from the colour of
            // the bracket that opens it.
            Assert.NotEqual(depth2, box.SelectionColor);
            Assert.NotEqual(bracket, depth2);
            Assert.NotEqual(Color.Black, depth2);
            // While the editor is open, the edited cell carries a continuous top border, which
            // closing removes.
            Assert.Equal((int)Excel.XlLineStyle.xlContinuous, (int)_sheet.get_Range("B1").Borders[Excel.XlBordersIndex.xlEdgeTop].LineStyle);

            form.Close();
            Pump();
            Assert.Equal((int)Excel.XlLineStyle.xlLineStyleNone, (int)_sheet.get_Range("B1").Borders[Excel.XlBordersIndex.xlEdgeTop].LineStyle);
        }

        [Fact]
        public void F4_cycles_every_reference_of_a_range_together()
        {
            var (form, box) = OpenEditor("D4");
            SetText(box, "=SUM(A1:B2)", 5, 5);

            var seen = new System.Collections.Generic.List<string>();
            // Each press applies the same absolute/relative step to both ends of the selected
            // range.
            for (int i = 0; i < 4; i++)
            {
                Keys(box, "F4");
                seen.Add(box.Text);
            }
            Assert.Equal(new[] { "=SUM($A$1:$B$2)", "=SUM(A$1:B$2)", "=SUM($A1:$B2)", "=SUM(A1:B2)" }, seen);

            SetText(box, "=A1+B1", 6);   // the reference that ends the formula
            Keys(box, "F4", "F4");
            // Drawing after two presses must not throw with the rewritten reference at the very
            // end of the text.
            using (var shot = new Bitmap(box.Width, box.Height))
                box.DrawToBitmap(shot, box.ClientRectangle);   // paints as the screen does
            Assert.Equal("=A1+B$1", box.Text);
        }

        [Fact]
        public void A_colon_typed_after_a_reference_completes_a_range()
        {
            var (form, box) = OpenEditor("D4");
            // A colon right after the reference B2 turns it into the range B2:B2. After the number
            // 1 in =IF(1, the colon is typed as is.
            SetText(box, "=SUM(B2", 7);
            TypeText(box, ":");
            Assert.Equal("=SUM(B2:B2", box.Text);

            SetText(box, "=IF(1", 5);
            TypeText(box, ":");
            Assert.Equal("=IF(1:", box.Text);
        }

        [Fact]
        public void Point_mode_writes_references_plain_quoted_or_by_name()
        {
            var (form, box) = OpenEditor("D4");
            Assert.Equal("=", box.Text);

            // F2 enters point mode. Right moves from D4 to E4, and shift+Right extends the range
            // to F4.
            Keys(box, "F2", "Right", "shift+Right");
            Assert.Equal("=E4:F4", box.Text);

            Keys(box, "Right");   // collapses to the moved cell, F4, which is named Rate
            Assert.Equal("=Rate", box.Text);

            TypeText(box, "+");
            // ctrl+Next moves to sheet 'Data 2'. Down from A1 there gives A2, written with the
            // quoted sheet name.
            Keys(box, "ctrl+Next", "Down");
            Assert.Equal("=Rate+'Data 2'!A2", box.Text);

            _sheet.get_Range("B2").Select();   // a cell selected in Excel
            Keys(box, "Down");   // moves on from that cell
            Assert.Equal("=Rate+B3", box.Text);
        }

        [Fact]
        public void Going_back_to_the_edited_cell_in_point_mode_writes_no_reference()
        {
            var (form, box) = OpenEditor("D4");
            Keys(box, "F2", "alt+Left");   // no reference before the caret
            Assert.Equal("=", box.Text);
            Assert.Equal("D4", _app.ActiveCell.get_Address(false, false));

            // End then Right writes E4. alt+0 then returns to the edited cell D4 and leaves the
            // text alone.
            Keys(box, "End", "Right", "alt+0");
            Assert.Equal("=E4", box.Text);
            Assert.Equal("D4", _app.ActiveCell.get_Address(false, false));
        }

        [Fact]
        public void Cancel_Escape_and_the_close_box_restore_the_cell()
        {
            // All three ways of closing without saving run against the same B1, so each round must
            // leave B1 restored for the next one.
            foreach (var close in new System.Action<FormulaEditForm, RichTextBox>[]
            {
                (f, b) => Find<Button>(f, "btnCancel").PerformClick(),
                (f, b) => Keys(b, "Escape"),
                (f, b) => f.Close(),
            })
            {
                var (form, box) = OpenEditor("B1");
                SetText(box, "=B2*3", 5);
                Pump(500);   // the arrow timer writes the editing formula into the cell
                Assert.NotEqual("=A1*2", _sheet.get_Range("B1").Formula);

                close(form, box);
                Pump();
                Assert.True(form.IsDisposed);
                Assert.Equal("=A1*2", _sheet.get_Range("B1").Formula);
                Assert.Equal(10.0, _sheet.get_Range("B1").Value2);
                Assert.Equal((int)Excel.XlLineStyle.xlLineStyleNone, (int)_sheet.get_Range("B1").Borders[Excel.XlBordersIndex.xlEdgeLeft].LineStyle);
            }

            // A cell that held a constant is put back as its value 4, not as the formula written
            // during editing.
            var (valueForm, valueBox) = OpenEditor("C3");
            SetText(valueBox, "=B2", 3);
            Pump(500);
            valueForm.Close();
            Pump();
            Assert.Equal(4.0, _sheet.get_Range("C3").Value2);
        }

        [Fact]
        public void A_formula_Excel_rejects_keeps_the_editor_open()
        {
            var (form, box) = OpenEditor("B1");
            SetText(box, "=SUM(A1", 7);
            // SUM(A1 lacks its closing bracket. The error message is closed, and the text stays in
            // the box for correction.
            var messages = AnsweringDialogs(() => Keys(box, "Return"), d => d.Close());

            Assert.Single(messages);
            Assert.StartsWith("Failed to set formula", messages[0]);
            Assert.False(form.IsDisposed);
            Assert.Equal("=SUM(A1", box.Text);
            form.Close();
            Pump();
            // Closing after the refusal still restores the original formula.
            Assert.Equal("=A1*2", _sheet.get_Range("B1").Formula);
        }

        [Fact]
        public void Preview_shows_a_value_an_error_or_that_the_formula_is_empty()
        {
            var (form, box) = OpenEditor("D4");
            var preview = Find<Label>(form, "lblPreviewResult");
            var check = Find<Button>(form, "btnCheckFormula");

            // 5*7 = 35, shown without decimals.
            SetText(box, "=A1*B2", 6);
            check.PerformClick();
            Assert.Equal("35", preview.Text);

            // Dividing by zero shows the #DIV/0! error text after an "Error:" prefix.
            SetText(box, "=A1/0", 5);
            check.PerformClick();
            Assert.Equal("Error: #DIV/0!", preview.Text);

            Keys(box, "F2", "ctrl+Next");   // another sheet active: references stay on the edited cell's
            SetText(box, "=A1*B2", 6);
            check.PerformClick();
            Assert.Equal("35", preview.Text);

            // Empty text is reported as such rather than evaluated.
            SetText(box, "", 0);
            check.PerformClick();
            Assert.Equal("(formula is empty)", preview.Text);
        }
    }
}
