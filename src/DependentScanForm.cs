/*
 * Shows a small progress dialog for one cell and, once shown, finds that cell's dependents by
 * drawing Excel's dependent tracer arrows and following each with NavigateArrow. Every cell
 * reached is added to Dependents as a PrecedentInfo and counted on screen, and the form then
 * closes itself. Escape sets a cancel flag that the loop notices through Application.DoEvents,
 * keeping the partial list. Arrows, selection, calculation mode and screen updating are restored
 * when the scan ends.
 */
using Excel = Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FormulaTracerVSTO
{
    public partial class DependentScanForm : Form
    {
        private Excel.Range _targetCell;
        /// <summary>
        /// Polled between arrow visits and exposed as Cancelled so the caller can tell a partial
        /// list from a complete one.
        /// </summary>
        private bool _cancelScan;
        private int _foundCount = 0;

        public bool Cancelled => _cancelScan;
        public List<PrecedentInfo> Dependents { get; private set; } = new List<PrecedentInfo>();

        public DependentScanForm(Excel.Range targetCell)
        {
            _targetCell = targetCell;
            InitializeComponent();
            KeyPreview = true;
            this.KeyDown += DependentScanForm_KeyDown;
            this.Load += DependentScanForm_Load;
        }

        private void DependentScanForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                _cancelScan = true;
                e.Handled = true;
                // Cancelling still reports OK; callers must check Cancelled.
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void DependentScanForm_Load(object sender, EventArgs e)
        {
            string sheetName = _targetCell.Worksheet.Name;
            string cellAddress = _targetCell.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
            lblCell.Text = $"Cell: '{sheetName}'!{cellAddress}";
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The scan runs on the UI thread here, so the form only responds to keys through the
            // DoEvents calls in the loop.
            Dependents = GetDependentsFromCell(_targetCell);
            // Auto-close the form when scan completes
            DialogResult = DialogResult.OK;
            Close();
        }

        private void IncrementFoundCount()
        {
            _foundCount++;
            lblCount.Text = $"Dependents found: {_foundCount}";
            // Refresh repaints the label at once, because the busy UI thread would not otherwise
            // paint between updates.
            lblCount.Refresh();
        }

        private List<PrecedentInfo> GetDependentsFromCell(Excel.Range targetCell)
        {
            var dependents = new List<PrecedentInfo>();
            Excel.Application app = Globals.ThisAddIn.Application;

            Excel.Range originalCell = targetCell;
            originalCell.Select();

            bool originalScreenUpdating = app.ScreenUpdating;
            Excel.XlCalculation originalCalculation = app.Calculation;
            app.ScreenUpdating = false;
            app.Calculation = Excel.XlCalculation.xlCalculationManual;

            try
            {
                // Removes arrows left from earlier tracing so only this cell's arrows are
                // followed.
                try { originalCell.Worksheet.ClearArrows(); } catch { }

                try
                {
                    originalCell.ShowDependents(Type.Missing);
                }
                catch (COMException ex) when (ex.ErrorCode == -2146827284) // 0x800A03EC
                {
                    // Only a COMException with exactly this error code returns an empty list;
                    // other exceptions propagate, and the finally block runs either way.
                    return dependents;
                }

                // currentLevel is passed as the arrow number and currentIndex as the link number,
                // both from 1; e.g. arrow 1 links 1, 2, 3 are visited before arrow 2.
                int currentLevel = 1;
                bool noDependentAtLevel;

                while (true)
                {
                    Application.DoEvents();
                    if (_cancelScan)
                        break;

                    int currentIndex = 1;
                    noDependentAtLevel = true;

                    while (true)
                    {
                        Application.DoEvents();
                        if (_cancelScan)
                            break;

                        // NavigateArrow works from the active cell and moves the selection, so the
                        // target is reselected before every step.
                        app.Goto(originalCell);

                        try
                        {
                            // The false argument follows arrows toward dependents rather than
                            // precedents.
                            app.ActiveCell.NavigateArrow(false, currentLevel, currentIndex);
                        }
                        catch (COMException)
                        {
                            // Out of range - no more arrows at this level
                            break;
                        }

                        Excel.Range activeArrowRange = app.Selection as Excel.Range;
                        if (activeArrowRange == null)
                            break;

                        // Both addresses include workbook and sheet, so a cell with the same A1
                        // address on another sheet does not match the target.
                        var origIdentifierAddress = originalCell.get_Address(true, true, Excel.XlReferenceStyle.xlA1, true);
                        var arrowIdentifierAddress = activeArrowRange.get_Address(true, true, Excel.XlReferenceStyle.xlA1, true);
                        
                        // If the arrow points back to the target cell, we're done at this depth.
                        if (string.Equals(origIdentifierAddress, arrowIdentifierAddress, StringComparison.OrdinalIgnoreCase))
                            break;

                        noDependentAtLevel = false;

                        string sheetName = activeArrowRange.Worksheet.Name;
                        string cellAddress = activeArrowRange.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                        object cellValue = activeArrowRange.Value2;
                        // A value whose text is a key in ExcelConstants.ExcelErrorCodes is stored
                        // as the mapped string instead of the raw Value2.
                        if (cellValue != null && ExcelConstants.ExcelErrorCodes.TryGetValue(cellValue.ToString(), out string errorStr))
                        {
                            cellValue = errorStr;
                        }
                        string cellName = "";
                        try { cellName = activeArrowRange.Name?.Name ?? ""; } catch { }

                        dependents.Add(new PrecedentInfo
                        {
                            Sheet = sheetName,
                            Cell = cellAddress,
                            Value = cellValue,
                            Name = cellName,
                            IsOriginal = false,
                            IsDrilled = false
                        });

                        IncrementFoundCount();
                        currentIndex++;
                    }

                    if (_cancelScan)
                        break;

                    // The scan ends at the first arrow number that adds no cell, including when
                    // its first link leads back to the target.
                    if (noDependentAtLevel)
                        break;

                    currentLevel++;
                }
            }
            finally
            {
                // Runs on completion, cancel or exception, restoring the arrows, the selection and
                // Excel's settings captured before the scan.
                try { originalCell.Worksheet.ClearArrows(); } catch { }
                // Restore cursor selection.
                try { app.Goto(originalCell); } catch { }
                app.Calculation = originalCalculation;
                app.ScreenUpdating = originalScreenUpdating;
            }

            return dependents;
        }
    }
}
