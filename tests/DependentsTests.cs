/*
 * Tests the ribbon's Dependents command on a workbook where A1 feeds a cell on the same row, a
 * named cell and a cell on a second sheet. It checks the listed result and the state of Excel
 * after the scan.
 */
using System.Windows.Forms;
using ClosedXML.Excel;
using FormulaTracerVSTO;
using Xunit;
using static Tests.AddInHarness;
using Excel = Microsoft.Office.Interop.Excel;

namespace Tests
{
    public class DependentsTests
    {
        private readonly MainRibbon _ribbon;
        private readonly Excel.Application _app;

        /// <summary>A1 is used by B1, by C5 (named Total) and by Sheet2!A1, which divides it by 0.</summary>
        public DependentsTests()
        {
            _ribbon = Start(out _app, book =>
            {
                var sheet = book.Worksheet("Sheet1");
                sheet.Cell("A1").SetValue(5);
                sheet.Cell("B1").FormulaA1 = "A1*2";
                sheet.Cell("C5").FormulaA1 = "A1+1";
                book.NamedRanges.Add("Total", sheet.Range("C5"));
                book.Worksheets.Add("Sheet2").Cell("A1").FormulaA1 = "'Sheet1'!A1/0";
            });
        }

        /// <summary>Runs the ribbon's Dependents on a cell; the scan dialog closes itself, the result box is read.</summary>
        private string Scan(string address)
        {
            Sheet(_app).get_Range(address).Select();
            var shown = AnsweringDialogs(() => _ribbon.btnDependents_Click(null, System.EventArgs.Empty), d =>
            {
                // The scan form is left to close itself and every other dialog is closed, so the
                // last text shown is the result.
                if (!(d is DependentScanForm))
                    d.Close();
            });
            return shown[shown.Count - 1];
        }

        [Fact]
        public void Dependents_on_both_sheets_are_each_listed_once_with_names_and_values()
        {
            // Dependents are listed sheet by sheet with the name in brackets and error values as
            // text; "\r" is removed before comparing.
            Assert.Equal("'Sheet1'!B1 = 10\n'Sheet1'!C5 (Total) = 6\n'Sheet2'!A1 = #DIV/0!",
                         Scan("A1").Replace("\r", ""));

            // The scan must put back the selection, screen updating and automatic calculation.
            Assert.Equal("$A$1", _app.ActiveCell.get_Address());
            Assert.Equal("Sheet1", _app.ActiveCell.Worksheet.Name);
            Assert.True(_app.ScreenUpdating);
            Assert.Equal(Excel.XlCalculation.xlCalculationAutomatic, _app.Calculation);
        }

        [Fact]
        public void A_cell_nothing_uses_has_no_dependents()
        {
            // With nothing found, the selection stays on D9.
            Assert.Equal("No dependents were found.", Scan("D9"));
            Assert.Equal("$D$9", _app.ActiveCell.get_Address());
        }
    }
}
