/*
 * Presents the outcome of a row or column consistency check in two linked lists. LoadResults fills
 * the upper list with one item per RowCheckResult and keeps that object in the item's Tag;
 * selecting an item reads the Tag back to fill the lower list with the row's formula groups,
 * numbered by pattern, and to select the row on the active Excel worksheet. Selecting a group
 * selects its range the same way, arrow keys move between the lists, and Enter or Escape closes
 * the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Excel = Microsoft.Office.Interop.Excel;

namespace FormulaTracerVSTO
{
    public partial class ConsistencyForm : Form
    {
        /// <summary>
        /// Set once closing starts so Form_Deactivate stops changing Opacity on a form that is
        /// going away.
        /// </summary>
        private bool _isClosing = false;

        public ConsistencyForm()
        {
            InitializeComponent();
            this.KeyPreview = true;
            this.KeyDown += ConsistencyForm_KeyDown;
            this.Activated += Form_Activated;
            this.Deactivate += Form_Deactivate;
        }

        private void Form_Activated(object sender, EventArgs e)
        {
            this.Opacity = 1.0;
        }

        /// <summary>
        /// Dims the form to 90% opacity when it loses focus, and Form_Activated restores full
        /// opacity; any exception from setting Opacity is ignored.
        /// </summary>
        private void Form_Deactivate(object sender, EventArgs e)
        {
            if (!this.IsDisposed && !_isClosing)
            {
                try
                {
                    if (this.Visible)
                    {
                        this.Opacity = 0.9;
                    }
                }
                catch { }
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _isClosing = true;
            base.OnFormClosing(e);
        }

        private void ConsistencyForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                this.Close();
            }
        }

        /// <summary>
        /// Replaces the contents of both lists. isColCheck only relabels the title, the first
        /// column and the summary; the results are handled the same.
        /// </summary>
        public void LoadResults(List<RowCheckResult> results, bool isColCheck = false)
        {
            // Inconsistent entries come first. Within each status, addresses sort by length and
            // then alphabetically, so "2:2" (length 3) comes before "10:10" (length 5), where a
            // plain ordinal sort would put "10:10" first. A null address counts as length 0.
            var sortedResults = results
                .OrderByDescending(r => r.HasErrors)
                .ThenBy(r => r.RowRangeAddress == null ? 0 : r.RowRangeAddress.Length)
                .ThenBy(r => r.RowRangeAddress ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();

            listRowResults.BeginUpdate();
            listRowResults.Items.Clear();

            int inconsistentRowCount = 0;
            
            foreach (var row in sortedResults)
            {
                var item = new ListViewItem(row.RowRangeAddress);
                item.SubItems.Add(row.HasErrors ? "Inconsistent" : "OK");
                if (row.HasErrors)
                {
                    inconsistentRowCount++;
                }
                // Details shows the number of groups, not of distinct patterns, which are only
                // counted when the row is displayed.
                string detail = row.HasErrors ? $"{row.Inconsistencies.Count} groups" : "-";
                item.SubItems.Add(detail);

                if (row.HasErrors)
                {
                    item.BackColor = Color.MistyRose;
                    item.ForeColor = Color.DarkRed;
                }
                else
                {
                    item.BackColor = Color.Honeydew;
                    item.ForeColor = Color.DarkGreen;
                }
                listRowResults.Items.Add(item);
                // The Tag is how the selection handlers get back to the RowCheckResult.
                item.Tag = row; // Store the row data
            }
            listRowResults.EndUpdate();

            // After sorting, the first item is an inconsistent row whenever one exists, so its
            // groups are shown straight away.
            if (listRowResults.Items.Count > 0)
            {
                listRowResults.Items[0].Selected = true;
                DisplayGroupsForRow((RowCheckResult)listRowResults.Items[0].Tag);
            }

            string units = "rows";
            if (isColCheck)
            {
                Text = "Column Consistency Check";
                listRowResults.Columns[0].Text = "Column";
                units = "columns";
            }
            lblRows.Text = inconsistentRowCount.ToString() + " inconsistent " + units + " were found";
        }

        private void DisplayGroupsForRow(RowCheckResult row)
        {
            listGroupResults.BeginUpdate();
            listGroupResults.Items.Clear();

            // EndUpdate is still needed on this early exit to balance BeginUpdate; the lower list
            // stays empty and InconsistencyCount is left unchanged.
            if (row == null || row.Inconsistencies == null || row.Inconsistencies.Count == 0)
            {
                listGroupResults.EndUpdate();
                return;
            }

            // Sorting by formula text first puts groups with the same pattern next to each other,
            // which the numbering loop below relies on.
            var groups = row.Inconsistencies
                .OrderBy(g => g.ContentA1 ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(g => g.GroupedAddress == null ? 0 : g.GroupedAddress.Length)
                .ThenBy(g => g.GroupedAddress ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();

            int patternCount = 0;
            string lastContent = null;
            foreach (var group in groups)
            {
                string currentContent = group.ContentA1 ?? string.Empty;

                // A new pattern number starts whenever the text differs, ignoring case, from the
                // previous group's; e.g. "=A1+B1", "=a1+b1", "=C1" become Pattern 1, Pattern 1,
                // Pattern 2.
                if (patternCount == 0)
                {
                    patternCount = 1;
                    lastContent = currentContent;
                }
                else if (!string.Equals(currentContent, lastContent, StringComparison.OrdinalIgnoreCase))
                {
                    patternCount++;
                    lastContent = currentContent;
                }
                
                var item = new ListViewItem(group.GroupedAddress);
                item.SubItems.Add(currentContent);
                item.SubItems.Add($"Pattern {patternCount}");
                listGroupResults.Items.Add(item);
            }
            // Writes the distinct pattern count back onto the shared RowCheckResult, recomputed
            // each time the row is displayed.
            row.InconsistencyCount = patternCount;
            listGroupResults.EndUpdate();
        }

        private void listRowResults_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Ignores the selection change that leaves nothing selected.
            if (listRowResults.SelectedItems.Count == 0) return;
            var selectedItem = listRowResults.SelectedItems[0];
            var row = selectedItem.Tag as RowCheckResult;
            DisplayGroupsForRow(row);
            FocusExcelRow(row);
        }
        
        private void listGroupResults_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listGroupResults.SelectedItems.Count == 0) return;
            var selectedItem = listGroupResults.SelectedItems[0];
            string rangeAddress = selectedItem.SubItems[0].Text; // A1 range address
            FocusExcelRange(rangeAddress);
        }

        /// <summary>
        /// Resolves the address on whichever sheet is active at that moment; any exception, such as
        /// one from an address Excel cannot parse, is swallowed.
        /// </summary>
        private void FocusExcelRange(string a1RangeAddress)
        {
            if (string.IsNullOrEmpty(a1RangeAddress))
                return;

            try
            {
                var ws = Globals.ThisAddIn.Application.ActiveSheet as Excel.Worksheet;
                if (ws == null)
                    return;

                var range = ws.Range[a1RangeAddress];
                ws.Activate();
                range.Select();
            }
            catch { }
        }

        private void FocusExcelRow(RowCheckResult row)
        {
            if (row == null || string.IsNullOrEmpty(row.RowRangeAddress))
                return;

            try
            {
                var ws = Globals.ThisAddIn.Application.ActiveSheet as Excel.Worksheet;
                if (ws == null)
                    return;

                var range = ws.Range[row.RowRangeAddress];
                ws.Activate();
                range.Select();
            }
            catch { }
        }

        /// <summary>
        /// Right arrow selects and focuses the first group, which through its SelectedIndexChanged
        /// also selects that range in Excel.
        /// </summary>
        private void listRowResults_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Right)
            {
                e.Handled = true;
                if (listGroupResults.Items.Count > 0)
                {
                    var item = listGroupResults.Items[0];
                    item.Selected = true;
                    item.Focused = true;
                    listGroupResults.Focus();
                }
            }
        }

        /// <summary>
        /// Left arrow returns to the row list, selecting its first item only when nothing there is
        /// selected, so the earlier choice is kept.
        /// </summary>
        private void listGroupResults_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Left)
            {
                e.Handled = true;
                listRowResults.Focus();
                if (listRowResults.SelectedItems.Count == 0 && listRowResults.Items.Count > 0)
                {
                    var item = listRowResults.Items[0];
                    item.Selected = true;
                    item.Focused = true;
                }
            }
        }
    }
}
