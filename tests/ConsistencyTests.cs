/*
 * Tests ConsistencyChecker, both directly and through the ribbon's Row Consistency Check, on a
 * block where every cell multiplies column A of its row by row 2 of its column. Each result
 * carries the range it checked and the groups of adjacent cells that share one relative formula,
 * shown here as "address content".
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
    public class ConsistencyTests
    {
        private readonly MainRibbon _ribbon;
        private readonly Excel.Worksheet _sheet;

        /// <summary>B3:E6 holds =$A{row}*{col}$2 filled across; row 5 breaks it with 99 in C5 and =A5+1 in E5.</summary>
        public ConsistencyTests()
        {
            _ribbon = Start(out var app, book =>
            {
                var sheet = book.Worksheet("Sheet1");
                for (int c = 2; c <= 5; c++)
                    sheet.Cell(2, c).SetValue(c);
                for (int r = 3; r <= 6; r++)
                {
                    sheet.Cell(r, 1).SetValue(r);
                    for (int c = 2; c <= 5; c++)
                        sheet.Cell(r, c).FormulaR1C1 = "RC1*R2C";
                }
                sheet.Cell("C5").SetValue(99);
                sheet.Cell("E5").FormulaA1 = "A5+1";
            });
            _sheet = Sheet(app);
        }

        private static string[] Groups(RowCheckResult row) =>
            row.Inconsistencies.Select(g => g.GroupedAddress + " " + g.ContentA1).ToArray();

        [Fact]
        public void Row_check_lists_the_broken_row_first_with_its_groups()
        {
            _sheet.get_Range("B3:E6").Select();
            _ribbon.btnRowCheck_Click(null, System.EventArgs.Empty);
            Pump();

            var form = Open<ConsistencyForm>();
            var rows = Find<ListView>(form, "listRowResults");
            var groups = Find<ListView>(form, "listGroupResults");
            Assert.Equal(4, rows.Items.Count);
            // The broken row B5:E5 is listed first although it is third on the sheet.
            Assert.Equal(new[] { "B5:E5", "Inconsistent", "4 groups" }, rows.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
            Assert.Equal("OK", rows.Items[1].SubItems[1].Text);
            Assert.Equal("1 inconsistent rows were found", Find<Label>(form, "lblRows").Text);
            Assert.Equal(4, groups.Items.Count);
        }

        [Fact]
        public void Grouping_rules_for_rows_columns_and_the_used_range()
        {
            var rows = ConsistencyChecker.Check(_sheet.get_Range("B3:E6"), false);
            Assert.Equal(new[] { "B3:E3", "B4:E4", "B5:E5", "B6:E6" }, rows.Select(r => r.RowRangeAddress));
            Assert.False(rows[0].HasErrors);
            Assert.Empty(rows[0].Inconsistencies);
            // A constant splits the run, and the same formula on both sides stays two groups.
            Assert.Equal(new[] { "B5 =$A5*B$2", "C5 99", "D5 =$A5*D$2", "E5 =A5+1" }, Groups(rows[2]));

            _sheet.get_Range("B4").Formula = "";   // a blank cell is a group of its own
            // Clearing B4 leaves the blank B4 and one group for C4:E4.
            Assert.Equal(new[] { "B4 ", "C4:E4 =$A4*C$2" }, Groups(ConsistencyChecker.Check(_sheet.get_Range("B4:E4"), false)[0]));

            // true checks by column, giving one result for column C.
            var columns = ConsistencyChecker.Check(_sheet.get_Range("C3:C6"), true);
            Assert.Equal("C3:C6", columns.Single().RowRangeAddress);
            Assert.Equal(new[] { "C3:C4 =$A3*C$2", "C5 99", "C6 =$A6*C$2" }, Groups(columns[0]));

            // A single cell outside the data falls back to the used range A2:E6, one row each,
            // header row and column A included.
            var used = ConsistencyChecker.Check(_sheet.get_Range("H9"), false);
            Assert.Equal(new[] { "A2:E2", "A3:E3", "A4:E4", "A5:E5", "A6:E6" }, used.Select(r => r.RowRangeAddress));
        }
    }
}
