using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using FormulaTracerVSTO.Licensing;
using FormulaTracerVSTO.UI;
using Excel = Microsoft.Office.Interop.Excel;

namespace FormulaTracerVSTO
{
    /// <summary>
    /// The add-in's ribbon: one handler per command. Every command but License passes the licence
    /// check before its feature opens.
    /// </summary>
    public class MainRibbon
    {
        /// <summary>The bookmarks of this session; HistoryForm lists and changes them.</summary>
        public static List<BookmarkItem> ActiveBookmarks = new List<BookmarkItem>();

        private static HistoryForm _historyForm;

        /// <summary>
        /// True in Full or TrialActive. Otherwise the licence dialog opens with the current mode,
        /// and the command goes on only when it activated a key or started the trial.
        /// </summary>
        private static bool CheckLicense()
        {
            var mode = LicenseManager.CurrentContext.Mode;
            if (mode == LicenseMode.Full || mode == LicenseMode.TrialActive)
                return true;

            using (var dialog = new LicenseDialog(mode))
            {
                dialog.ShowDialog();
                return dialog.ActivationOrTrialSuccess;
            }
        }

        private static Excel.Application App => Globals.ThisAddIn.Application;

        public void btnFormulaEdit_Click(object sender, EventArgs e)
        {
            if (!CheckLicense())
                return;

            var form = new FormulaEditForm();
            // Shown first, so the box has its handle and LoadForCell can colour the formula.
            form.Show();
            form.LoadForCell(App.ActiveCell);
        }

        public void btnDependents_Click(object sender, EventArgs e)
        {
            if (!CheckLicense())
                return;

            Excel.Range cell = App.ActiveCell;
            using (var scan = new DependentScanForm(cell))
            {
                scan.ShowDialog();

                string text;
                if (scan.Dependents.Count == 0)
                    text = "No dependents were found.";
                else
                    text = string.Join(Environment.NewLine, scan.Dependents.Select(d =>
                        "'" + d.Sheet + "'!" + d.Cell +
                        (string.IsNullOrEmpty(d.Name) ? "" : " (" + d.Name + ")") +
                        " = " + Convert.ToString(ExcelConstants.NormalizeValue(d.Value))));
                if (scan.Cancelled)
                    text = "The scan was cancelled; only the dependents found before it are listed." +
                           Environment.NewLine + Environment.NewLine + text;

                MessageBox.Show(text, "Dependents of " + cell.get_Address(false, false, Excel.XlReferenceStyle.xlA1));
            }
        }

        public void btnRowCheck_Click(object sender, EventArgs e)
        {
            ShowConsistency(false);
        }

        public void btnColumnCheck_Click(object sender, EventArgs e)
        {
            ShowConsistency(true);
        }

        private void ShowConsistency(bool byColumns)
        {
            if (!CheckLicense())
                return;

            Excel.Range selection = App.Selection as Excel.Range;
            if (selection == null)
                return;

            var form = new ConsistencyForm();
            form.LoadResults(ConsistencyChecker.Check(selection, byColumns), byColumns);
            form.Show();
        }

        public void btnBookmarks_Click(object sender, EventArgs e)
        {
            if (!CheckLicense())
                return;

            if (_historyForm == null || _historyForm.IsDisposed)
                _historyForm = new HistoryForm();
            _historyForm.ActivateAndShow();
        }

        public void btnLicense_Click(object sender, EventArgs e)
        {
            using (var dialog = new LicenseDialog(LicenseManager.CurrentContext.Mode))
            {
                dialog.ShowDialog();
            }
        }
    }
}
