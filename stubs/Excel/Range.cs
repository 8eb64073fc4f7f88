// Stand-in for Excel's Range: a rectangle of cells on a stand-in Worksheet. Values, formulas,
// evaluation, R1C1 text and styles are read from and written to the ClosedXML sheet behind it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using ClosedXML.Excel;
using ClosedXML.Excel.CalcEngine;
using ClosedXML.Excel.CalcEngine.Exceptions;

namespace Microsoft.Office.Interop.Excel
{
    public class Range
    {
        public const int MaxRows = 1048576;
        public const int MaxColumns = 16384;
        /// <summary>0x800A03EC, the HRESULT Excel gives for a call it refuses.</summary>
        public const int ErrorHResult = unchecked((int)0x800A03EC);

        private enum CountBy { Cells, Rows, Columns }
        private readonly CountBy _countBy;

        internal Range(Worksheet sheet, int row, int column, int lastRow, int lastColumn)
            : this(sheet, row, column, lastRow, lastColumn, CountBy.Cells) { }

        private Range(Worksheet sheet, int row, int column, int lastRow, int lastColumn, CountBy countBy)
        {
            if (row < 1 || column < 1 || lastRow > MaxRows || lastColumn > MaxColumns)
                throw new COMException("Application-defined or object-defined error", ErrorHResult);
            Worksheet = sheet;
            Row = row;
            Column = column;
            LastRow = lastRow;
            LastColumn = lastColumn;
            _countBy = countBy;
            Offset = new ParameterizedProperty<Range>((r, c) =>
                new Range(Worksheet, Row + ToInt(r), Column + ToInt(c), LastRow + ToInt(r), LastColumn + ToInt(c)));
            End = new ParameterizedProperty<Range>((d, unused) => EndOf((XlDirection)Convert.ToInt32(d)));
        }

        public Worksheet Worksheet { get; }
        public Application Application => Worksheet.Application;
        public int Row { get; }
        public int Column { get; }
        internal int LastRow { get; }
        internal int LastColumn { get; }
        private int RowCount => LastRow - Row + 1;
        private int ColumnCount => LastColumn - Column + 1;

        public int Count => _countBy == CountBy.Rows ? RowCount
                          : _countBy == CountBy.Columns ? ColumnCount
                          : RowCount * ColumnCount;
        public Range Rows => new Range(Worksheet, Row, Column, LastRow, LastColumn, CountBy.Rows);
        public Range Columns => new Range(Worksheet, Row, Column, LastRow, LastColumn, CountBy.Columns);
        public Range Cells => new Range(Worksheet, Row, Column, LastRow, LastColumn);

        /// <summary>Cells[row, column] relative to the top-left cell, or Cells[n] counting across rows.</summary>
        public Range this[object RowIndex, object ColumnIndex = null]
        {
            get
            {
                int r, c;
                if (ColumnIndex == null || ColumnIndex == Type.Missing)
                {
                    int n = ToInt(RowIndex) - 1;
                    r = Row + n / ColumnCount;
                    c = Column + n % ColumnCount;
                }
                else
                {
                    r = Row + ToInt(RowIndex) - 1;
                    c = Column + ToInt(ColumnIndex) - 1;
                }
                return new Range(Worksheet, r, c, r, c);
            }
        }

        public ParameterizedProperty<Range> Offset { get; }
        public ParameterizedProperty<Range> End { get; }

        internal IEnumerable<IXLCell> XlCells()
        {
            for (int r = Row; r <= LastRow; r++)
                for (int c = Column; c <= LastColumn; c++)
                    yield return Worksheet.Xl.Cell(r, c);
        }

        private IXLCell First => Worksheet.Xl.Cell(Row, Column);

        internal bool SameAs(Range other) =>
            other.Worksheet == Worksheet && other.Row == Row && other.Column == Column &&
            other.LastRow == LastRow && other.LastColumn == LastColumn;

        internal bool Contains(Worksheet sheet, int row, int column) =>
            sheet == Worksheet && row >= Row && row <= LastRow && column >= Column && column <= LastColumn;

