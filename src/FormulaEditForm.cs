using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace FormulaTracerVSTO
{
    public partial class FormulaEditForm : Form
    {
        // Used in pair selection mode: anchor cell and current range
        private Excel.Range _pointAnchorRange;
        private Excel.Range _currentPointRange;
        private string _originalFormula;   // formula that existed when the edit window opened
        private string _originalDisplayText; // The display text
        private bool _isSaved;             // Whether saving has been performed
        private object _originalValue;     // Original value when the edit window opens (used when restoring)
        private bool _isClosing;           // Whether the window is closing (used to suppress unnecessary operations during closing)
        private bool _originalHasFormula;// Whether the cell had a formula when the edit window opened

        private Excel.Range startCell;
        private Excel.Range newActive;
        private bool _isArrowMoving;
        /// <summary>
        /// Set while F4 rewrites references. Colouring and point-token handling stand aside until
        /// it clears.
        /// </summary>
        private bool _isChangedByF4;
        /// <summary>
        /// The state chosen by the first reference of an F4 press: 1 is $A$1, 2 is A$1, 3 is $A1, 4
        /// is A1.
        /// </summary>
        private int lasttogglegroup;

        // for pair selection mode
        private bool _isPointMode = false;       // false = text input mode, true = cell selection mode
        private bool _hasActivePointToken = false;   // Has a token been inserted into the current formula, and is it being edited?
        /// <summary>
        /// Set while the code itself writes a reference, so TextChanged and KeyPress do not treat
        /// it as typing.
        /// </summary>
        private bool _isPointEditUpdatingText = false;
        /// <summary>
        /// An offset into rtbFormula.Text, where -1 means there is no token.
        /// </summary>
        private int _pointTokenStart = -1;           // Start position of the cell reference
        private int _pointTokenLength = 0;           // Length of the cell reference
        private bool _pointStarted = false;
        private Excel.Range _pointAnchor = null;     // Anchor for range selection
        private class TextState
        {
            public string Rtf;
            public string Text;
            public int Caret;
            public int SelLength;
        }
        private TextState _currentState;

        // Node structure extracted from formula
        private int current;              // Current parsing position
        private int end;                  // Formula end position
        private int nStart = -1;          // Start of the range of the item currently being parsed

        private Timer _colorTimer;          // Timer for applying coloring
        private bool _colorDirty;           // Whether coloring is needed

        private readonly Stack<TextState> _undoStack = new Stack<TextState>();
        private readonly Stack<TextState> _redoStack = new Stack<TextState>();
        /// <summary>
        /// Not anchored: finds single references anywhere in the text, with one to three column
        /// letters and an optional '$' before the column and the row.
        /// </summary>
        private static readonly Regex RefRegex = new Regex(@"\$?[A-Za-z]{1,3}\$?\d+", RegexOptions.Compiled);
        /// <summary>
        /// Anchored: the whole token must be one reference or a two-corner range.
        /// </summary>
        private static readonly Regex AddrRegex = new Regex(@"^\$?[A-Za-z]{1,3}\$?\d+(:\$?[A-Za-z]{1,3}\$?\d+)?$",RegexOptions.Compiled);
        private Color[] ParenColors;
        /// <summary>
        /// Set during undo and redo, so the TextChanged they raise records no new step.
        /// </summary>
        private bool _skipNextUndoRecord = false;

        Excel.Range _targetCell;
        Excel.Application _app;
        bool _isFormatting = false;
        string pendingOperator = null;

        Excel.Range originCell;        // Cell that used to show that cell was being edited

        private string _Formula;
        public bool isOpening;
        public FormulaTreeModel root;

        private string _lastColoredText = null; // Holds the text that was previously colored

        private Timer _arrowTimer;          // Timer for applying arrows
        private bool _arrowDirty;           // Whether arrows refresh is needed
        private string _lastAddressSignature = null; // Previous set of address strings
        private bool _undoDirty = false;
        private string _lastUndoText = null;
        private bool isClick = false;
        public string lbltext = null;
        private bool _precedentsShown = false;
        private Excel.Workbook _workbook;   // Workbook whose selection changes are written while pointing

        public FormulaEditForm()
        {
            InitializeComponent();

            // One colour per depth, cycled; brackets of a pair share theirs.
            ParenColors = new[] { Color.Blue, Color.ForestGreen, Color.DarkOrange, Color.Purple, Color.Teal, Color.DarkRed };
            _colorTimer = new Timer { Interval = 50 };
            _colorTimer.Tick += ColorTimer_Tick;
            _arrowTimer = new Timer { Interval = 300 };
            _arrowTimer.Tick += ArrowTimer_Tick;

            // Lets the form see Escape before the formula box does.
            KeyPreview = true;
            this.KeyDown += FormulaEditForm_KeyDown;
            rtbFormula.KeyPress += rtbFormula_KeyPress;
            rtbFormula.MouseDown += rtbFormula_MouseDown;
            this.Activated += Form_Activated;
            this.Deactivate += Form_Deactivate;

            _workbook = Globals.ThisAddIn.Application.ActiveWorkbook;
            _workbook.SheetSelectionChange += ActiveWorkbook_SheetSelectionChange;
        }

        /// <summary>
        /// However the form closes (Save, Cancel, Escape or the window's box), the cell gets its
        /// content back unless saved, loses the orange border and the arrows, and pointing stops.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            RestoreCellContent();
            RestoreCellHighlight();
            ClearPrecedentArrows();
            _workbook.SheetSelectionChange -= ActiveWorkbook_SheetSelectionChange;
            base.OnFormClosed(e);
        }

        private void Form_Activated(object sender, EventArgs e)
        {
            this.Opacity = 1.0;
        }

        private void Form_Deactivate(object sender, EventArgs e)
        {
            if (!this.IsDisposed && !this._isClosing)
            {
                try
                {
                    if (this.Visible)
                    {
                        // The form dims to 0.9 opacity while another window is active, and
                        // Form_Activated returns it to full opacity.
                        this.Opacity = 0.9;
                    }
                }
                catch
                {
                    // Form closing, Doesn't matter.
                }
            }
        }

        private void ArrowTimer_Tick(object sender, EventArgs e)
        {
            _arrowTimer.Stop();

            if (_isClosing) return;
            if (!_arrowDirty) return;

            _arrowDirty = false;

            // The cell's arrows follow the references being typed, redrawn only when their set
            // changes.
            string signature = BuildAddressSignature();
            if (signature != _lastAddressSignature)
            {
                _lastAddressSignature = signature;
                ApplyEditingDummyFormula();
            }
        }

        private AddressInfo getBestMatchAddress(int charIndex)
        {
            if (lastRebuildFormula != rtbFormula.Text)
            {
                _colorDirty = false;
                _Formula = rtbFormula.Text;
                this.ColorizeFormulaSyntax(); // This process ends up invoking RebuildFormulaTree(), so a rebuild is only performed if the text has changed.
            }

            // Select the shortest range containing charIndex
            var hits = new List<AddressInfo>();
            // The end test is inclusive, so a caret just after a token, as after typing it, still
            // picks that token.
            foreach (var info in _addressInfos)
                if (charIndex >= info.start && charIndex <= info.start + info.length)
                    hits.Add(info);

            if (hits.Count == 0) return null;

            // Select the one with the smallest length; if tied, the one that starts later
            AddressInfo best = null;
            foreach (var addr in hits)
            {
                // The shortest hit wins, so an inner token beats an enclosing one.
                if (best == null ||
                    addr.length < best.length ||
                    (addr.length == best.length && addr.start > best.start))
                {
                    best = addr;
                }
            }
            if (best == null) return null;

            try
            {
                // Entries hold offsets from the last parse. If the text no longer lines up with
                // the stored address, null is returned instead of a wrong span.
                if (best.start + best.length > rtbFormula.Text.Length) return null;
                // Check whether text at that range matches the registered address
                if (best.address != rtbFormula.Text.Substring(best.start, best.length)) return null;
            }
            catch { return null; }
            return best;
        }

        private AddressInfo getNextMatchAddress(int charIndex)
        {
            if (lastRebuildFormula != rtbFormula.Text)
            {
                _colorDirty = false;
                _Formula = rtbFormula.Text;
                this.ColorizeFormulaSyntax(); // This process ends up invoking RebuildFormulaTree(), so a rebuild is only performed if the text has changed.
            }

            var hits = new List<AddressInfo>();

            // A marker far past the caret. It is replaced by the start of the first entry after
            // the caret before it is ever compared.
            int newstart = charIndex + 1000;

            // The early break assumes entries in ascending start order. Only entries sharing the
            // first start after the caret are candidates. With a1 selected in =a1+a2+a3, the caret
            // is 1, so that is a2 at 4.
            for (int i = 0; i < _addressInfos.Count; i++)
            {
                var addr = _addressInfos[i];
                if (addr.start > charIndex)  // charIndex + 1 is the first position after the current caret
                {
                    if (hits.Count == 0)
                    {
                        newstart = addr.start; // For example, if this is 3 in =a1+a2+a3, then hits is empty when a1
                    }

                    if (addr.start > newstart)
                    {
                        break;
                    }

                    hits.Add(addr);
                }
            }

            if (hits.Count == 0) return null;

            AddressInfo best = null;
            foreach (var addr in hits)
            {
                if (best == null ||
                    addr.length < best.length ||
                    (addr.length == best.length && addr.start > best.start))
                {
                    best = addr;
                }
            }

            if (best == null) return null;

            try
            {
                if (best.start + best.length > rtbFormula.Text.Length) return null;
                if (best.address != rtbFormula.Text.Substring(best.start, best.length)) return null;
            }
            catch { return null; }

            return best;
        }


        private AddressInfo getPreviousMatchAddress(int charIndex)
        {
            if (lastRebuildFormula != rtbFormula.Text)
            {
                _colorDirty = false;
                _Formula = rtbFormula.Text;
                this.ColorizeFormulaSyntax(); // This process ends up invoking RebuildFormulaTree(), so a rebuild is only performed if the text has changed.
            }

            var hits = new List<AddressInfo>();

            int newstart = charIndex; // start default to psition

            for (int i = _addressInfos.Count - 1; i >= 0; i--)   // Reverse order
            {
                var addr = _addressInfos[i];
                // Entries must end at or before the caret, so the entry the caret starts (after a
                // jump the caret is its start) is skipped. With a2 selected at 4 in =a1+a2+a3,
                // a1, ending at 3, is chosen; with the caret at the end, a3.
                if (addr.start + addr.length <= charIndex) // charIndex - 1 is the first position before the current caret
                {
                    if (hits.Count == 0)
                    {
                        newstart = addr.start; // For example, if this is 3 in =a1+a2+a3, then hits is empty when a1
                    }

                    if (addr.start < newstart)
                    {
                        break;
                    }

                    hits.Add(addr);
                }
            }

            if (hits.Count == 0) return null;

            AddressInfo best = null;
            foreach (var addr in hits)
            {
                if (best == null ||
                    addr.length < best.length ||
                    (addr.length == best.length && addr.start > best.start))
                {
                    best = addr;
                }
            }

            if (best == null) return null;

            try
            {
                if (best.start + best.length > rtbFormula.Text.Length) return null;
                if (best.address != rtbFormula.Text.Substring(best.start, best.length)) return null;
            }
            catch { return null; }

            return best;
        }


        private void rtbFormula_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;

            int charIndex = -1;
            charIndex = rtbFormula.GetCharIndexFromPosition(e.Location);

            JumpFunction(charIndex);

        }
        public void JumpFunction(int charIndex)
        {

            isClick = true;

            // This runs even for a plain click. A click ends point mode and drops the token, since
            // the caret has left it. Ctrl decides only whether the reference is followed.
            this.ToggleRangeSelectionMode(false); // Disable pair selection mode to prevent focus being stolen
            _hasActivePointToken = false;
            _pointTokenStart = -1;
            _pointTokenLength = 0;

            _colorDirty = true;
            _colorTimer.Stop();
            _colorTimer.Start();

            if ((Control.ModifierKeys & Keys.Control) != Keys.Control)
                return;

            if (_addressInfos == null || _addressInfos.Count == 0)
                return;

            if (charIndex < 0) return;

            AddressInfo best = getBestMatchAddress(charIndex);

            if (best == null)
                return;

            rtbFormula.SelectionStart = best.start;
            rtbFormula.SelectionLength = best.length;
            this.rtbFormula.Focus();
            this.JumpToAddress(best.address);
            isClick = false;
        }


        // Builds a signature string of unique address strings
        private string BuildAddressSignature()
        {
            if (_addressInfos == null || _addressInfos.Count == 0)
                return string.Empty;

            // Case-insensitive and sorted, so the same references in any order or case give one
            // signature. "b2", "A1", "a1" give "A1|b2", with the first-seen casing kept.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var info in _addressInfos)
            {
                string addr = info.address?.Trim();
                if (!string.IsNullOrEmpty(addr))
                {
                    set.Add(addr);
                }
            }

            // Convert to a list and sort, then build a string joined by "|"
            var list = new List<string>(set);
            list.Sort(StringComparer.OrdinalIgnoreCase);

            return string.Join("|", list);
        }

        // Bring the worksheet and the edited cell back into focus (used when saving or cancelling)
        private void FocusTargetCell()
        {
            try
            {
                if (_targetCell == null)
                    return;

                // The sheet is selected and activated before the cell for the same reason: a cell
                // on an inactive sheet cannot be selected.
                var ws = _targetCell.Worksheet;
                ws.Select(Type.Missing);
                ws.Activate();

                _targetCell.Select();
            }
            catch { }
        }

        private void JumpToAddress(string token)
        {
            if (_targetCell == null || _app == null)
                return;

            try
            {
                string addr = token.Trim();

                if (string.IsNullOrEmpty(addr))
                    return;

                // First character (for literals or cell references)
                char first = addr[0];

                // If it is a string literal such as "abc", do not move
                if (first == '"')
                {
                    return;
                }

                // Numeric literal like 123, do not move
                if (char.IsDigit(first))
                {
                    return;
                }

                Excel.Range dest = null;

                // Only use Evaluate for other forms (Name, Table1[Col1], R1C1-style references, etc.)
                try
                {
                    var eapp = Globals.ThisAddIn.Application;

                    // The edited cell's sheet is activated first, so Evaluate resolves an
                    // unqualified reference like B2 on that sheet rather than on whatever sheet
                    // was active.
                    _targetCell.Worksheet.Activate();
                    _targetCell.Worksheet.Select();

                    // Evaluate also resolves names, table references and sheet-qualified text. A
                    // result that is not a range leaves dest null, and the next line throws into
                    // the catch, so nothing moves.
                    dest = eapp.Evaluate(addr) as Excel.Range;

                    var ws = dest.Worksheet;
                    // dest's sheet is activated before the cell is selected, because a cell on an
                    // inactive sheet cannot be selected.
                    ws.Activate();
                    ws.Select();

                    dest.Select();
                }
                catch
                {
                    // ignore error and do nothing
                    return;
                }

                if (dest == null)
                    return;

                // Bring FormulaEditForm to the front and keep the keyboard focus
                this.Activate();
                this.rtbFormula.Focus();
            }
            catch
            {
                // Ignore any errors (no need to crash when a formula contains names or syntax that can't be interpreted directly)
            }
        }
        // Load the formula of the target cell into the editor
        public void LoadForCell(Excel.Range cell)
        {
            if (cell == null)
            {
                System.Windows.Forms.MessageBox.Show("Invalid cell.", "Formula Editor");
                this.Close();
                return;
            }
            _targetCell = cell;
            _app = cell.Application;
            string display = cell.get_AddressLocal(false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
            string sheetName = cell.Worksheet.Name;
            this.lbltext = "'" + sheetName + "'!" + display;
            this.lblTarget.Text = "'" + sheetName + "'!" + display + " (Alt + 0)";

            // Check if the cell actually has a formula
            try
            {
                // HasFormula is not a plain bool for every range, so the cast can throw, and that
                // counts as no formula.
                _originalHasFormula = (bool)cell.HasFormula;
            }
            catch
            {
                _originalHasFormula = false;
            }

            // Save the current value as well. (In case we want to restore a value-only cell, we need the value)
            try
            {
                // Kept so a cell without a formula can get its value back on Cancel or Escape.
                _originalValue = cell.Value2;
            }
            catch
            {
                _originalValue = null;
            }

            string formula = Convert.ToString(cell.Formula) ?? string.Empty;
            if (_originalHasFormula && !string.IsNullOrEmpty(formula))
            {
                _originalFormula = formula;
                _Formula = formula;
                ToggleRangeSelectionMode(false);
            }
            else
            {
                _originalFormula = null;
                // A cell without a formula starts as "=", and the caret is put after it further
                // down.
                _Formula = "=";
                ToggleRangeSelectionMode(false);
            }

            _lastChangedText = _Formula;

            lblPreviewResult.Text = "(not checked yet)";
            lblPreviewResult.ForeColor = Color.Black;

            rtbFormula.Text = _Formula;
            // The handler is attached after the text is set, so loading records no undo step.
            rtbFormula.TextChanged += rtbFormula_TextChanged;
            _lastColoredText = _Formula;

            // Reset the undo stack for the new cell
            _undoStack.Clear();
            _redoStack.Clear();
            // The loaded text is the bottom of the undo history.
            _undoStack.Push(new TextState()
            {
                Rtf = rtbFormula.Rtf,
                Text = rtbFormula.Text,
                Caret = rtbFormula.TextLength,   // Put it after the existing text
                SelLength = 0                    // No selection
            });

            // Register the initial text state in the Undo history
            _lastUndoText = _Formula;
            _undoDirty = false;

            ColorizeFormulaSyntax();

            if (rtbFormula.Text == "=")
            {
                this.rtbFormula.SelectionStart = 1;
            }
            else
            {
                this.rtbFormula.SelectionStart = 0;
            }
            this.rtbFormula.SelectionLength = 0;
            this.rtbFormula.Focus();

            // The state before the first keystroke. TextChanged pushes it onto the undo stack on
            // the first edit.
            _currentState = this.CaptureState(); // Reset the initial undo state

            // The edited cell's borders are saved before they are painted orange, and
            // RestoreCellHighlight puts them back.
            ApplyCellHighlight();

        }

        // Toggle between pair selection mode and normal text input mode
        private void ToggleRangeSelectionMode(bool mode, bool _donotupdatetitle = false)
        {
            _isPointMode = mode;

            // The flag skips only the visuals; the mode itself is always set.
            if (_donotupdatetitle == true) return;

            if (mode)
            {
                lblSelection.ForeColor = Color.Green;
                lblSelection.Text = "●";
                rtbFormula.BackColor = Color.FromArgb(230, 230, 230);
                this.Text = "Formula Edit | Arrow Select(F2) : ON";
            }
            else
            {
                this.Text = "Formula Edit | Arrow Select(F2) : OFF";
                rtbFormula.BackColor = Color.White;
                lblSelection.ForeColor = Color.Black;
                lblSelection.Text = "○";
            }
        }

        private void TryShowPrecedentsOnce()
        {
            if (_precedentsShown) return;
            if (_targetCell == null) return;

            try
            {
                Excel.Worksheet ws = _targetCell.Worksheet;

                ws.Activate();
                _targetCell.Select();

                this.Activate();
                this.rtbFormula.Focus();
            }
            catch
            {
                // Ignore UI failures.
            }
        }

        private void RestoreCellContent()
        {
            // From here on, timers and colouring stop touching the box.
            _isClosing = true;

            try
            {
                // Runs on Cancel and Escape; after a save, _isSaved keeps the saved formula. A
                // cell that had a formula gets it back, any other cell gets its old value, and a
                // null value clears the cell.
                if (!_isSaved && _targetCell != null)
                {
                    if (_originalHasFormula && !string.IsNullOrEmpty(_originalFormula))
                    {
                        _targetCell.Formula = _originalFormula;
                    }
                    else
                    {
                        _targetCell.Value2 = _originalValue;
                    }
                }
            }
            catch
            {
                // Even if an error occurs while restoring in Excel, do not add to FormClosed processing
            }
        }


        // Movement processing in pair selection mode
        private void HandlePointModeArrow(KeyEventArgs e)
        {
            if (_targetCell == null || _app == null)
                return;

            bool extending = e.Shift;
            bool wantEnd = (Control.ModifierKeys & Keys.Control) == Keys.Control;

            int rowOffset = 0;
            int colOffset = 0;
            Excel.XlDirection? endDir = null;

            // Get and verify the start of the currently editing reference range

            try
            {
                int checkpos = this.rtbFormula.SelectionStart;
                if (_hasActivePointToken && _pointTokenStart >= 0)
                {
                    // A caret outside the token means typing went on elsewhere. The token is
                    // forgotten, so the next arrow inserts a new reference at the caret instead of
                    // rewriting the old one.
                    if (checkpos > _pointTokenStart + _pointTokenLength ||
                        checkpos < _pointTokenStart)
                    {
                        // Assume already pointing elsewhere in Excel and don't follow
                        _hasActivePointToken = false;
                        _pointTokenStart = -1;
                        _pointTokenLength = 0;
                        _pointAnchorRange = null;
                        _currentPointRange = null;
                    }
                }
            }
            catch { }


            Excel.Window window = Globals.ThisAddIn.Application.ActiveWindow;

            // Map arrow keys to offsets on the sheet
            switch (e.KeyCode)
            {
                case Keys.Left:
                    colOffset = -1; endDir = Excel.XlDirection.xlToLeft;
                    break;
                case Keys.Right:
                    colOffset = 1; endDir = Excel.XlDirection.xlToRight;
                    break;
                case Keys.Up:
                    rowOffset = -1; endDir = Excel.XlDirection.xlUp;
                    break;
                case Keys.Down:
                    rowOffset = 1; endDir = Excel.XlDirection.xlDown;
                    break;
                case Keys.PageUp:
                case Keys.PageDown:
                    if (window != null)
                    {
                        // One visible row is kept as overlap, and the step is at least 1. For
                        // example, 30 visible rows move 29 rows.
                        int pageRows = Math.Max(1, window.VisibleRange.Rows.Count - 1);
                        rowOffset = e.KeyCode == Keys.PageUp ? -pageRows : pageRows;
                    }
                    break;
            }

            // Start point of the reference on the sheet (or the initial cell)

            bool populate = !_hasActivePointToken || _pointAnchorRange == null || _currentPointRange == null;
            // A point range on a sheet other than the active one, as after Ctrl+PageDown, is
            // dropped, and pointing restarts from that sheet's selection.
            if (!populate && (Globals.ThisAddIn.Application.ActiveSheet != _currentPointRange.Worksheet)) populate = true;

            if (populate)
            {
                // On the edited cell's sheet, start from the edited cell; elsewhere, start from the current selection
                if (Globals.ThisAddIn.Application.ActiveSheet == null ||
                    Globals.ThisAddIn.Application.ActiveSheet == _targetCell.Worksheet)
                {
                    this.startCell = _targetCell;
                }
                else
                {
                    this.startCell = Globals.ThisAddIn.Application.Selection.Cells[1, 1] as Excel.Range;

                    if (this.startCell == null)
                    {
                        this.startCell = Globals.ThisAddIn.Application.ActiveSheet.Cells[1, 1];
                    }
                }

                _pointAnchorRange = this.startCell;
                _currentPointRange = this.startCell;
                _hasActivePointToken = true;
                _initialPointState = this.CaptureState();
                this.newActive = this.startCell;
            }
            else
            {
                // The moved end of the last step is the base, so Shift extends from the moving
                // corner while the anchor stays fixed.
                this.startCell = this.newActive;
            }

            Excel.Worksheet psheet = this.startCell.Worksheet;

            bool isMultiArea =
                (_currentPointRange != null &&
                 ((_currentPointRange.Rows.Count > 1) ||
                  (_currentPointRange.Columns.Count > 1)));

            if (extending == false) // Without Shift, collapse a multi-cell range back to its anchor
            {
                if (isMultiArea)
                {
                    if (_pointAnchorRange != null)
                    {
                        this.startCell = _pointAnchorRange;
                        _currentPointRange = _pointAnchorRange;
                        this.newActive = _pointAnchorRange;
                    }
                }
            }

            // While this is set, ActiveWorkbook_SheetSelectionChange ignores the selection changes
            // made below. The token is then written once, by UpdatePointTokenWithRange, and not a
            // second time by the event.
            this._isArrowMoving = true;

            // Offset or End past the sheet edge throws, e.g. Up from row 1. The catch then leaves
            // the token and the selection as they were.
            try
            {
                if (wantEnd && endDir.HasValue)
                {
                    // Ctrl + Arrow: use End mode, start from startCell (single-cell base)
                    this.newActive = this.startCell.End[endDir.Value];
                }
                else
                {
                    // Normal Arrow / PageUp / PageDown / others: simple offset
                    this.newActive = this.startCell.Offset[rowOffset, colOffset];
                }

                // The range spans the rectangle between the fixed anchor and the moved cell.
                // Without Shift, both collapse to the moved cell.
                if (extending)
                {
                    _currentPointRange = psheet.Range[_pointAnchorRange, this.newActive];
                }
                else
                {
                    _pointAnchorRange = this.newActive;
                    _currentPointRange = this.newActive;
                }

                this.newActive.Worksheet.Activate();
                _currentPointRange.Select();
                EnsureRangeVisible(this.newActive);


                UpdatePointTokenWithRange(this._currentPointRange);
            }
            catch { }            // Keep the form active and return the keyboard focus to the text box

            // Selecting on the sheet hands focus to Excel, so the form takes it back for the next
            // key.
            this.Activate();
            this.rtbFormula.Focus();

            this._isArrowMoving = false;
        }

        private void EnsureRangeVisible(Excel.Range target)
        {
            if (target == null || _app == null) return;

            Excel.Window window = _app.ActiveWindow;
            if (window == null) return;

            Excel.Range visible = window.VisibleRange;
            if (visible == null) return;

            int firstRow = visible.Row;
            int lastRow = visible.Row + visible.Rows.Count - 1;
            int firstCol = visible.Column;
            int lastCol = visible.Column + visible.Columns.Count - 1;

            int r = target.Row;
            int c = target.Column;

            // Only prepare parameters that need to scroll
            object scrollDown = System.Type.Missing;    // Rows to scroll down
            object scrollUp = System.Type.Missing;      // Rows to scroll up
            object toRight = System.Type.Missing;       // Columns to scroll right
            object toLeft = System.Type.Missing;        // Columns to scroll left

            // Each scroll count carries a one-cell margin. With rows 10 to 40 visible, row 45
            // scrolls down 45 − 40 + 1 = 6 rows.
            if (r < firstRow)
                scrollUp = (firstRow - r + 1);  // Scroll up with a one-row margin
            else if (r > lastRow)
                scrollDown = (r - lastRow + 1);  // Scroll down with a one-row margin

            if (c < firstCol)
                toLeft = (firstCol - c + 1);  // Scroll left with a one-column margin
            else if (c > lastCol)
                toRight = (c - lastCol + 1);  // Scroll right with a one-column margin

            // If at least one is specified, call SmallScroll together to adjust X and Y
            if (!Equals(scrollDown, System.Type.Missing) ||
                !Equals(scrollUp, System.Type.Missing) ||
                !Equals(toRight, System.Type.Missing) ||
                !Equals(toLeft, System.Type.Missing))
            {
                // SmallScroll takes Down, Up, ToRight and ToLeft in that order, and Missing means
                // no scroll that way.
                window.SmallScroll(scrollDown, scrollUp, toRight, toLeft);
            }
        }

        private void UpdatePointTokenWithRange(Excel.Range rng)
        {
            if (rng == null) return;

            // 1) Normal address (worksheet name not included: omit if on the same worksheet, otherwise include)
            string addr = rng.get_AddressLocal(false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
            string baseText;
            // Sheets are compared by name, and a reference on the edited cell's sheet is left
            // unqualified. Any other sheet is always quoted with apostrophes doubled, so O'Brien
            // gives 'O''Brien'!A1.
            if (rng.Worksheet.Name == _targetCell.Worksheet.Name)
            {
                baseText = addr;
            }
            else
            {
                string escapedSheetName = rng.Worksheet.Name;
                escapedSheetName = escapedSheetName.Replace("'", "''"); // For escaping
                baseText = "'" + escapedSheetName + "'!" + addr;
            }

            // 2) Get the range name (empty string if none)
            string nameText = "";
            // Reading Name throws for a range with no defined name. The catch leaves nameText
            // empty, and the plain address is used.
            try
            {
                nameText = rng.Name?.Name ?? "";
            }
            catch
            {
                // Do not treat as name if invalid for some reason
            }

            // 3) Prefer range name if exists
            string displayText = !string.IsNullOrEmpty(nameText) ? nameText : baseText;

            // 4) Reflect in FormulaEdit text box
            _isPointEditUpdatingText = true;
            // While _isPointEditUpdatingText is set, TextChanged and KeyPress treat this rewrite
            // as the code's own. The token is not dropped and no recolour is scheduled.
            try
            {
                // With no token yet, the reference is inserted at the caret and becomes the token.
                // Otherwise the token's span is replaced, so each arrow press rewrites one
                // reference in place.
                if (!_hasActivePointToken || _pointTokenStart < 0)
                {
                    int insertPos = rtbFormula.SelectionStart;
                    rtbFormula.Select(insertPos, 0);
                    rtbFormula.SelectedText = displayText;
                    _pointTokenStart = insertPos;
                    _pointTokenLength = displayText.Length;
                    rtbFormula.SelectionStart = _pointTokenStart + _pointTokenLength;
                    rtbFormula.SelectionLength = 0;
                    _hasActivePointToken = true;
                }
                else
                {
                    string txt = rtbFormula.Text;
                    // The text has shrunk under the stored span. The token is reset, and the call
                    // repeats once, now taking the insert branch.
                    if (_pointTokenStart + _pointTokenLength > txt.Length)
                    {
                        _hasActivePointToken = false;
                        _pointTokenStart = -1;
                        _pointTokenLength = 0;
                        UpdatePointTokenWithRange(rng);
                        return;
                    }

                    rtbFormula.Select(_pointTokenStart, _pointTokenLength);
                    rtbFormula.SelectedText = displayText;

                    // Entries are patched in place, not rebuilt. The entry at the token start
                    // takes the new length, and later entries shift by the growth. Replacing A1
                    // (2) with A1:B3 (5) moves every later entry right by 3.
                    int lenDiff = displayText.Length - _pointTokenLength;
                    _pointTokenLength = displayText.Length;

                    // Update return value storage position for highlighting, etc. (information after the same position is also shifted)
                    foreach (var info in _addressInfos)
                    {
                        if (info.start == _pointTokenStart)
                        {
                            info.length = displayText.Length;
                        }
                        if (info.start > _pointTokenStart)
                        {
                            info.start += lenDiff;
                        }
                    }

                    rtbFormula.SelectionStart = _pointTokenStart + _pointTokenLength;
                    rtbFormula.SelectionLength = 0;
                }
            }
            finally
            {
                _isPointEditUpdatingText = false;
            }

            // Colour is left alone while pointing, and ColorTimer_Tick also waits while a token is
            // live.
            _colorDirty = false;
        }

        private void UpdatePointModeToken(Excel.Range sel)
        {
            // Format the range address properly
            if (sel == null)
                return;

            // The first call fixes the token start at the caret, and every later call replaces
            // that span.
            if (!_pointStarted)
            {
                _pointTokenStart = rtbFormula.SelectionStart;
                _pointTokenLength = 0;
                _pointStarted = true;
            }

            // Display as A1-style cell reference
            string refText = this.MakeReferenceTextForSelection(sel);

            // Safety check for position-related issues
            if (_pointTokenStart < 0) _pointTokenStart = 0;
            // Clamped so a start left beyond a shortened text still points inside it.
            if (_pointTokenStart > rtbFormula.TextLength)
                _pointTokenStart = rtbFormula.TextLength;

            // Replace the existing selection range with the target
            rtbFormula.SelectionStart = _pointTokenStart;
            rtbFormula.SelectionLength = _pointTokenLength;
            rtbFormula.SelectedText = refText;

            _pointTokenLength = refText.Length;      // Now the reference text becomes the target to modify next time

            // Move the caret to the end of the target to be added next
            rtbFormula.SelectionStart = _pointTokenStart + _pointTokenLength;
            rtbFormula.SelectionLength = 0;
        }
        private void ClearPrecedentArrows()
        {
            try
            {
                if (_targetCell == null)
                    return;

                // This cell's worksheet points to the original book
                _targetCell.Worksheet.ClearArrows();
                _precedentsShown = false;
            }
            catch
            {
                // Ignore arrow‑clearing failures
            }
        }
        private TextState CaptureState()
        {
            return new TextState
            {
                Rtf = rtbFormula.Rtf,
                Text = rtbFormula.Text,
                Caret = rtbFormula.SelectionStart,
                SelLength = rtbFormula.SelectionLength
            };
        }
        private void RestoreState(TextState state)
        {
            if (state == null)
                return;

            // ========= No flag management here =========
            rtbFormula.Rtf = state.Rtf ?? string.Empty;

            int len = rtbFormula.TextLength;
            int caret = Math.Max(0, Math.Min(state.Caret, len));
            int selLen = Math.Max(0, Math.Min(state.SelLength, len - caret));
            rtbFormula.Select(caret, selLen);
        }

        // Deferred recoloring after the text has changed
        private void ColorTimer_Tick(object sender, EventArgs e)
        {
            _colorTimer.Stop();

            if (_isClosing) return;
            if (rtbFormula == null || rtbFormula.IsDisposed) return;
            if (!rtbFormula.IsHandleCreated) return;

            // Safe to read Text
            string curText;
            try
            {
                curText = rtbFormula.Text;
            }
            catch
            {
                return;
            }

            if (!_colorDirty) return;
            if (rtbFormula == null || rtbFormula.IsDisposed) return;                    
            // A live point token holds entries patched by UpdatePointTokenWithRange, and a rebuild
            // now would replace them. Recolouring waits until the token ends.
            if (this._hasActivePointToken == true) return;

            // The text is unchanged since the last colouring, so there is nothing to repaint.
            if (curText == _lastColoredText)
            {
                _colorDirty = false;
                return;
            }

            _colorDirty = false;
            _Formula = curText;
            this.ColorizeFormulaSyntax();
            _lastColoredText = curText;
        }

        private void ColorizeFormulaSyntax()
        {
            if (_isClosing) return;
            if (this.rtbFormula == null || this.rtbFormula.IsDisposed) return;
            if (!this.rtbFormula.IsHandleCreated) return; // In case Handle hasn't been created yet, creating it here is prohibited (to prevent toggle issues when exiting the form)
            // Nothing runs when the text is what was last parsed, so repeated calls on the same
            // text cost nothing.
            if (this.lastRebuildFormula == this.rtbFormula.Text) return;

            int selectionStart;
            int selectionLength;

            try
            {
                selectionStart = rtbFormula.SelectionStart;
                selectionLength = rtbFormula.SelectionLength;
            }
            catch
            {
                return; // Stop immediately to avoid messing with things
            }

            // Suppress screen updates to minimize flicker while changing the whole text to black / syntax highlighted
            SendMessage(rtbFormula.Handle, EM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);

            // Painting is frozen until redraw is turned back on below. Every Select in between
            // moves the real selection, which is why it was saved above and is restored after the
            // rebuild.
            string txt = rtbFormula.Text;
            // Whole text: black (default color)
            if (txt.Length > 0)
            {
                // Everything is reset to black first, so colour from an older parse does not
                // survive on text the new parse leaves uncoloured.
                rtbFormula.Select(0, txt.Length);
                rtbFormula.SelectionColor = Color.Black;
            }

            // Additional syntax-highlight coloring
            RebuildFormulaTree();
            // Restore original caret / selection
            rtbFormula.Select(selectionStart, selectionLength);

            // Restore the screen updates
            SendMessage(rtbFormula.Handle, EM_SETREDRAW, new IntPtr(1), IntPtr.Zero);

            // Optional: request a repaint
            rtbFormula.Invalidate();
        }
        private void ApplyColorKeepCaret(Color color)
        {
            // During an F4 toggle the selection belongs to the replacements, so no colour is
            // applied.
            if (_isChangedByF4 == true) return;

            // EM_SETCHARFORMAT with SCF_SELECTION recolours only the current selection. The
            // CFM_COLOR mask limits the change to colour, leaving font and effects as they are.
            // cbSize tells the control which structure it receives.
            CHARFORMAT2 cf = new CHARFORMAT2
            {
                cbSize = (uint)Marshal.SizeOf(typeof(CHARFORMAT2)),
                dwMask = CFM_COLOR,
                crTextColor = ColorTranslator.ToWin32(color)
            };

            SendMessage(rtbFormula.Handle, EM_SETCHARFORMAT, (IntPtr)SCF_SELECTION, ref cf);
        }

        private void ApplyColorKeepCaret(Color color, int start, int len)
        {
            if (_isChangedByF4 == true) return;

            // The selection is saved and restored around the colour change, so colouring does not
            // move the caret.
            int keepSelS, keepSelL;

            keepSelS = rtbFormula.SelectionStart;
            keepSelL = rtbFormula.SelectionLength;

            rtbFormula.Select(start, len);

            ApplyColorKeepCaret(color);

            rtbFormula.SelectionStart = keepSelS;
            rtbFormula.SelectionLength = keepSelL;
        }

        private void lblTarget_Click(object sender, EventArgs e)
        {        
            goBackToTargetCell();
        }

        private void goBackToTargetCell()
        {
            try
            {
                if (_targetCell == null)
                    return;

                // Move focus to the worksheet
                _targetCell.Worksheet.Activate();

                // Set like an arrow's move, so point mode writes no reference to the edited cell.
                this._isArrowMoving = true;
                _targetCell.Select();
                this.Activate();
                this.rtbFormula.Focus();
                // The current point range follows the edited cell only in point mode with a live
                // token.
                if (this._hasActivePointToken == true && this._isPointMode==true)
                {
                    this._currentPointRange = _targetCell;
                }                    
            }
            catch
            {
                // Clicking this label doesn't break the program
            }
            this._isArrowMoving = false;

        }

        // Creates a formula indicating editing state (markers are placed only at the end)
        private void ApplyEditingDummyFormula()
        {
            // Writes a formula into the edited cell that starts from its old value and refers to
            // every cell reference in the edit, so ShowPrecedents can draw arrows to them. With
            // old value 5 and references A1 and B2 on Sheet1, it is =5+0*ISERROR(SUM("Being edited
            // by Formula Edit", 'Sheet1'!A1,'Sheet1'!B2)). Multiplying by 0 means the reference
            // list adds nothing to a numeric value.
            if (_targetCell == null || _app == null) return;

            StringBuilder sb = new StringBuilder();

            // (A) Base for “0 or ''” reflecting the original value

            if (this._originalValue == null)
            {
                sb.Append("=0");
            }
            else
            {
                string str = this._originalValue as string;
                if (str != null)
                {
                    // Quotes inside a text value are doubled for the formula literal, so He said
                    // "hi" becomes ="He said ""hi""".
                    str = str.Replace("\"", "\"\"");
                    sb.Append("=\"");
                    sb.Append(str);
                    sb.Append("\"");
                }
                else
                {
                    sb.Append("=");
                    // Invariant culture keeps a decimal point, so 1.5 stays "1.5" even where the
                    // locale writes "1,5". Range.Formula takes formula text in that invariant
                    // syntax.
                    sb.Append(Convert.ToString(this._originalValue, System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            // (B) const address list
            List<string> addrList = new List<string>(this.GetFullAddressListForDummy());

            if (addrList.Count > 0)
            {
                sb.Append("+0*ISERROR(SUM(\"Being edited by Formula Edit\", ");

                bool first = true;

                // An address is skipped only when it starts with a quote and the quoted name is
                // not the edited cell's sheet. Unquoted qualifiers pass through.
                foreach (string ad in addrList)
                {
                    // Do not use anything on other sheets because strange behavior occurs
                    if (!(ad.StartsWith("'") &&
                         !ad.StartsWith("'" + this._targetCell.Worksheet.Name.Replace("'", "''") + "'")))
                    {
                        if (!first) sb.Append(",");
                        first = false;
                        sb.Append(ad);
                    }
                }
                sb.Append("))");
            }

            string newFormula = sb.ToString();

            // (C) Apply the formula without disturbing the user's screen
            try
            {
                Excel.Worksheet ws = _targetCell.Worksheet;

                bool isScreenUpdating = _app.ScreenUpdating;
                Excel.XlCalculation preCalculation = _app.Calculation;

                // Screen updating and calculation are switched off while the formula and arrows
                // are written. The finally restores the values they had, even if writing fails.
                _app.ScreenUpdating = false;
                _app.Calculation = Excel.XlCalculation.xlCalculationManual;
                try
                {
                    try
                    {
                        // Arrows from an earlier call are cleared first, so only the current
                        // references show arrows.
                        ws.ClearArrows();
                    }
                    catch
                    {
                        // ignore 
                    }
                    _targetCell.Formula = newFormula;
                    _targetCell.ShowPrecedents();
                }
                finally
                {
                    _app.Calculation = preCalculation;
                    _app.ScreenUpdating = isScreenUpdating;
                }
            }
            catch
            {
                // Don't crash on application‑access errors
            }
        }

        // Helper to enumerate an address list with sheet prefixes
        private IEnumerable<string> GetFullAddressListForDummy()
        {
            // Yields each cell-reference entry once, as sheet-qualified text. The iterator only
            // runs when enumerated.
            if (_addressInfos == null || _addressInfos.Count == 0)
                yield break;

            if (_targetCell == null)
                yield break;

            string escapedSheetName = "'" + _targetCell.Worksheet.Name.Replace("'", "''") + "'";

            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var info in this._addressInfos)
            {
                string addrText = info.address?.Trim();
                if (string.IsNullOrEmpty(addrText))
                    continue;

                // To make the dummy address list more robust, address registration via RebuildFormulaTree
                // only accepts tokens that are clearly cell‑reference–like and ignores anything else (e.g. named ranges).
                if (!this.IsAddressLikeToken(addrText))
                {
                    continue;
                }

                string fullAddr;

                // If there is no sheet prefix (a regular cell on the same sheet), prepend the sheet name
                if (addrText.Contains("!"))
                {
                    fullAddr = addrText;
                }
                else
                {
                    // A reference without a qualifier gets the edited sheet's quoted name, so B2
                    // on O'Brien becomes 'O''Brien'!B2. Duplicates are then caught
                    // case-insensitively.
                    fullAddr = escapedSheetName + "!" + addrText;
                }

                // Prevent duplicates (differences due to case or leading/trailing spaces)
                if (seen.Add(fullAddr))
                {
                    yield return fullAddr;
                }
            }
        }

        private void TogglePointMode(bool _donotupdatetitle=false)
        {
            this.ToggleRangeSelectionMode(!_isPointMode,_donotupdatetitle);   // toggle

            _hasActivePointToken = false;
            _pointTokenStart = -1;
            _pointTokenLength = 0;

            if (_isPointMode)
            {
                Excel.Application app = Globals.ThisAddIn.Application;
                Excel.Range sel = null;
                Excel.Range firstCell = null;

                try
                {
                    sel = app.Selection as Excel.Range;
                }
                catch { }

                if (sel != null)
                {
                    // Pointing starts from the top-left cell of Excel's current selection.
                    firstCell = sel.Cells[1, 1] as Excel.Range;
                }

                else if (_targetCell != null)
                {
                    firstCell = _targetCell;
                }
                else if (app.ActiveSheet != null)
                {
                    firstCell = app.ActiveSheet.Cells[1, 1]; // default
                }

                if (firstCell != null)
                {
                    _pointAnchorRange = firstCell;
                    _currentPointRange = firstCell;
                    this.newActive = firstCell;
                }

                // If the caret is on an address token or just after one, that token becomes the
                // one the arrow keys rewrite. Otherwise the first arrow inserts a new reference.
                AddressInfo best = getBestMatchAddress(this.rtbFormula.SelectionStart);

                if (best != null)
                {
                    _hasActivePointToken = true;
                    _pointTokenStart = best.start;
                    _pointTokenLength = best.length;

                }
                else
                {
                    _hasActivePointToken = false;
                }
            }
            else
            {
                // Function that reverts all token display to the form
                _hasActivePointToken = false;
                _pointTokenStart = -1;
                _pointTokenLength = 0;
                _pointAnchorRange = null;
                _currentPointRange = null;
                newActive = null;
                _colorDirty = false;
                _Formula = rtbFormula.Text;
                this.ColorizeFormulaSyntax(); // Remove type(color)
            }
        }

        // Move to the previous / next worksheet while in point mode (Ctrl + PageUp / PageDown)
        private void HandlePointModeSheetChange(bool movePrev)
        {

            if (_targetCell == null)
                return;

            if (_app == null)
            {
                _app = _targetCell.Application;
            }

            try
            {
                Excel.Worksheet curSheet = _targetCell.Worksheet;
                Excel.Workbook wb = curSheet.Parent as Excel.Workbook;
                if (wb == null) return;

                Excel.Worksheet baseSheet = _app.ActiveSheet as Excel.Worksheet;
                if (baseSheet == null)
                    baseSheet = curSheet;

                // The active sheet is the base, not the edited cell's sheet, so repeated presses
                // keep walking. The first and last worksheet are hard stops.
                // Index counts chart sheets too, so the position is taken among the worksheets.
                int active = 0;
                foreach (Excel.Worksheet ws in wb.Worksheets)
                {
                    active++;
                    if (ws.Name == baseSheet.Name) break;
                }
                int targetIndex = movePrev ? active - 1 : active + 1;

                if (targetIndex < 1 || targetIndex > wb.Worksheets.Count)
                    return;

                Excel.Worksheet target = wb.Worksheets[targetIndex] as Excel.Worksheet;
                if (target == null) return;

                // Move the entire Excel application to that sheet (without changing _targetCell)
                target.Activate();

                this.Activate();
                this.rtbFormula.Focus();  // Keep following
            }
            catch
            {
                // Just ignore on error
            }
        }


        private void rtbFormula_KeyDown(object sender, KeyEventArgs e)
        {

            if (e.Control)
            {
                // Ctrl+PageUp/PageDown is tested before plain PageUp/PageDown, because that branch
                // does not look at Ctrl.
                if (e.KeyCode == Keys.PageDown || e.KeyCode == Keys.PageUp)
                {
                    if (this._isPointMode == true)
                    {
                        e.Handled = true;
                        e.SuppressKeyPress = true;
                        this.HandlePointModeSheetChange(e.KeyCode == Keys.PageUp);
                        return;
                    }
                }
            }


            // Page Up / Page Down in Point mode move the Excel selection like Excel usually does
            if (e.KeyCode == Keys.PageDown || e.KeyCode == Keys.PageUp)
            {
                if (this._isPointMode == true)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;

                    // Both keys go to HandlePointModeArrow, which reads the key code itself.
                    HandlePointModeArrow(e);

                    return;
                }
            }

            // alt/option key + 0 : Returns to the formula target cell.
            if (e.Alt)
            {
                if (e.KeyCode == Keys.D0 || e.KeyCode == Keys.NumPad0)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    this.goBackToTargetCell();
                }
            }

            // Ctrl + Space: jump to the reference under the caret
            if (e.Control && (e.KeyCode == Keys.Space))
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                this.JumpFunction(this.rtbFormula.SelectionStart);
                return;
            }

            // ------------ Alt+Left / Alt+Right: Jump to the previous / next reference -------------
            if (e.Alt)
            {

                if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;

                    // Point mode is switched off around the jump without touching the title. The
                    // selection JumpToAddress makes then never reaches SheetSelectionChange to
                    // overwrite a token.
                    bool wasPointMode = this._isPointMode;
                    if (wasPointMode)
                    {
                        this.TogglePointMode(true);
                    }

                    AddressInfo addr = null;
                    int caret = this.rtbFormula.SelectionStart;
                    if (e.KeyCode == Keys.Right)
                    {
                        addr = this.getNextMatchAddress(caret); // begins at caret + 1
                    }
                    else
                    {
                        addr = this.getPreviousMatchAddress(caret); // Back to caret - 1
                    }

                    if (addr == null)
                    {
                        // When moving left past the first reference, select the edited cell again.
                        if (e.KeyCode == Keys.Left)
                        {
                            this.rtbFormula.Select(0, 0);
                            try
                            {
                                this._targetCell.Worksheet.Select(Type.Missing);
                                this._targetCell.Worksheet.Activate();
                                this._targetCell.Select();
                            }
                            catch { }
                        }
                        if (wasPointMode)
                        {
                            // With nothing to jump to, point mode is switched back on, this time
                            // with the title refreshed, after the selection above.
                            this.TogglePointMode(false);
                        }
                        return;
                    }

                    this.rtbFormula.Select(addr.start, addr.length);

                    this.JumpToAddress(addr.address);
                    // Switching back on looks up the token at the caret, which is now the
                    // jumped-to reference, so the arrow keys go on to rewrite that one.
                    if (wasPointMode)
                    {
                        this.TogglePointMode(true);
                    }

                    return;
                }
            }

            // ------------ Function key F2/F4 ------------------
            // F2: Switch between text input mode and point selection mode
            if (e.KeyCode == Keys.F2)
            {
                e.Handled = true;
                // There is no return here. F2 matches nothing below, so the remaining checks
                // simply pass.
                TogglePointMode();
            }


            // In point mode, handle arrows here to prevent even the slight behavior differences through the async SheetSelectionChange
            if (_isPointMode)
            {
                if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right ||
                    e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
                {
                    e.Handled = true;
                    HandlePointModeArrow(e);
                    return;
                }
            }


            // ---------- Ctrl+Z / Ctrl+Y  -------------
            if (e.Control && e.KeyCode == Keys.Z)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                // Point mode is left first, so the restored text is not taken as a token rewrite.
                if (this._isPointMode)
                    this.TogglePointMode();
                this.PerformTextUndo();
                return;
            }

            if (e.Control && e.KeyCode == Keys.Y)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                if (this._isPointMode)
                    this.TogglePointMode();
                this.PerformTextRedo();
                return;
            }

            if (e.KeyCode == Keys.F4)
            {
                // The state before F4 is captured, so the undo entry pushed by the first
                // replacement holds the text as it was before the press.
                _currentState = this.CaptureState();
                this.HandleF4Toggle();
                e.Handled = true;
                return;
            }

            // Alt+Enter is swallowed before the Enter check below, so it neither saves nor inserts
            // a line break. Shift+Enter passes through to the box, which inserts the line break.
            if (e.KeyCode == Keys.Return && e.Alt)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            // ---------------- Save shortcut (Enter, when not holding Alt/Shift) ----------------
            if (e.KeyCode == Keys.Return && !e.Shift)
            {
                e.Handled = true; // suppress default Enter behavior for multiline
                e.SuppressKeyPress = true;
                // Saved after the key is done: a refusal's message box would hand its character to the box.
                this.BeginInvoke((Action)this.SaveFormula);
                return;
            }

            // ----------------- pair selection mode Ctrl+Home -----
            if (e.Control && e.KeyCode == Keys.Home && this._isPointMode)
            {
                e.Handled = true;              // No character handling will proceed
                e.SuppressKeyPress = true;     // The system beep will also be suppressed

                try
                {
                    if (_app == null)
                        _app = Globals.ThisAddIn.Application;

                    Excel.Window app_window = _app.ActiveWindow;
                    Excel.Worksheet ws = _app.ActiveSheet as Excel.Worksheet;
                    if (ws == null || app_window == null)
                        return;

                    int row = 1, col = 1;

                    // With frozen panes, Ctrl+Home goes to the first unfrozen cell. A split after
                    // row 2 and column 1 gives row 3, column 2.
                    if (app_window.FreezePanes)
                    {
                        row = app_window.SplitRow + 1;
                        col = app_window.SplitColumn + 1;
                    }

                    ws.Cells[row, col].Select();

                    app_window.ScrollRow = row;
                    app_window.ScrollColumn = col;

                }
                catch { }
                this.Activate();
                this.rtbFormula.Focus();
                return;
            }

            // ----------------- pair selection mode Ctrl+End -----
            if (e.Control && e.KeyCode == Keys.End && this._isPointMode)
            {
                e.Handled = true;              // No character handling will proceed
                e.SuppressKeyPress = true;     // The system beep will also be suppressed

                try
                {
                    Excel.Worksheet ws = _app.ActiveCell.Worksheet;

                    // Cells with one index counts across rows, so the last index is the used
                    // range's bottom-right cell. For example, A1:C10 has 30 cells, and item 30 is
                    // C10.
                    Excel.Range end = ws.UsedRange.Cells[ws.UsedRange.Cells.Count, Type.Missing];
                    end.Select();
                    _app.ActiveWindow.ScrollRow = end.Row;
                    _app.ActiveWindow.ScrollColumn = end.Column;
                }
                catch { }
                this.Activate();
                this.rtbFormula.Focus();
            }
        }

        private void PerformTextUndo()
        {
            // Guards against re-entry while a restore is running.
            if (_skipNextUndoRecord) return;
            if (_undoStack.Count == 0)
                return;

            // Set so the TextChanged raised by RestoreState records nothing.
            _skipNextUndoRecord = true;

            TextState current = this.CaptureState();

            // If the current top of the Undo stack has the same text, remove it
            if (rtbFormula.Text == _undoStack.Peek().Text)
                _undoStack.Pop();

            // An entry equal to the current text would make undo do nothing, so it is discarded
            // above and the one below is restored. The current state moves to the redo stack.
            if (_undoStack.Count > 0)
            {
                TextState prev = _undoStack.Pop();
                _redoStack.Push(current);
                this.RestoreState(prev);
            }
            _skipNextUndoRecord = false;
        }

        private void PerformTextRedo()
        {
            if (_redoStack.Count == 0)
                return;

            // The mirror of undo: the current state goes back onto the undo stack, and TextChanged
            // records nothing while the redo state is restored.
            _skipNextUndoRecord = true;

            TextState current = this.CaptureState();
            TextState next = _redoStack.Pop();

            _undoStack.Push(current);
            this.RestoreState(next);

            _skipNextUndoRecord = false;
        }

        private void PageDownLikeExcel()
        {
            // Equivalent to pressing PageDown
            Excel.Application eapp = Globals.ThisAddIn.Application;
            // Keep the relative position of the current cell
            int firstRow = eapp.ActiveWindow.VisibleRange.Row;                          // Top row currently displayed
            int lastRow = firstRow + eapp.ActiveWindow.VisibleRange.Rows.Count - 1; // Bottom row currently displayed
            // Example: rows 1 to 30 visible and active row 16 give 15/29 ≈ 0.52. After one page
            // down shows rows 30 to 59, row 30 + (int)(0.52 × 29) = 45 is selected.
            double relative = (double)(eapp.ActiveCell.Row - firstRow) / (lastRow - firstRow); // Position within the screen (0~1)

            // Scroll by one display page
            _app.ActiveWindow.LargeScroll(1);

            // Place via mathematical calculation
            firstRow = eapp.ActiveWindow.VisibleRange.Row;
            lastRow = firstRow + eapp.ActiveWindow.VisibleRange.Rows.Count - 1;
            int newRow = firstRow + (int)(relative * (lastRow - firstRow));
            eapp.Cells[newRow, eapp.ActiveCell.Column].Select();

        }

        /// <summary>
        /// Same as PageDownLikeExcel, except the second LargeScroll argument scrolls up one page.
        /// </summary>
        private void PageUpLikeExcel()
        {
            // Same as pressing PageUp
            Excel.Application eapp = Globals.ThisAddIn.Application;
            // Keep the relative position of the current cell
            int firstRow = eapp.ActiveWindow.VisibleRange.Row;                          // Top row currently displayed
            int lastRow = firstRow + eapp.ActiveWindow.VisibleRange.Rows.Count - 1; // Bottom row currently displayed
            double relative = (double)(eapp.ActiveCell.Row - firstRow) / (lastRow - firstRow); // Position within the screen (0~1)

            // Scroll by one display page
            _app.ActiveWindow.LargeScroll(Type.Missing, 1);

            // Place via mathematical calculation
            firstRow = eapp.ActiveWindow.VisibleRange.Row;
            lastRow = firstRow + eapp.ActiveWindow.VisibleRange.Rows.Count - 1;
            int newRow = firstRow + (int)(relative * (lastRow - firstRow));
            eapp.Cells[newRow, eapp.ActiveCell.Column].Select();

        }

        private void rtbFormula_KeyPress(object sender, KeyPressEventArgs e)
        {

            // The state before each keystroke is captured here, and TextChanged pushes it when the
            // key changes the text. Capture is skipped while point mode is writing.
            if (_isPointEditUpdatingText == false)
                this._currentState = this.CaptureState();
            if (e.KeyChar != ':')
            {
                return;
            }

            int caret = rtbFormula.SelectionStart;
            string txt = rtbFormula.Text;

            Match hit = null;

            // Only a reference ending exactly at the caret counts. Typing ':' after B2 in =SUM(B2
            // gives =SUM(B2:B2 with the caret at the end, a complete range ready to edit.
            foreach (Match m in RefRegex.Matches(txt))
            {
                if (m.Index + m.Length == caret)
                {
                    hit = m;
                    break;
                }
            }

            if (hit != null)
            {
                string end = hit.Value;

                rtbFormula.SelectionStart = caret;
                rtbFormula.SelectionLength = 0;
                rtbFormula.SelectedText = ":" + end;
                e.Handled = true;      // Prevent double input of ':'
            }
        }

        private void HandleF4Toggle()
        {
            // Guards against re-entry. The flag also makes TextChanged and ApplyColorKeepCaret
            // stand aside while the replacements are written.
            if (_isChangedByF4 == true) return;
            string txt = rtbFormula.Text;
            if (string.IsNullOrEmpty(txt))
                return;
            _isChangedByF4 = true;
            int caret = rtbFormula.SelectionStart;
            int selLen = rtbFormula.SelectionLength;

            // With a live point token, F4 works on the token instead of the caret. When the token
            // holds a sheet qualifier, only the part after the last '!' is used, so letters in the
            // sheet name are never toggled. For 'Data'!A1:B2 starting at 5 with length 12, the '!'
            // sits at 11. That gives caret 12 and selLen 5, which covers A1:B2.
            if (this._hasActivePointToken && this._pointTokenStart != -1)
            {
                bool found = false;

                for (int i = this._pointTokenStart + this._pointTokenLength - 1; i >= this._pointTokenStart; i--)
                {

                    if (this.rtbFormula.Text.Substring(i, 1) == "!")
                    {
                        found = true;
                        caret = i + 1;
                        selLen = this._pointTokenLength - (caret - _pointTokenStart);
                        break;
                    }
                }

                if (!found)
                {
                    caret = this._pointTokenStart;
                    selLen = this._pointTokenLength;
                }
            }

            // Find all cell references that intersect the current selection (caret to caret+SelectionLength)
            int selStart = caret;
            int selEnd = caret + selLen;

            var hits = new List<Match>();
            foreach (Match m in RefRegex.Matches(txt))
            {
                int refStart = m.Index;
                int refEnd = m.Index + m.Length;

                // A reference is collected when the selection's start or end lies inside it or
                // touches either edge. A reference wholly between the two ends, like B1 in a
                // selection of A1+B1+C1, is not collected.
                bool caretInside = selStart >= refStart && selStart <= refEnd;
                bool selInside = selEnd >= refStart && selEnd <= refEnd;

                if (caretInside || selInside)
                    hits.Add(m);
            }

            // If not found, cancel
            if (hits.Count == 0) { _isChangedByF4 = false; return; }

            // Matches come from the text before any replacement, so each later replacement is
            // shifted by the growth so far. Turning A1 into $A$1 adds 2, so a B2 matched at 3 is
            // written at 5.
            int incremental = 0; // Total offset
            for (int i = 0; i < hits.Count; i++)
            {
                bool shiftFollowing = false;
                int prestart = incremental;
                int delta = this.ToggleSingleReference(hits[i], incremental, i);
                incremental += delta;

                // prestart maps an entry's current start back into pre-edit positions, so it can
                // be compared with the match index. The entry containing the match grows by the
                // same delta and re-reads its text, and entries after it in the list shift by the
                // delta.
                foreach (AddressInfo item in this._addressInfos)
                {
                    if (shiftFollowing == true)
                    {
                        item.start += delta;
                    }

                    if (item.start - prestart <= hits[i].Index && hits[i].Index <= item.start - prestart + item.length)
                    {
                        item.length += delta;
                        item.address = rtbFormula.Text.Substring(item.start, item.length); // Store the new address of the updated item
                        shiftFollowing = true;
                    }
                }
            }

            // Restore selection: keep the entire updated reference selected
            if (_hasActivePointToken && _pointTokenStart != -1)
            {
                this._pointTokenLength += incremental;
                rtbFormula.Select(this._pointTokenStart + this._pointTokenLength, 0);
            }
            else
            {
                rtbFormula.Select(hits[0].Index, (hits[hits.Count - 1].Index + hits[hits.Count - 1].Length) - hits[0].Index + incremental);
            }

            // Marking the new text as already parsed keeps the patched _addressInfos instead of a
            // fresh parse on the next lookup or colour pass.
            this.lastRebuildFormula = rtbFormula.Text;
            this._Formula = rtbFormula.Text;

            _isChangedByF4 = false;
        }


        /// <summary>
        /// Returns the change in length, or 0 when the text is unchanged and nothing is written.
        /// incremental turns the pre-edit match index into the current position.
        /// </summary>
        private int ToggleSingleReference(Match hit, int incremental, int hitIndex)
        {
            string oldText = hit.Value;
            string newText = ToggleAbsoluteReference(oldText, hitIndex);
            if (newText == oldText) return 0;

            rtbFormula.SelectionStart = hit.Index + incremental;
            rtbFormula.SelectionLength = hit.Length;
            Color color = rtbFormula.SelectionColor;
            rtbFormula.SelectedText = newText;
            // The new text keeps the old reference's colour
            rtbFormula.Select(hit.Index + incremental, newText.Length);
            rtbFormula.SelectionColor = color;

            return newText.Length - oldText.Length;

        }

        private string ToggleAbsoluteReference(string refText, int hitIndex)
        {
            // Format: [$]Col[$]Row
            var colrow = Regex.Match(refText,
                                     @"^(\$?)([A-Za-z]{1,3})(\$?)(\d+)$");
            // Anything but a single [$]column[$]row reference comes back unchanged, and then
            // nothing is written.
            if (!colrow.Success) return refText;

            bool colAbs = colrow.Groups[1].Value == "$";
            string col = colrow.Groups[2].Value;
            bool rowAbs = colrow.Groups[3].Value == "$";
            string row = colrow.Groups[4].Value;

            // The first reference of a press picks the next step of the cycle A1 → $A$1 → A$1 →
            // $A1 → A1 and records it in lasttogglegroup. Later references in the same press take
            // that state instead of stepping from their own, so all end alike: $A$1:B2 becomes
            // A$1:B$2.
            if (hitIndex == 0) // New selection (reset lasttogglegroup)
            {
                if (!colAbs && !rowAbs)
                {
                    colAbs = true;
                    rowAbs = true;
                    this.lasttogglegroup = 1;
                }                    // A1 → $A$1
                else if (colAbs && rowAbs)
                {
                    colAbs = false;
                    rowAbs = true;
                    this.lasttogglegroup = 2;
                } // $A$1 → A$1
                else if (!colAbs && rowAbs)
                {
                    colAbs = true;
                    rowAbs = false;
                    this.lasttogglegroup = 3;
                } // A$1 → $A1
                else if (colAbs && !rowAbs)
                {
                    colAbs = false;
                    rowAbs = false;
                    this.lasttogglegroup = 4;
                } // $A1 → A1
            }
            else
            {
                switch (lasttogglegroup)
                {
                    case 1:
                        colAbs = true;
                        rowAbs = true;
                        break;
                    case 2:
                        colAbs = false;
                        rowAbs = true;
                        break;
                    case 3:
                        colAbs = true;
                        rowAbs = false;
                        break;
                    case 4:
                        colAbs = false;
                        rowAbs = false;
                        break;
                }
            }

            string colPart = (colAbs ? "$" : "") + col;
            string rowPart = (rowAbs ? "$" : "") + row;

            return colPart + rowPart;
        }

        public void InsertCurrentCell()
        {
            // A live token means the arrow keys are already writing a reference, so nothing is
            // inserted.
            if (_hasActivePointToken && this._pointTokenStart != -1)
            {
                return; // Tokens already exist
            }

            {
                if (_app == null)
                {
                    _app = Globals.ThisAddIn.Application;
                }
                Excel.Range sel = _app.Selection as Excel.Range;
                if (sel == null)
                    return;

                // The top-left cell only confirms that the selection is a range. The inserted
                // reference covers the whole selection.
                Excel.Range firstCell = sel.Cells[1, 1] as Excel.Range;
                if (firstCell == null)
                    return;
            }

            {
                string text = MakeReferenceTextForSelection(_app.Selection);
                InsertTextAtCaret(text);
            }


            rtbFormula.Focus();
        }

        private void btnInsertCurrentCell_Click(object sender, EventArgs e)
        {
            this.InsertCurrentCell();
        }

        private string MakeReferenceTextForSelection(Excel.Range sel)
        {
            Excel.Worksheet sheet = sel.Worksheet;
            Excel.Worksheet base_sheet = _targetCell.Worksheet;

            string display = "";
            string name = "";
            try
            {
                name = sel.Name?.Name ?? "";
            }
            catch
            {
                // Do not treat as name if it fails for some reason
            }
            // A defined name covering the selection wins over the address.
            if (!string.IsNullOrEmpty(name))
            {
                display = name;
            }
            else
            {
                string address = sel.get_AddressLocal(false, false, Excel.XlReferenceStyle.xlA1,
                                                      Type.Missing, Type.Missing);

                if (sheet.Name == base_sheet.Name)
                {
                    display = address;
                }
                else
                {
                    string escapedSheetName = sheet.Name;
                    escapedSheetName = escapedSheetName.Replace("'", "''");

                    display = "'" + escapedSheetName + "'!" + address;
                }
            }

            return display;
        }

        private void InsertTextAtCaret(string text)
        {
            // A token under the caret, or just before it, is replaced rather than extended. With
            // the caret after A1 in =A1+, inserting B2 gives =B2+. Without such a token, the
            // selected text is replaced, or the text is inserted at the caret.
            AddressInfo best = this.getBestMatchAddress(this.rtbFormula.SelectionStart);
            int start = 0;
            int lenoriginal = 0;

            if (best != null)
            {
                start = best.start;
                lenoriginal = best.length;
            }
            else
            {
                start = rtbFormula.SelectionStart;
                lenoriginal = rtbFormula.SelectionLength;

            }
            rtbFormula.Select(start, lenoriginal);
            rtbFormula.SelectedText = text;

            rtbFormula.SelectionStart = start + text.Length;
            rtbFormula.Select(start + text.Length, 0);

        }

        private void btnCheckFormula_Click(object sender, EventArgs e)
        {
            string raw = rtbFormula.Text.Trim();
            if (string.IsNullOrEmpty(raw))
            {
                this.lblPreviewResult.Text = "(formula is empty)";
                lblPreviewResult.ForeColor = Color.Red;
                rtbFormula.Focus();
                return;
            }

            // Text without a leading '=' is still previewed as a formula.
            if (!raw.StartsWith("="))
                raw = "=" + raw;

            object result;
            string error;

            if (TryEvaluate(raw, out result, out error))
            {
                string display = FormatResult(result);
                lblPreviewResult.Text = display;
                lblPreviewResult.ForeColor = Color.DarkGreen;
            }
            else
            {
                this.lblPreviewResult.Text = "Error: " + error;
                lblPreviewResult.ForeColor = Color.Red;
            }

            rtbFormula.Focus(); // After the check, return the focus to the formula input window so the use of shortcuts like ALT + 0 is more intuitive.

        }

        private bool TryEvaluate(string formula, out object result, out string errorMessage)
        {
            result = null;
            errorMessage = null;

            try
            {
                if (_app == null)
                {
                    _app = Globals.ThisAddIn.Application;
                }

                // Plain references belong to the edited cell's sheet, whichever sheet is active.
                object rawResult = _targetCell.Worksheet.Evaluate(formula);

                // If it's a Range, fetch the underlying value
                if (rawResult is Excel.Range r)
                {
                    try
                    {
                        rawResult = r.Value2;
                    }
                    catch
                    {
                        // ignore 
                    }
                }

                // Normalize to individual values
                rawResult = ExcelConstants.NormalizeValue(rawResult);

                string s = rawResult as string;
                // FormulaEdit treats these, including N/A, as errors. See https://learn.microsoft.com/ja-jp/office/client-developer/excel/excel-xlcellerror-enumeration-excel
                if (s != null && s.StartsWith("#"))
                {
                    errorMessage = s;
                    return false;
                }

                result = rawResult;
                return true;
            }
            catch (COMException ex)
            {
                errorMessage = ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }


        private string FormatResult(object result)
        {
            if (result == null || result == DBNull.Value)
                return "(null)";

            return Convert.ToString(result);
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            this.SaveFormula();
        }

        private void SaveFormula()
        {
            if (_targetCell == null)
            {
                MessageBox.Show("Target cell is not set.", "Formula Editor");
                return;
            }

            string raw = rtbFormula.Text;

            try
            {
                // Excel rejects invalid formula text with an exception. The message is shown, and
                // the form stays open so the formula can be corrected.
                _targetCell.Formula = raw;
                this._originalFormula = rtbFormula.Text; // On save, fix the original formula to the saved value and clear modification flags.
                // Marks the save, so the close-time restore leaves the new formula in place.
                _isSaved = true;
                this.FocusTargetCell();
                DialogResult = DialogResult.OK;
                Close();

            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to set formula:\r\n" + ex.Message, "Formula Editor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        private void btnCancel_Click(object sender, EventArgs e)
        {
            RestoreCellContent();
            this.FocusTargetCell();
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void FormulaEditForm_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape: restore the cell and close the form

            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                // Set before anything else, so timers and colouring stop while the cell is
                // restored and the form closes.
                _isClosing = true;
                this.ToggleRangeSelectionMode(false);
                _hasActivePointToken = false;
                RestoreCellContent();
                this.FocusTargetCell();
                this.Close();
            }
        }

        public void SetUpPrecedentList(Excel.Range sel)
        {
            if (sel == null) return;

            // Keep a copy of the original formula as a backup
            if (string.IsNullOrEmpty(_Formula))
                _Formula = rtbFormula.Text ?? string.Empty;

            // Reconstruct the node structure from formula
            RebuildFormulaTree();
        }

        // Function to reconstruct tree structure based on current formula text --------------

        private void RebuildFormulaTree()
        {

            if (_isRebuilding) return;

            if (this._addressInfos == null)
                this._addressInfos = new List<AddressInfo>();
            this._addressInfos.Clear(); // Initialize _addressInfos
            this.current = 0;
            // Parsing reads _Formula, not the box, so callers set _Formula = rtbFormula.Text
            // first. Starts and lengths in _addressInfos are offsets into that string.
            this.end = this._Formula.Length;
            try
            {
                // A parse failure is swallowed, and _addressInfos keeps whatever entries were
                // registered before it.
                this.CreateNodesForExpression(this._Formula, 0, 1);
            }
            catch (Exception)
            {
            }

            // Recording the box text lets ColorizeFormulaSyntax and the match lookups skip a
            // rebuild until the text changes again.
            this.lastRebuildFormula = this.rtbFormula.Text;
            this._isRebuilding = false;

            if (this._isClosing == true) return;

            // Each rebuild schedules an arrow refresh, unless the form is closing.
            this._arrowDirty = true;
            this._arrowTimer.Stop();
            this._arrowTimer.Start(); // Timer to update arrows
        }
        private void CreateNodesForExpression(string formula, int start, int depth)
        {
            while (this.current < this.end)
            {
                char ch = formula[this.current];   // Character at the current position

                // Whitespace only closes the token in progress, so "A1 B1" yields two entries.
                if (char.IsWhiteSpace(ch)) // Whitespace ends the current item
                {
                    ItemAddCheck(formula, depth);
                    this.current++; // Simply skip
                    continue;
                }

                // A quoted sheet name is skipped as a whole, with '' read as an escaped quote, so
                // spaces, commas or operators inside it do not split the token. nStart stays at
                // the opening quote. The name, the '!' and the address after it then accumulate in
                // the default branch into one entry, such as 'My Sheet'!A1. The quoted part itself
                // gets no depth colour here.
                if (ch == '\'')
                {
                    int tokenStart = this.nStart = this.current;
                    this.current++;
                    while (this.current < this.end)
                    {
                        if (formula[this.current] == '\'')
                        {
                            // if ('') is used, '' to escape
                            if (this.current + 1 < this.end && formula[this.current + 1] == '\'')
                            {
                                this.current += 2;
                                continue;
                            }
                            else
                            {
                                this.current++;
                                break;
                            }
                        }
                        this.current++;
                    }
                }
                else
                {

                    // A string literal becomes its own entry at once, quotes included, and ""
                    // inside it is an escaped quote. An unterminated literal runs to the end of
                    // the text.
                    if (ch == '"')
                    {
                        int tokenStart = this.current;
                        int i = this.current + 1;
                        while (i < this.end)
                        {
                            if (formula[i] == '"')
                            {
                                if (i + 1 < this.end && formula[i + 1] == '"')
                                {
                                    i += 2;
                                    continue;
                                }
                                else
                                {
                                    i++;
                                    break;
                                }
                            }
                            i++;
                        }
                        this.AddLeafNode(formula, tokenStart, (i - tokenStart), depth);
                        this.current = i;
                    }
                    else
                    {
                        switch (ch)
                        {
                            case '+':
                            case '-':
                            case '*':
                            case '/':
                            case '^':
                            case '=':
                            case '<':
                            case '>':
                            case '&':
                            case '%':
                                this.ItemAddCheck(formula, depth);
                                // Combine ">" ">=" "<" "<=" "<>"
                                int len = 1; // length to advance
                                // Only a following '=' or '>' joins '<' or '>' into one operator,
                                // so "<=", ">=" and "<>" advance by 2. Every other operator
                                // advances by 1.
                                if (this.current + 1 < this.end)
                                {
                                    char next = formula[this.current + 1];
                                    if ((ch == '<' || ch == '>') && (next == '=' || next == '>'))
                                    {
                                        len = 2;
                                    }
                                    else if (ch == '<' && next == '>')
                                    {
                                        len = 2;
                                    }
                                }
                                // Remember the operator text
                                this.pendingOperator += formula.Substring(this.current, len);
                                this.current += len;
                                break;

                            case ',':
                                // Arguments (and the delimiter itself is not colored)
                                this.ItemAddCheck(formula, depth);
                                this.current++;
                                break;

                            case '(':
                                {
                                    // '(' takes the colour for its own depth, (depth + 4) mod the
                                    // palette size, and the inner call runs at depth + 1. There
                                    // ')' uses (depth + 1) + 3, which is the same index, so both
                                    // brackets of a pair match. With six colours, a pair at depth
                                    // 1 gets index 5 on both sides.
                                    Color openColor = this.ParenColors[(depth + 4) % this.ParenColors.Length];

                                    this.ApplyColorKeepCaret(openColor, this.current, 1);

                                    // nStart is dropped here, not flushed. A function name just
                                    // before '(' keeps its colour but is never added to
                                    // _addressInfos, so only operands become entries.
                                    this.nStart = -1;
                                    this.current++;
                                    // The inner call returns while current still points at the
                                    // closing ')', and the increment below steps over it. With no
                                    // matching ')', the inner call runs to the end of the text,
                                    // and the increment moves current one past end, which ends
                                    // this loop as well.
                                    this.CreateNodesForExpression(formula, this.current, depth + 1);
                                    // at ')', return to this level
                                    this.current++;
                                    break;
                                }
                            // A ')' at depth 1 has no '(' to return to, so it ends the whole
                            // parse. Tokens after a stray closing bracket are neither coloured nor
                            // registered.
                            case ')':
                                {
                                    Color closeColor = this.ParenColors[(depth + 3) % this.ParenColors.Length];

                                    rtbFormula.Select(this.current, 1);
                                    rtbFormula.SelectionColor = closeColor;

                                    this.ItemAddCheck(formula, depth);
                                    return;
                                }
                            default:
                                // others: continue grouping unknown tokens
                                if (this.nStart == -1)
                                    this.nStart = this.current;

                                Color tokenColor = this.ParenColors[(depth + 4) % this.ParenColors.Length];

                                this.ApplyColorKeepCaret(tokenColor, this.current, 1);

                                this.current++;

                                // This flush keeps a token that runs to the end of the text, as B2
                                // in "=A1+B2". No operator, comma or bracket follows to close it.
                                if (this.current == this.end)
                                {
                                    // if left at end
                                    if (this.nStart > -1)
                                        this.ItemAddCheck(formula, depth);
                                }

                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Closes the token running from nStart to just before current. For example, nStart 1 and
        /// current 3 in "=A1+" registers "A1".
        /// </summary>
        private void ItemAddCheck(string formula, int depth)
        {
            if (this.nStart > -1)
            {
                this.AddLeafNode(formula, this.nStart, (this.current - this.nStart), depth);
                this.nStart = -1;
            }
        }

        private void AddLeafNode(string formula, int start, int length, int depth)
        {
            // Negative lengths become 0, and empty tokens are dropped. Every leaf is registered,
            // not only cell references: numbers, string literals, names and sheet-qualified
            // references alike.
            length = Math.Max(length, 0);
            if (length == 0) return;     // If there's nothing, end       

            string content = formula.Substring(start, length);

            this._addressInfos.Add(new AddressInfo { start = start, length = length, address = content });

            Color leafColor = this.ParenColors[(depth + 4) % this.ParenColors.Length];
            ApplyColorKeepCaret(leafColor, start, length);


        }

        private bool IsAddressLikeToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                return false;

            // Remove the "Sheet1!" prefix at the beginning
            string t = token.Trim();
            // Only the part after the first '!' is tested, so Sheet1!$A$1:B2 tests $A$1:B2. A
            // token ending in '!' is tested whole and fails. Names, whole columns such as A:A, and
            // R1C1 text do not match.
            int bang = t.IndexOf('!');
            if (bang >= 0 && bang < t.Length - 1)
            {
                t = t.Substring(bang + 1).Trim();
            }

            // Match $A$1(:$A$2) or A1(:A2), etc.
            return AddrRegex.IsMatch(t);
        }

        /// <summary>
        /// start and length index into rtbFormula.Text as it was parsed. address is the text at
        /// registration, and the lookups check it against the box before use.
        /// </summary>
        private class AddressInfo
        {
            public int start;
            public int length;
            public string address;
        }
        private void ActiveWorkbook_SheetSelectionChange(object Sh, Excel.Range Target)
        {

            // Ignore selection changes once the form is closed or hidden
            if (this.IsDisposed || !this.Visible)
            {
                return;
            }

            // Selections made by HandlePointModeArrow are written there already, and going back
            // to the edited cell writes none.
            if (_isArrowMoving == true) // Processed by HandlePointModeArrow as well
            {
                return;
            }

            if (!_isPointMode)
                return;

            if (_isHandlingSelectionChange)
                return;

            // Guards against re-entry while the token is being rewritten.
            _isHandlingSelectionChange = true;


            UpdatePointTokenWithRange(Target);
            // The next arrow moves on from the selected cell.
            _currentPointRange = Target;
            _pointAnchorRange = this.newActive = Target.Cells[1, 1] as Excel.Range;


            _isHandlingSelectionChange = false;
        }
        private void rtbFormula_TextChanged(object sender, EventArgs e)
        {

            // Only allow Text changed when Text has actually changed
            if (this._lastChangedText == this.rtbFormula.Text)
            {
                return;
            }

            this._lastChangedText = this.rtbFormula.Text;

            if (this.isOpening == true) return;
            if (this._isClosing == true) return;

            if ((this._lastUndoText == null) || (this._lastUndoText.Equals(this._lastChangedText)==false))
            {
                // The state captured before the change is pushed, and the new state becomes
                // current. A new edit also empties the redo stack.
                if (this._skipNextUndoRecord == false)
                {
                    this._undoStack.Push(this._currentState);
                    this._redoStack.Clear();
                    this._lastUndoText = this._currentState.Rtf;
                    this._currentState = this.CaptureState();
                }
            }

            // Do not do Coloring, address collection, or arrow processing here (to prevent Lag)
            if (_isChangedByF4) return;
            if (_isPointEditUpdatingText) return;

            // A user edit in point mode invalidates the token's stored span, so the token is
            // dropped and the next arrow inserts a fresh reference.
            if (this._isPointMode == true)
            {
                _hasActivePointToken = false;
                _pointTokenStart = -1;
                _pointTokenLength = 0;
                _pointAnchorRange = null;
                _currentPointRange = null;
            }

            _colorDirty = true;
            _colorTimer.Stop();
            _colorTimer.Start();                // Calm down for about 50 ms
        }

        private void btnHelp_Click(object sender, EventArgs e)
        {
            MessageBox.Show(
                "• Arrow Select Mode (F2):\r\n  Use arrow keys to insert cell references from the worksheet.\r\n\r\n• F4:\r\n  Cycles reference style (A1 → $A$1 → A$1 → $A1).\r\n\r\n[How to trace cells while editing]\r\n• Ctrl + Click, Ctrl + Space : jump to the selected cell(s) • Alt + Left/Right : jump to the previous/next refereced value/cell• Alt + 0:\r\n  Jump back to the original target cell being edited.\r\n\r\n",
                "Formula Edit - Help");
        }


        // Saved borders of the edited cell
        private Dictionary<Excel.XlBordersIndex, (Excel.XlBorderWeight w, Excel.XlLineStyle s, int c)> _savedBorders;
        private bool _highlightApplied = false;

        // Edges that indicate “being edited”
        private readonly Excel.XlBordersIndex[] _edgeIndices = new[]
        {
            Excel.XlBordersIndex.xlEdgeLeft, Excel.XlBordersIndex.xlEdgeRight,
            Excel.XlBordersIndex.xlEdgeTop, Excel.XlBordersIndex.xlEdgeBottom
        };

        private void ApplyCellHighlight()
        {
            if (_targetCell == null) return;
            try
            {
                var b = _targetCell.Borders;

                // 1) Save the current borders (restored later)
                _savedBorders = new Dictionary<Excel.XlBordersIndex, (Excel.XlBorderWeight, Excel.XlLineStyle, int)>();
                // Only the four outer edges are saved and painted. The colour is kept as Excel's
                // integer colour value.
                foreach (var idx in _edgeIndices)
                {
                    var lb = b[idx];
                    _savedBorders.Add(idx, (
                        (Excel.XlBorderWeight)lb.Weight,      // Force conversion for late binding object
                        (Excel.XlLineStyle)lb.LineStyle,
                        (int)lb.Color                    // Excel color integer (BGR)
                    ));
                }

                // 2) Thick border in orange
                foreach (var idx in _edgeIndices)
                {
                    var lb = b[idx];
                    lb.LineStyle = Excel.XlLineStyle.xlContinuous;
                    lb.Weight = Excel.XlBorderWeight.xlThick;
                    lb.Color = ColorTranslator.ToOle(System.Drawing.Color.Orange);
                }

                _highlightApplied = true;
            }
            catch { /* Ignore even in locked sheets / protected states */ }
        }

        private void RestoreCellHighlight()
        {
            if (_targetCell == null || !_highlightApplied || _savedBorders == null) return;
            try
            {
                var b = _targetCell.Borders;
                foreach (var idx in _edgeIndices)
                {
                    if (_savedBorders.TryGetValue(idx, out var s))
                    {
                        var lb = b[idx];
                        // LineStyle is written first. Weight and colour are written only for edges
                        // that had a line.
                        lb.LineStyle = s.s;
                        if (s.s != Excel.XlLineStyle.xlLineStyleNone)
                        {
                            lb.Weight = s.w;
                            lb.Color = s.c;
                        }
                        // TintAndShade Not writable. If needed, re-setting LineStyle tends to reset it internally.
                    }
                }
            }
            catch { /* Ignore */ }
            finally
            {
                // Clearing in the finally makes a second call do nothing.
                _highlightApplied = false;
                _savedBorders = null;
            }
        }
    }
}
