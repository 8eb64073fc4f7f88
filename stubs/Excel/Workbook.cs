// Stand-in for Excel's Workbook and Worksheet: wrappers over a ClosedXML workbook and its sheets,
// keeping the active sheet, each sheet's selection, and the arrows drawn on it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ClosedXML.Excel;
using Excel = Microsoft.Office.Interop.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void WorkbookEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);

    public class Workbook
    {
        private readonly List<Worksheet> _sheets;

        internal Workbook(Application app, XLWorkbook xl, string name)
        {
            Application = app;
            Xl = xl;
            Name = name;
            _sheets = xl.Worksheets.Select(s => new Worksheet(this, s)).ToList();
            // The first sheet becomes active here, whatever sheet was active when the file was
            // saved; Excel opens on the saved one.
            ActiveSheet = _sheets[0];
            Worksheets = new Sheets(_sheets);
        }

        public event WorkbookEvents_SheetSelectionChangeEventHandler SheetSelectionChange;

        public Application Application { get; }
        public XLWorkbook Xl { get; }
        public string Name { get; }
        public Sheets Worksheets { get; }
        public Worksheet ActiveSheet { get; internal set; }

        internal void RaiseSheetSelectionChange(Worksheet sheet, Range target)
        {
            SheetSelectionChange?.Invoke(sheet, target);
        }

        internal Worksheet FindSheet(string name) =>
            _sheets.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        internal Worksheet SheetOf(IXLWorksheet xl) => _sheets.Find(s => s.Xl == xl);

        /// <summary>The range a defined name refers to (the sheet's own names first), or null.</summary>
        internal Range FindName(string name, Worksheet scope)
        {
            var named = scope.Xl.NamedRanges.FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase))
                        ?? Xl.NamedRanges.FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
            var target = named?.Ranges.FirstOrDefault();
            if (target == null)
                return null;
            var a = target.RangeAddress;
            return new Range(SheetOf(target.Worksheet), a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber,
                             a.LastAddress.RowNumber, a.LastAddress.ColumnNumber);
        }

        /// <summary>Every defined name whose single range is exactly the given range.</summary>
        internal string NameOf(Range range)
        {
            foreach (var named in range.Worksheet.Xl.NamedRanges.Concat(Xl.NamedRanges))
            {
                if (named.Ranges.Count() != 1)
                    continue;
                var target = FindName(named.Name, range.Worksheet);
                if (target != null && target.SameAs(range))
                    return named.Name;
            }
            return null;
        }
    }

    public class Sheets : IEnumerable<Worksheet>
    {
        private readonly List<Worksheet> _sheets;

        internal Sheets(List<Worksheet> sheets) { _sheets = sheets; }

        public int Count => _sheets.Count;

        /// <summary>By 1-based position or by name; an unknown one throws as Excel does.</summary>
        public Worksheet this[object Index]
        {
            get
            {
                if (Index is string name)
                    return _sheets.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                           ?? throw new COMException("Subscript out of range", unchecked((int)0x8002000B));
                int i = Convert.ToInt32(Index);
                if (i < 1 || i > _sheets.Count)
                    throw new COMException("Subscript out of range", unchecked((int)0x8002000B));
                return _sheets[i - 1];
            }
        }

        public IEnumerator<Worksheet> GetEnumerator() => _sheets.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface _Worksheet
    {
        void Select(object Replace = null);
        void Activate();
    }

    public class Worksheet : _Worksheet
    {
        internal Worksheet(Workbook parent, IXLWorksheet xl)
        {
            Parent = parent;
            Xl = xl;
            // Each sheet starts with A1 selected, not the selection saved in the file, which Excel
            // restores.
            Selection = ActiveCell = new Range(this, 1, 1, 1, 1);
            Range = new ParameterizedProperty<Range>((a, b) => get_Range(a, b));
        }

        public IXLWorksheet Xl { get; }
        public Workbook Parent { get; }
        public Application Application => Parent.Application;
        public string Name => Xl.Name;
        public int Index => Xl.Position;

        /// <summary>This sheet's selection and active cell, kept while another sheet is active.</summary>
        public Range Selection { get; internal set; }
        public Range ActiveCell { get; internal set; }

        /// <summary>Arrows drawn from cells of this sheet: the source cell's address to its arrows.</summary>
        public Dictionary<string, List<List<Range>>> PrecedentArrows { get; } = new Dictionary<string, List<List<Range>>>();
        public Dictionary<string, List<List<Range>>> DependentArrows { get; } = new Dictionary<string, List<List<Range>>>();

        public Range Cells => new Range(this, 1, 1, Excel.Range.MaxRows, Excel.Range.MaxColumns);

        public ParameterizedProperty<Range> Range { get; }

        /// <summary>A1 text (or a defined name), or the rectangle spanning two ranges.</summary>
        public Range get_Range(object Cell1, object Cell2 = null)
        {
            Range first = Cell1 as Range ?? Application.ResolveReference(Convert.ToString(Cell1), this)
                          ?? throw new COMException("Range failed", Excel.Range.ErrorHResult);
            if (Cell2 == null || Cell2 == Type.Missing)
                return first;
            Range second = Cell2 as Range ?? get_Range(Cell2);
            return new Range(this, Math.Min(first.Row, second.Row), Math.Min(first.Column, second.Column),
                             Math.Max(first.LastRow, second.LastRow), Math.Max(first.LastColumn, second.LastColumn));
        }

        public Range UsedRange
        {
            get
            {
                var used = Xl.RangeUsed();
                if (used == null)
                    return new Range(this, 1, 1, 1, 1);
                var a = used.RangeAddress;
                return new Range(this, a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber,
                                 a.LastAddress.RowNumber, a.LastAddress.ColumnNumber);
            }
        }

        public void Activate()
        {
            // No events fire here; Excel raises the sheet's Activate and the workbook's and
            // application's SheetActivate events.
            Parent.ActiveSheet = this;
            Application.ActiveWorkbook = Parent;
        }

        /// <summary>
        /// Replace is ignored here; in Excel, false adds the sheet to the selected sheets instead
        /// of replacing them.
        /// </summary>
        public void Select(object Replace = null) => Activate();

        public dynamic Evaluate(object Name) => Excel.Application.EvaluateOn(this, Name);

        public void ClearArrows()
        {
            PrecedentArrows.Clear();
            DependentArrows.Clear();
        }

        internal Range RangeOf(string a1)
        {
            var parts = a1.Replace("$", "").Split(':');
            var first = XLHelper_Parse(parts[0]);
            var last = parts.Length > 1 ? XLHelper_Parse(parts[1]) : first;
            return new Range(this, Math.Min(first.r, last.r), Math.Min(first.c, last.c),
                             Math.Max(first.r, last.r), Math.Max(first.c, last.c));
        }

        private static (int r, int c) XLHelper_Parse(string cell)
        {
            int digits = cell.IndexOfAny("0123456789".ToCharArray());
            return (int.Parse(cell.Substring(digits)), XLHelper.GetColumnNumberFromLetter(cell.Substring(0, digits)));
        }
    }

    /// <summary>Excel's parameterized properties (Range[a, b], Offset[r, c], End[dir]) as an indexer.</summary>
    public sealed class ParameterizedProperty<T>
    {
        private readonly Func<object, object, T> _get;

        internal ParameterizedProperty(Func<object, object, T> get) { _get = get; }

        public T this[object First, object Second = null] => _get(First, Second);
    }
}