        // ---- addresses ----

        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null,
                                  XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1,
                                  object External = null, object RelativeTo = null)
        {
            bool rowAbs = Flag(RowAbsolute, true), colAbs = Flag(ColumnAbsolute, true);
            string text = CellText(Row, Column, rowAbs, colAbs, ReferenceStyle);
            if (LastRow != Row || LastColumn != Column)
                text += ":" + CellText(LastRow, LastColumn, rowAbs, colAbs, ReferenceStyle);
            if (!Flag(External, false))
                return text;
            string sheet = "[" + Worksheet.Parent.Name + "]" + Worksheet.Name;
            if (sheet.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_' && ch != '.' && ch != '[' && ch != ']'))
                sheet = "'" + sheet.Replace("'", "''") + "'";
            return sheet + "!" + text;
        }

        /// <summary>
        /// Same text as get_Address here; Excel gives it in the user's local notation, such as
        /// localized R1C1 letters.
        /// </summary>
        public string get_AddressLocal(object RowAbsolute = null, object ColumnAbsolute = null,
                                       XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1,
                                       object External = null, object RelativeTo = null) =>
            get_Address(RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo);

        /// <summary>
        /// R1C1 text is always absolute here, and RowAbsolute, ColumnAbsolute and RelativeTo are
        /// ignored for it; Excel writes R[n]C[n] for relative parts, counted from RelativeTo.
        /// </summary>
        private static string CellText(int r, int c, bool rowAbs, bool colAbs, XlReferenceStyle style) =>
            style == XlReferenceStyle.xlR1C1
                ? "R" + r + "C" + c
                : (colAbs ? "$" : "") + XLHelper.GetColumnLetterFromNumber(c, false) + (rowAbs ? "$" : "") + r;

        private static bool Flag(object value, bool missing) =>
            value == null || value == Type.Missing ? missing : Convert.ToBoolean(value);

        private static int ToInt(object value) => value == null || value == Type.Missing ? 0 : Convert.ToInt32(value);

        // ---- values and formulas ----

        /// <summary>Numbers as double, text, booleans, error values as Excel's Int32 codes; a block as a 1-based 2-D array.</summary>
        public object Value2
        {
            get
            {
                if (RowCount == 1 && ColumnCount == 1)
                    return CellValue(First);
                var values = Array.CreateInstance(typeof(object), new[] { RowCount, ColumnCount }, new[] { 1, 1 });
                for (int r = Row; r <= LastRow; r++)
                    for (int c = Column; c <= LastColumn; c++)
                        values.SetValue(CellValue(Worksheet.Xl.Cell(r, c)), r - Row + 1, c - Column + 1);
                return values;
            }
            set
            {
                foreach (var cell in XlCells())
                    SetContent(cell, value);
            }
        }

