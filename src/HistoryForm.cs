/*
 * Shows a topmost tool window listing bookmarked cells from the shared MainRibbon.ActiveBookmarks
 * collection, with each cell's sheet, address, name, displayed text and a note, styled with that
 * cell's fill, font color, font name, bold and italic. Rows are built from the collection and kept
 * in the same order, so row i is ActiveBookmarks[i]; deleting and adding change both together, and
 * duplicate detection relies on that pairing. A three-second timer re-reads every bookmarked cell
 * from the active workbook, and double-click or Enter activates the bookmark's sheet and selects
 * its address. Escape or the close box only hides the window, and ActivateAndShow reloads and
 * shows it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using System.Drawing;

namespace FormulaTracerVSTO
{
    public class HistoryForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// WinForms timer, so ticks run on the UI thread and can touch the list and Excel directly;
        /// it is disposed in Dispose.
        /// </summary>
        private System.Windows.Forms.Timer _updateTimer;

        public HistoryForm()
        {
            InitializeComponent();

            // Load Data
            LoadBookmarkData();

            // With KeyPreview on, the form sees key presses before the focused list, so Escape and
            // Alt+Left/Right work wherever focus is inside the window.
            KeyPreview = true;
            this.KeyDown += HistoryForm_KeyDown;

            listBookmarks.MouseDoubleClick += listBookmarks_MouseDoubleClick;
            listBookmarks.KeyDown += listBookmarks_KeyDown;

            _updateTimer = new System.Windows.Forms.Timer();
            _updateTimer.Interval = 3000; // 3000 ms (3 seconds)
            _updateTimer.Tick += (s, e) => RefreshBookmarkVisuals();
            _updateTimer.Start();

            // Full opacity while focused and 0.9 when focus returns to Excel, so the sheet behind
            // stays readable.
            this.Activated += Form_Activated;
            this.Deactivate += Form_Deactivate;
        }

        private void Form_Activated(object sender, EventArgs e)
        {
            this.Opacity = 1.0; // 100% opaque
        }

        private void Form_Deactivate(object sender, EventArgs e)
        {
            // Check if the form still exists (prevent errors during shutdown)
            if (this.IsDisposed) return;

            // If we lose focus, make it partially transparent 
            // so we can still read Excel behind it.

            // Only set transparency if the form is visible
            try
            {
                if (this.Visible) this.Opacity = 0.9;
            }
            catch { }
        }
        /// <summary>
        /// Escape hides rather than closes, so the same instance, its rows and its timer stay
        /// alive.
        /// </summary>
        private void HistoryForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                this.Hide();
            }
            if (e.KeyCode == Keys.Left && e.Alt)
            {
                NavigationHistory.GoBack();
                e.Handled = true;
            }
            if (e.KeyCode == Keys.Right && e.Alt)
            {
                NavigationHistory.GoForward();
                e.Handled = true;
            }
        }

        private void LoadBookmarkData()
        {
            // Skip reload when the count is unchanged to avoid resetting scroll/focus
            if (MainRibbon.ActiveBookmarks.Count == listBookmarks.Items.Count) return;

            // The rebuild walks the collection in order, keeping row index equal to collection
            // index, which itemAdd relies on when it selects an existing duplicate.
            listBookmarks.Items.Clear();
            // Iterate stored bookmarks
            foreach (var bm in MainRibbon.ActiveBookmarks)
            {
                // Column order is index, sheet, address, cell name, value, note; sub-item 4
                // (value) and sub-item 5 (note) are written by position elsewhere.
                ListViewItem lvi = new ListViewItem(bm.index.ToString());
                lvi.SubItems.Add(bm.WorksheetName);
                lvi.SubItems.Add(bm.Address);
                lvi.SubItems.Add(bm.CellName ?? "");
                lvi.SubItems.Add(""); // Value - will be populated by UpdateListViewItemFromExcel
                lvi.SubItems.Add(bm.Note ?? ""); // Note
                // The row carries its BookmarkItem so the key, click and refresh handlers can
                // reach the bookmark from the selected row.
                lvi.Tag = bm;

                // Dynamic Formatting (Get Color/Font from Excel)
                UpdateListViewItemFromExcel(lvi, bm);

                listBookmarks.Items.Add(lvi);
            }
            
            // Select first item if exists
            if (listBookmarks.Items.Count > 0)
            {
                 // After every rebuild the first row is selected, so Enter or Delete act on it at
                 // once.
                 listBookmarks.Items[0].Selected = true;
                 listBookmarks.Items[0].Focused = true;
            }
        }

        /// <summary>
        /// Looks only in the active workbook by sheet name and address, so with another workbook
        /// active the same-named sheet there is read, if one exists; any failure yields null.
        /// </summary>
        private Range GetRangeForBookmark(BookmarkItem bm)
        {
             try
            {
                Workbook wb = Globals.ThisAddIn.Application.ActiveWorkbook;
                if (wb == null) return null;

                Worksheet ws = null;
                try
                {
                     ws = wb.Worksheets[bm.WorksheetName];
                }
                catch
                {
                    return null; // Sheet deleted/renamed?
                }
                
                return ws.get_Range(bm.Address);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A null range returns early, leaving the row's previous value, colors and font as they
        /// were.
        /// </summary>
        private void UpdateListViewItemFromExcel(ListViewItem lvi, BookmarkItem bm)
        {
            Range cell = GetRangeForBookmark(bm);
            if (cell == null) return;

            // Auto Capture Value
            cell = cell.Cells[1, 1]; // Ensure single cell
            string val = "";
            try
            {
                // Text is the cell as displayed, with its number format applied, rather than the
                // raw value; anything not a string becomes empty.
                val = cell.Text as string ?? "";
                val = val.Trim();
            }
            catch { val = ""; }

            // Update LVI
            if (lvi.SubItems.Count >= 5)
            {
                lvi.SubItems[4].Text = val;
            }

            // Apply Formatting
            try
            {
                // Cell Colors
                Color cellBack = Color.White;
                // Interior.Color is an OLE color with red in the low byte, so 255 becomes pure red
                // and 65535 yellow; if reading or casting fails the row stays white.
                try { cellBack = System.Drawing.ColorTranslator.FromOle((int)cell.Interior.Color); } catch { }

                Color cellFore = Color.Black;
                try { cellFore = System.Drawing.ColorTranslator.FromOle((int)cell.Font.Color); } catch { }

                // Starts from the row's current font so a failed font read keeps what was shown
                // before.
                System.Drawing.Font cellFont = lvi.Font;
                try
                {
                    string fName = cell.Font.Name;
                    bool fBold = cell.Font.Bold;
                    bool fItalic = cell.Font.Italic;
                    // Keep original size
                    float size = listBookmarks.Font.Size;
                    
                    FontStyle style = FontStyle.Regular;
                    if (fBold) style |= FontStyle.Bold;
                    if (fItalic) style |= FontStyle.Italic;
                    
                    // Size comes from the list rather than the cell, so rows keep one height
                    // whatever the cell's point size.
                    cellFont = new System.Drawing.Font(fName, size, style);
                }
                catch { }

                // Makes every column take the row's colors and font instead of styling sub-items
                // separately.
                lvi.UseItemStyleForSubItems = true;
                lvi.BackColor = cellBack;
                lvi.ForeColor = cellFore;
                // A font made here by an earlier refresh is released once replaced; the list's
                // and the default font are not.
                System.Drawing.Font oldFont = lvi.Font;
                lvi.Font = cellFont;
                if (oldFont != cellFont && oldFont != listBookmarks.Font && oldFont != DefaultFont)
                    oldFont.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Runs on each timer tick; each row with a bookmark in its Tag is re-read, so values and
        /// styling follow edits in Excel within about three seconds.
        /// </summary>
        private void RefreshBookmarkVisuals()
        {
            if (listBookmarks.Items.Count == 0) return;

            for (int i = 0; i < listBookmarks.Items.Count; i++)
            {
                ListViewItem lvi = listBookmarks.Items[i];
                BookmarkItem bm = lvi.Tag as BookmarkItem;
                if (bm != null)
                {
                    UpdateListViewItemFromExcel(lvi, bm);
                }
            }
        }

        /// <summary>
        /// Acts only when exactly one row is selected; with MultiSelect off that is any selection
        /// at all.
        /// </summary>
        private void GoToLocation(ListView list)
        {
            if (list.SelectedItems.Count == 1)
            {
                BookmarkItem bm = list.SelectedItems[0].Tag as BookmarkItem;
                if (bm != null)
                {
                     NavigateTo(bm);
                }
            }
        }

        /// <summary>
        /// The sheet is activated before the range is selected, since Excel will not select cells
        /// on an inactive sheet; a missing workbook, sheet or address is caught and nothing
        /// happens.
        /// </summary>
        private void NavigateTo(BookmarkItem bookmark)
        {
            Microsoft.Office.Interop.Excel.Application app = Globals.ThisAddIn.Application;
            try
            {
                Workbook wb = app.ActiveWorkbook;
                Worksheet ws = wb.Worksheets[bookmark.WorksheetName];
                Range rg = ws.get_Range(bookmark.Address);

                ws.Activate();
                ws.Select();
                rg.Select();
            }
            catch { }
        }

        /// <summary>
        /// Compares only the target's top-left cell with the visible rectangle: with visible A1:J20
        /// (rows 1 to 20, columns 1 to 10), C5 gives true and C25 gives false because row 25 is
        /// past 20.
        /// </summary>
        private bool IsRangeVisible(Range visible, Range target)
        {
            if (visible == null || target == null) return false;

            bool rowVis = target.Row >= visible.Row &&
                          target.Row <= visible.Row + visible.Rows.Count - 1;
            bool colVis = target.Column >= visible.Column &&
                          target.Column <= visible.Column + visible.Columns.Count - 1;

            return rowVis && colVis;
        }

        public void ShowPasteSpecialDialog()
        {
            Microsoft.Office.Interop.Excel.Application app = Globals.ThisAddIn.Application;

            // Without text or CSV on the clipboard the dialog is not opened at all.
            if (!Clipboard.ContainsData(DataFormats.Text) && !Clipboard.ContainsData(DataFormats.CommaSeparatedValue)) return;

            // Call Excel's built-in dialog: xlDialogPasteSpecial
            try
            {
                app.Dialogs[XlBuiltInDialog.xlDialogPasteSpecial].Show();
            }
            catch (Exception)
            {
            }
        }

        private void listBookmarks_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete)
            {
                // Delete Bookmark
                if (listBookmarks.SelectedItems.Count > 0)
                {
                    BookmarkItem bm = listBookmarks.SelectedItems[0].Tag as BookmarkItem;
                    if (bm != null)
                    {
                        // The index is taken before removal to pick a neighbour: with five rows,
                        // deleting row 4 selects the new row 3; deleting row 2 selects the row
                        // that moved up into slot 2.
                        int currentIndex = listBookmarks.SelectedItems[0].Index;
                        // Collection and row are removed together so row order keeps matching
                        // collection order.
                        MainRibbon.ActiveBookmarks.Remove(bm);
                        listBookmarks.SelectedItems[0].Remove();

                        // Select nearby item
                        if (listBookmarks.Items.Count > 0)
                        {
                            if (listBookmarks.Items.Count - 1 >= currentIndex)
                                listBookmarks.Items[currentIndex].Selected = true;
                            else
                                listBookmarks.Items[currentIndex - 1].Selected = true;
                        }
                    }
                }
                // The Delete key is consumed even when nothing was selected.
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            if (e.KeyCode == Keys.F2)
            {
                // Edit Note
                if (listBookmarks.Items.Count == 0 || listBookmarks.SelectedItems.Count == 0) return;

                BookmarkItem bm = listBookmarks.SelectedItems[0].Tag as BookmarkItem;
                if (bm != null)
                {
                    var note = Prompt.ShowDialog("Add or change bookmark name", "Bookmark Name", bm.Note);
                    bm.Note = note;
                    // Sub-item 5 is the note column, updated in place so the list need not be
                    // rebuilt.
                    listBookmarks.SelectedItems[0].SubItems[5].Text = note;
                }
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            // Enter navigates, as a double-click does.
            if (e.KeyCode == Keys.Enter)
            {
                GoToLocation(listBookmarks);
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            // Only a plain A with no modifiers adds the current selection, matching the button
            // caption.
            if (e.KeyCode == Keys.A && e.Modifiers == Keys.None)
            {
                itemAdd();
            }
        }

        private void listBookmarks_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            GoToLocation(listBookmarks);
        }

        /// <summary>
        /// A user close is cancelled and the window hidden; other close reasons, such as Excel
        /// shutting down, fall through and close normally.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
            base.OnFormClosing(e);
        }

        // Public method to be called from Ribbon
        public void ActivateAndShow()
        {
            // Reloads first so bookmarks added or removed while hidden appear on show.
            LoadBookmarkData();
            this.Show();
        }

        private void btnAddBookmark_Click(object sender, EventArgs e)
        {
            itemAdd();
        }

        public void itemAdd()
        {   
            // A non-cell selection, such as a shape or chart, casts to null and nothing is added.
            Range rg = Globals.ThisAddIn.Application.Selection as Range;
            if (rg == null)
                return;
            Worksheet ws = rg.Worksheet;
            string cellName = "";
            // Reading the name fails when the range has none, leaving an empty cell name.
            try { cellName = rg.Name?.Name ?? ""; } catch { }
            foreach (BookmarkItem bookmark in MainRibbon.ActiveBookmarks)
            {
                // A duplicate is the same sheet name plus the same relative A1 address, such as B3
                // or A1:C4, as stored on the bookmark.
                if(bookmark.WorksheetName== ws.Name && bookmark.Address == rg.get_Address(RowAbsolute:false, ColumnAbsolute:false, ReferenceStyle: XlReferenceStyle.xlA1, External: false))
                {
                    MessageBox.Show("Already exist in the Bookmarks", "Bookmarks");
                    int idx = MainRibbon.ActiveBookmarks.IndexOf(bookmark);
                    listBookmarks.Items[idx].Selected = true;
                    listBookmarks.Items[idx].Focused= true;
                    listBookmarks.Focus();
                    return;
                }
            }
            // Add to global list
            // Calculate unique index
            int nextindex = 1;
            int bookmarkCount = MainRibbon.ActiveBookmarks.Count;
            if (bookmarkCount > 0)
            {
                // The next number is one past the last bookmark's, not the count plus one: with
                // indices 1, 2, 5 the new one is 6.
                nextindex = MainRibbon.ActiveBookmarks[bookmarkCount - 1].index + 1;
            }

            BookmarkItem newBookmark = new BookmarkItem
            {
                WorksheetName = ws.Name,
                Address = rg.get_Address(RowAbsolute: false, ColumnAbsolute: false, ReferenceStyle: XlReferenceStyle.xlA1, External: false),
                CellName = cellName,
                Note = "",
                index = nextindex

            };
            // Appended to both collection and list, keeping the two in the same order.
            MainRibbon.ActiveBookmarks.Add(newBookmark);

            // Add to UI list
            ListViewItem lvi = new ListViewItem(nextindex.ToString());
            lvi.SubItems.Add(ws.Name);
            lvi.SubItems.Add(newBookmark.Address);
            lvi.SubItems.Add(cellName);
            // Value starts blank and is filled by UpdateListViewItemFromExcel below; the next
            // blank is the note.
            lvi.SubItems.Add("");
            lvi.SubItems.Add(""); // Note
            lvi.Tag = newBookmark;
            
            // Apply formatting immediately
            UpdateListViewItemFromExcel(lvi, newBookmark);

            listBookmarks.Items.Add(lvi);
            // The new row is last, so it is selected and focused for an immediate F2 or Enter.
            listBookmarks.Items[listBookmarks.Items.Count-1].Selected = true;
            listBookmarks.Items[listBookmarks.Items.Count-1].Focused = true;
            listBookmarks.Focus();

        }



        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The refresh stops with the form.
            if (disposing)
                _updateTimer.Dispose();
            base.Dispose(disposing);
        }




        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnAddBookmark = new System.Windows.Forms.Button();
            this.listBookmarks = new System.Windows.Forms.ListView();
            this.colBookmarkIndex = new System.Windows.Forms.ColumnHeader();
            this.colBookmarkSheet = new System.Windows.Forms.ColumnHeader();
            this.colBookmarkAddress = new System.Windows.Forms.ColumnHeader();
            this.colBookmarkName = new System.Windows.Forms.ColumnHeader();
            this.colBookmarkValue = new System.Windows.Forms.ColumnHeader();
            this.colBookmarkNote = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();

            // btnAddBookmark
            this.btnAddBookmark.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAddBookmark.Font = new System.Drawing.Font("Calibri", 9F);
            this.btnAddBookmark.Location = new System.Drawing.Point(353, 0);
            this.btnAddBookmark.Name = "btnAddBookmark";
            this.btnAddBookmark.Size = new System.Drawing.Size(164, 23);
            this.btnAddBookmark.TabIndex = 5;
            this.btnAddBookmark.Text = "Add Current Cell(A)";
            this.btnAddBookmark.UseVisualStyleBackColor = true;
            this.btnAddBookmark.Click += new System.EventHandler(this.btnAddBookmark_Click);

            // listBookmarks
            this.listBookmarks.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.listBookmarks.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colBookmarkIndex,
            this.colBookmarkSheet,
            this.colBookmarkAddress,
            this.colBookmarkName,
            this.colBookmarkValue,
            this.colBookmarkNote});
            this.listBookmarks.Font = new System.Drawing.Font("Calibri", 10F);
            this.listBookmarks.FullRowSelect = true;
            this.listBookmarks.HideSelection = false;
            this.listBookmarks.Location = new System.Drawing.Point(0, 25);
            this.listBookmarks.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.listBookmarks.MultiSelect = false;
            this.listBookmarks.Name = "listBookmarks";
            this.listBookmarks.Size = new System.Drawing.Size(529, 286);
            this.listBookmarks.TabIndex = 4;
            this.listBookmarks.UseCompatibleStateImageBehavior = false;
            this.listBookmarks.View = System.Windows.Forms.View.Details;

            // colBookmarkIndex
            this.colBookmarkIndex.Text = "#";
            this.colBookmarkIndex.Width = 25;

            // colBookmarkSheet
            this.colBookmarkSheet.Text = "Sheet";
            this.colBookmarkSheet.Width = 100;

            // colBookmarkAddress
            this.colBookmarkAddress.Text = "Address";
            this.colBookmarkAddress.Width = 80;

            // colBookmarkName
            this.colBookmarkName.Text = "CellName";
            this.colBookmarkName.Width = 80;

            // colBookmarkValue
            this.colBookmarkValue.Text = "Value";
            this.colBookmarkValue.Width = 120;

            // colBookmarkNote
            this.colBookmarkNote.Text = "Note(F2)";
            this.colBookmarkNote.Width = 120;

            // HistoryForm
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(529, 310);
            this.Controls.Add(this.btnAddBookmark);
            this.Controls.Add(this.listBookmarks);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "HistoryForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Bookmarks (Double Click or Press Enter to Navigate)";
            this.TopMost = true;
            this.ResumeLayout(false);
        }

        #endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.SplitContainer splitMain;
        private System.Windows.Forms.Button btnAddBookmark;
        /// <summary>
        /// Holds one row per bookmark in collection order; with MultiSelect off, handlers read the
        /// single selection as SelectedItems[0].
        /// </summary>
        private System.Windows.Forms.ListView listBookmarks;
        private System.Windows.Forms.ColumnHeader colBookmarkIndex;
        private System.Windows.Forms.ColumnHeader colBookmarkSheet;
        private System.Windows.Forms.ColumnHeader colBookmarkAddress;
        private System.Windows.Forms.ColumnHeader colBookmarkName;
        private System.Windows.Forms.ColumnHeader colBookmarkValue;
        private System.Windows.Forms.ColumnHeader colBookmarkNote;
        private System.Windows.Forms.Label lblBookmarks;
    }
}
