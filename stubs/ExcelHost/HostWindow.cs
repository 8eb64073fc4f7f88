// Stand-in for Excel's window: a button per ribbon command, a tab per worksheet and a grid of the
// active sheet showing each cell's displayed text, look, borders and trace arrows. Selecting in
// the grid selects in the stand-in Application; typing sets a value, or a formula after '='.
// What the add-in changes (formulas, selections, the active sheet, scrolling) shows here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using FormulaTracerVSTO;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    internal class HostWindow : Form
    {
        /// <summary>
        /// Only A1:Z200 is shown, while an Excel sheet is far larger, so cells, parts of selections
        /// and arrow ends outside this corner do not appear here.
        /// </summary>
        private const int GridRows = 200;
        private const int GridColumns = 26;

        private readonly Excel.Application _app;
        private readonly DataGridView _grid = new DataGridView();
        private readonly FlowLayoutPanel _tabs = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 26 };
        private readonly Label _formulaBar = new Label();
        private readonly Timer _refresh = new Timer { Interval = 300 };
        private Excel.Worksheet _shownSheet;
        private bool _syncing;

        public HostWindow(Excel.Application app, MainRibbon ribbon)
        {
            _app = app;
            Text = "Excel (stand-in) - " + app.ActiveWorkbook.Name;
            ClientSize = new Size(1000, 640);

            var ribbonBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(4) };
            AddCommand(ribbonBar, "Formula Edit", ribbon.btnFormulaEdit_Click);
            AddCommand(ribbonBar, "Dependents", ribbon.btnDependents_Click);
            AddCommand(ribbonBar, "Row Consistency Check", ribbon.btnRowCheck_Click);
            AddCommand(ribbonBar, "Column Consistency Check", ribbon.btnColumnCheck_Click);
            AddCommand(ribbonBar, "Bookmarks", ribbon.btnBookmarks_Click);
            AddCommand(ribbonBar, "License", ribbon.btnLicense_Click);

            _formulaBar.Dock = DockStyle.Top;
            _formulaBar.Height = 24;
            _formulaBar.TextAlign = ContentAlignment.MiddleLeft;
            _formulaBar.BorderStyle = BorderStyle.FixedSingle;

            // Sheet tabs are labels, which never take the keyboard from the add-in's forms.
            foreach (Excel.Worksheet sheet in app.ActiveWorkbook.Worksheets)
            {
                // Tabs are made once, here, so a sheet added later gets no tab, unlike Excel,
                // which shows a tab for every sheet.
                var tab = new Label { Text = sheet.Name, Tag = sheet, AutoSize = true, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(6, 3, 6, 3) };
                tab.Click += (s, e) =>
                {
                    ((Excel.Worksheet)tab.Tag).Activate();
                    ShowActiveSheet();
                };
                _tabs.Controls.Add(tab);
            }

            SetUpGrid();
            Controls.Add(_grid);
            Controls.Add(_formulaBar);
            Controls.Add(ribbonBar);
            Controls.Add(_tabs);

            _app.SheetSelectionChange += (sh, target) => ShowSelection(target);
            _refresh.Tick += (s, e) => RefreshFromExcel();
            _refresh.Start();
            Shown += (s, e) => ShowActiveSheet();
        }

        private static void AddCommand(Control bar, string text, EventHandler handler)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += handler;
            bar.Controls.Add(button);
        }

        private void SetUpGrid()
        {
            _grid.Dock = DockStyle.Fill;
            _grid.VirtualMode = true;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.ColumnCount = GridColumns;
            for (int c = 0; c < GridColumns; c++)
            {
                _grid.Columns[c].HeaderText = ((char)('A' + c)).ToString();
                _grid.Columns[c].SortMode = DataGridViewColumnSortMode.NotSortable;
                _grid.Columns[c].Width = 80;
            }
            _grid.RowCount = GridRows;
            for (int r = 0; r < GridRows; r++)
                _grid.Rows[r].HeaderCell.Value = (r + 1).ToString();
            _grid.RowHeadersWidth = 56;
            _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _grid.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;

            _grid.CellValueNeeded += (s, e) =>
            {
                var cell = CellAt(e.RowIndex, e.ColumnIndex);
                bool editing = _grid.IsCurrentCellInEditMode && _grid.CurrentCell.RowIndex == e.RowIndex &&
                               _grid.CurrentCell.ColumnIndex == e.ColumnIndex;
                e.Value = editing ? cell.Formula : cell.Text;
            };
            _grid.CellValuePushed += (s, e) =>
            {
                try
                {
                    CellAt(e.RowIndex, e.ColumnIndex).Formula = Convert.ToString(e.Value) ?? "";
                }
                catch (COMException ex)
                {
                    MessageBox.Show(ex.Message, "Excel");
                }
            };
            _grid.CellFormatting += (s, e) =>
            {
                var cell = CellAt(e.RowIndex, e.ColumnIndex);
                e.CellStyle.BackColor = ColorTranslator.FromOle((int)cell.Interior.Color);
                e.CellStyle.ForeColor = ColorTranslator.FromOle((int)cell.Font.Color);
                var style = (cell.Font.Bold ? FontStyle.Bold : FontStyle.Regular) |
                            (cell.Font.Italic ? FontStyle.Italic : FontStyle.Regular);
                if (style != FontStyle.Regular)
                    e.CellStyle.Font = new System.Drawing.Font(_grid.Font, style);
            };
            _grid.CellPainting += PaintBorders;
            _grid.Paint += PaintArrows;
            _grid.SelectionChanged += (s, e) => SelectInExcel();
            _grid.Scroll += (s, e) =>
            {
                _app.ActiveWindow.ScrollRow = _grid.FirstDisplayedScrollingRowIndex + 1;
                _app.ActiveWindow.ScrollColumn = _grid.FirstDisplayedScrollingColumnIndex + 1;
            };
        }

        private Excel.Worksheet Sheet => (Excel.Worksheet)_app.ActiveSheet;

        private Excel.Range CellAt(int row, int column) => Sheet.Cells[row + 1, column + 1];

        /// <summary>The grid's selection, as one rectangle, becomes Excel's selection.</summary>
        private void SelectInExcel()
        {
            if (_syncing || _grid.SelectedCells.Count == 0)
                return;
            var cells = _grid.SelectedCells.Cast<DataGridViewCell>().ToList();
            var first = CellAt(cells.Min(c => c.RowIndex), cells.Min(c => c.ColumnIndex));
            var last = CellAt(cells.Max(c => c.RowIndex), cells.Max(c => c.ColumnIndex));
            _syncing = true;
            try
            {
                Sheet.get_Range(first, last).Select();
            }
            finally
            {
                _syncing = false;
            }
            ShowFormulaBar();
        }

        private void ShowActiveSheet()
        {
            _shownSheet = Sheet;
            foreach (Label tab in _tabs.Controls)
                tab.BackColor = tab.Tag == _shownSheet ? Color.White : SystemColors.Control;
            ShowSelection(_shownSheet.Selection);
            _grid.Invalidate();
        }

        /// <summary>Excel's selection (made by anyone) shown in the grid.</summary>
        private void ShowSelection(Excel.Range target)
        {
            if (_syncing)
                return;
            if (target.Worksheet != _shownSheet)
            {
                ShowActiveSheet();
                return;
            }
            _syncing = true;
            try
            {
                int row = target.Row - 1, column = target.Column - 1;
                if (row < GridRows && column < GridColumns)
                    _grid.CurrentCell = _grid[column, row];
                _grid.ClearSelection();
                for (int r = row; r < Math.Min(GridRows, row + target.Rows.Count); r++)
                    for (int c = column; c < Math.Min(GridColumns, column + target.Columns.Count); c++)
                        _grid[c, r].Selected = true;
            }
            finally
            {
                _syncing = false;
            }
            ShowFormulaBar();
        }

        private void ShowFormulaBar()
        {
            var cell = _app.ActiveCell;
            _formulaBar.Text = "  " + cell.get_Address(false, false, Excel.XlReferenceStyle.xlA1) + "    " + cell.Formula;
        }

        private void RefreshFromExcel()
        {
            if (Sheet != _shownSheet)
                ShowActiveSheet();
            var window = _app.ActiveWindow;
            window.VisibleRows = Math.Max(1, _grid.DisplayedRowCount(false));
            window.VisibleColumns = Math.Max(1, _grid.DisplayedColumnCount(false));
            int scrollRow = Math.Min(window.ScrollRow, GridRows) - 1;
            int scrollColumn = Math.Min(window.ScrollColumn, GridColumns) - 1;
            if (_grid.FirstDisplayedScrollingRowIndex != scrollRow)
                _grid.FirstDisplayedScrollingRowIndex = scrollRow;
            if (_grid.FirstDisplayedScrollingColumnIndex != scrollColumn)
                _grid.FirstDisplayedScrollingColumnIndex = scrollColumn;
            if (!_grid.IsCurrentCellInEditMode)
            {
                _grid.Invalidate();
                ShowFormulaBar();
            }
        }

        private static readonly (Excel.XlBordersIndex edge, Func<Rectangle, (Point, Point)> line)[] Edges =
        {
            (Excel.XlBordersIndex.xlEdgeLeft, r => (new Point(r.Left, r.Top), new Point(r.Left, r.Bottom - 1))),
            (Excel.XlBordersIndex.xlEdgeTop, r => (new Point(r.Left, r.Top), new Point(r.Right - 1, r.Top))),
            (Excel.XlBordersIndex.xlEdgeRight, r => (new Point(r.Right - 2, r.Top), new Point(r.Right - 2, r.Bottom - 1))),
            (Excel.XlBordersIndex.xlEdgeBottom, r => (new Point(r.Left, r.Bottom - 2), new Point(r.Right - 1, r.Bottom - 2))),
        };

        private void PaintBorders(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;
            e.Paint(e.ClipBounds, DataGridViewPaintParts.All);
            var borders = CellAt(e.RowIndex, e.ColumnIndex).Borders;
            foreach (var (edge, line) in Edges)
            {
                var border = borders[edge];
                if ((int)border.LineStyle == (int)Excel.XlLineStyle.xlLineStyleNone)
                    continue;
                int weight = (int)border.Weight;
                // Any weight other than thick or medium is drawn one pixel wide, hairline
                // included.
                float width = weight == (int)Excel.XlBorderWeight.xlThick ? 3 : weight == (int)Excel.XlBorderWeight.xlMedium ? 2 : 1;
                using (var pen = new Pen(ColorTranslator.FromOle((int)border.Color), width))
                {
                    var (a, b) = line(e.CellBounds);
                    e.Graphics.DrawLine(pen, a, b);
                }
            }
            e.Handled = true;
        }

        /// <summary>Trace arrows between cells of the shown sheet, drawn as in Excel: blue, with a dot at the precedent.</summary>
        private void PaintArrows(object sender, PaintEventArgs e)
        {
            var arrows = new List<(Excel.Range from, Excel.Range to)>();
            foreach (var pair in Sheet.PrecedentArrows)
                arrows.AddRange(pair.Value.SelectMany(a => a).Select(t => (t, Sheet.get_Range(pair.Key))));
            foreach (var pair in Sheet.DependentArrows)
                arrows.AddRange(pair.Value.SelectMany(a => a).Select(t => (Sheet.get_Range(pair.Key), t)));
            using (var pen = new Pen(Color.Blue, 2) { EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor })
            {
                // Only arrows with both ends on the shown sheet are drawn, whereas Excel also
                // marks links to other sheets with a dashed arrow and a sheet icon.
                foreach (var (from, to) in arrows.Where(a => a.from.Worksheet == Sheet && a.to.Worksheet == Sheet))
                {
                    Point a = Centre(from), b = Centre(to);
                    if (a.IsEmpty || b.IsEmpty)
                        continue;
                    e.Graphics.FillEllipse(Brushes.Blue, a.X - 3, a.Y - 3, 6, 6);
                    e.Graphics.DrawLine(pen, a, b);
                }
            }
        }

        private Point Centre(Excel.Range range)
        {
            if (range.Row > GridRows || range.Column > GridColumns)
                return Point.Empty;
            var rect = _grid.GetCellDisplayRectangle(range.Column - 1, range.Row - 1, false);
            return rect.IsEmpty ? Point.Empty : new Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);
        }
    }
}