        /// <summary>The displayed text of the first cell.</summary>
        public object Text
        {
            get
            {
                object v = CellValue(First);
                switch (v)
                {
                    case null: return "";
                    case int code: return ErrorTexts.TryGetValue(code, out var t) ? t : "#VALUE!";
                    case bool b: return b ? "TRUE" : "FALSE";
                    case double d:
                        var format = First.Style.NumberFormat;
                        // Excel's Text also depends on the column width, which is not considered
                        // here.
                        if (format.NumberFormatId <= 0 && string.IsNullOrEmpty(format.Format))
                            return d.ToString("G10", CultureInfo.InvariantCulture);
                        return First.GetFormattedString();
                    default: return Convert.ToString(v, CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>The formula with '=' or, for a constant, its text; setting text that does not parse throws.</summary>
        public object Formula
        {
            // Reads the first cell only; for a larger range Excel gives a 2-D array of formulas.
            get => First.HasFormula ? "=" + First.FormulaA1 : ConstantText(First);
            set
            {
                // Every cell gets the same text here; Excel shifts the relative references for
                // each cell of a multi-cell range.
                foreach (var cell in XlCells())
                    SetContent(cell, value);
            }
        }

        /// <summary>
        /// Read-only and first-cell-only here; Excel's FormulaR1C1 can also be set.
        /// </summary>
        public object FormulaR1C1 => First.HasFormula ? "=" + First.FormulaR1C1 : ConstantText(First);

        public object HasFormula
        {
            get
            {
                var flags = XlCells().Select(c => c.HasFormula).Distinct().ToList();
                return flags.Count == 1 ? (object)flags[0] : null;
            }
        }

        /// <summary>The defined name that refers to exactly this range; throws when there is none, as Excel does.</summary>
        public dynamic Name
        {
            get
            {
                string name = Worksheet.Parent.NameOf(this);
                if (name == null)
                    throw new COMException("Application-defined or object-defined error", ErrorHResult);
                return new DefinedName(name);
            }
        }

        private static string ConstantText(IXLCell cell)
        {
            object v = CellValue(cell);
            if (v is bool b) return b ? "TRUE" : "FALSE";
            if (v is double d) return d.ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
        }

        internal static object CellValue(IXLCell cell)
        {
            try
            {
                if (!cell.HasFormula && cell.IsEmpty())
                    return null;
                return ToExcelValue(cell.Value);
            }
            catch (Exception ex)
            {
                return ErrorCodeOf(ex);
            }
        }

        private void SetContent(IXLCell cell, object value)
        {
            string text = value as string;
            if (text != null && text.StartsWith("="))
            {
                string formula = text.Substring(1);
                try
                {
                    if (formula.Trim().Length == 0)
                        throw new ExpressionParseException("The formula is empty.");
                    Worksheet.Xl.Evaluate(formula);
                }
                catch (ExpressionParseException ex)
                {
                    throw new COMException("There's a problem with this formula: " + ex.Message, ErrorHResult);
                }
                catch (Exception)
                {
                    // An evaluation error (#DIV/0! and the like) is a value, not a refusal.
                }
                cell.FormulaA1 = formula;
                return;
            }
            if (value == null || value == Type.Missing || text == "")
            {
                cell.Clear(XLClearOptions.Contents);
                return;
            }
            if (text != null)
            {
                // Only invariant-culture numbers and true/false text are converted; Excel also
                // turns date, time, percent and currency text into numbers.
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    cell.SetValue(d);
                else if (bool.TryParse(text, out bool b))
                    cell.SetValue(b);
                else
                    cell.SetValue(text);
            }
            else if (value is bool b)
                cell.SetValue(b);
            else
                cell.SetValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
        }

        internal static object ToExcelValue(object v)
        {
            switch (v)
            {
                case null: return null;
                case string s: return s;
                case bool b: return b;
                case DateTime t: return t.ToOADate();
                case TimeSpan span: return span.TotalDays;
                case IConvertible n: return n.ToDouble(CultureInfo.InvariantCulture);
                default: return v;
            }
        }

        /// <summary>Excel's error values, as the Int32 codes Value2 gives, and their text.</summary>
        internal static readonly Dictionary<int, string> ErrorTexts = new Dictionary<int, string>
        {
            { -2146826288, "#NULL!" }, { -2146826281, "#DIV/0!" }, { -2146826273, "#VALUE!" },
            { -2146826265, "#REF!" }, { -2146826259, "#NAME?" }, { -2146826252, "#NUM!" }, { -2146826246, "#N/A" },
        };

        /// <summary>The Excel error code for a ClosedXML evaluation failure.</summary>
        internal static int ErrorCodeOf(Exception ex)
        {
            switch (ex)
            {
                case NullValueException _: return -2146826288;
                case DivisionByZeroException _: return -2146826281;
                case CellReferenceException _: return -2146826265;
                case NameNotRecognizedException _: return -2146826259;
                case ExpressionParseException _: return -2146826259;
                case NumberException _: return -2146826252;
                case NoValueAvailableException _: return -2146826246;
                default: return -2146826273;
            }
        }

        // ---- selection and movement ----

        /// <summary>Makes this range the selection (its first cell the active cell) and raises SheetSelectionChange.</summary>
        public object Select()
        {
            // Activates the sheet first; Excel instead fails when a range on a sheet that is not
            // active is selected.
            Worksheet.Activate();
            Worksheet.Selection = this;
            Worksheet.ActiveCell = new Range(Worksheet, Row, Column, Row, Column);
            Worksheet.Parent.RaiseSheetSelectionChange(Worksheet, this);
            Application.RaiseSheetSelectionChange(Worksheet, this);
            return true;
        }

        /// <summary>Ctrl+Arrow: the end of the run of filled cells, the next filled cell, or the sheet's edge.</summary>
        private Range EndOf(XlDirection direction)
        {
            bool vertical = direction == XlDirection.xlDown || direction == XlDirection.xlUp;
            int step = direction == XlDirection.xlDown || direction == XlDirection.xlToRight ? 1 : -1;
            int pos = vertical ? Row : Column;
            int limit = step > 0 ? (vertical ? MaxRows : MaxColumns) : 1;
            var used = new HashSet<int>(vertical
                ? Worksheet.Xl.Column(Column).CellsUsed().Select(c => c.Address.RowNumber)
                : Worksheet.Xl.Row(Row).CellsUsed().Select(c => c.Address.ColumnNumber));

            if (pos != limit)
            {
                if (used.Contains(pos) && used.Contains(pos + step))
                {
                    while (pos != limit && used.Contains(pos + step))
                        pos += step;
                }
                else
                {
                    var ahead = used.Where(p => step > 0 ? p > pos : p < pos).ToList();
                    pos = ahead.Count == 0 ? limit : (step > 0 ? ahead.Min() : ahead.Max());
                }
            }
            return vertical ? new Range(Worksheet, pos, Column, pos, Column) : new Range(Worksheet, Row, pos, Row, pos);
        }

        // ---- arrows ----

        private string Key => CellText(Row, Column, true, true, XlReferenceStyle.xlA1);

        /// <summary>Arrows to the cells whose formulas refer to this cell, on every sheet of the book.</summary>
        public object ShowDependents(object Remove = null)
        {
            // Remove is ignored here; in Excel, True removes a level of dependent arrows, and each
            // call here replaces the cell's arrows where Excel adds a further level.
            var dependents = new List<Range>();
            foreach (Worksheet sheet in Worksheet.Parent.Worksheets)
                foreach (var cell in sheet.Xl.CellsUsed(c => c.HasFormula))
                    if (FormulaReferences.Of(cell.FormulaA1, sheet).Any(r => r.Contains(Worksheet, Row, Column)))
                        dependents.Add(new Range(sheet, cell.Address.RowNumber, cell.Address.ColumnNumber,
                                                 cell.Address.RowNumber, cell.Address.ColumnNumber));
            if (dependents.Count == 0)
                throw new COMException("Application-defined or object-defined error", ErrorHResult);
            Worksheet.DependentArrows[Key] = Arrows(dependents);
            return true;
        }

        /// <summary>Arrows to the ranges this cell's formula refers to.</summary>
        public object ShowPrecedents(object Remove = null)
        {
            // Remove is ignored here too.
            var precedents = First.HasFormula ? FormulaReferences.Of(First.FormulaA1, Worksheet) : new List<Range>();
            Worksheet.PrecedentArrows[Key] = Arrows(precedents);
            return true;
        }

        /// <summary>Each target on this sheet is an arrow of its own; those on other sheets are the links of one last arrow.</summary>
        private List<List<Range>> Arrows(List<Range> targets)
        {
            var arrows = targets.Where(t => t.Worksheet == Worksheet).Select(t => new List<Range> { t }).ToList();
            var external = targets.Where(t => t.Worksheet != Worksheet).ToList();
            if (external.Count > 0)
                arrows.Add(external);
            return arrows;
        }

        /// <summary>Selects the cell at the end of an arrow drawn from this cell; past the last arrow or link it throws.</summary>
        public object NavigateArrow(object TowardPrecedent = null, object ArrowNumber = null, object LinkNumber = null)
        {
            var all = Flag(TowardPrecedent, false) ? Worksheet.PrecedentArrows : Worksheet.DependentArrows;
            int arrow = ArrowNumber == null || ArrowNumber == Type.Missing ? 1 : ToInt(ArrowNumber);
            int link = LinkNumber == null || LinkNumber == Type.Missing ? 1 : ToInt(LinkNumber);
            if (!all.TryGetValue(Key, out var arrows) || arrow < 1 || arrow > arrows.Count ||
                link < 1 || link > arrows[arrow - 1].Count)
                throw new COMException("NavigateArrow method of Range class failed", ErrorHResult);
            var target = arrows[arrow - 1][link - 1];
            Application.Goto(target);
            return target;
        }

        // ---- formats ----

        public Borders Borders => new Borders(this);
        public Font Font => new Font(this);
        public Interior Interior => new Interior(this);
    }

    /// <summary>A defined name, as Range.Name gives it.</summary>
    public class DefinedName
    {
        /// <summary>
        /// A sheet-level name comes back without a sheet prefix here; Excel's Name.Name gives it as
        /// Sheet!Name.
        /// </summary>
        internal DefinedName(string name) { Name = name; }

        public string Name { get; }
    }
}
