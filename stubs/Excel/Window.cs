// Stand-in for Excel's Window: a view of VisibleRows x VisibleColumns cells from ScrollRow/ScrollColumn.
using System;

namespace Microsoft.Office.Interop.Excel
{
    public class Window
    {
        private readonly Application _app;
        private int _scrollRow = 1, _scrollColumn = 1;

        internal Window(Application app) { _app = app; }

        /// <summary>How many rows and columns the window shows; the host sets them from its grid.</summary>
        public int VisibleRows { get; set; } = 30;
        public int VisibleColumns { get; set; } = 12;

        public int ScrollRow { get => _scrollRow; set => _scrollRow = Clamp(value, Range.MaxRows); }
        public int ScrollColumn { get => _scrollColumn; set => _scrollColumn = Clamp(value, Range.MaxColumns); }
        /// <summary>
        /// Only a stored flag here; in Excel setting it freezes or unfreezes the window's panes.
        /// </summary>
        public bool FreezePanes { get; set; }
        public int SplitRow { get; set; }
        public int SplitColumn { get; set; }

        public Range VisibleRange
        {
            get
            {
                Worksheet ws = _app.ActiveSheet;
                return new Range(ws, ScrollRow, ScrollColumn,
                    Math.Min(Range.MaxRows, ScrollRow + VisibleRows - 1),
                    Math.Min(Range.MaxColumns, ScrollColumn + VisibleColumns - 1));
            }
        }

        public object SmallScroll(object Down = null, object Up = null, object ToRight = null, object ToLeft = null)
        {
            ScrollRow += Count(Down) - Count(Up);
            ScrollColumn += Count(ToRight) - Count(ToLeft);
            return null;
        }

        public object LargeScroll(object Down = null, object Up = null, object ToRight = null, object ToLeft = null)
        {
            ScrollRow += (Count(Down) - Count(Up)) * VisibleRows;
            ScrollColumn += (Count(ToRight) - Count(ToLeft)) * VisibleColumns;
            return null;
        }

        private static int Count(object n) => n == null || n == Type.Missing ? 0 : Convert.ToInt32(n);

        private static int Clamp(int v, int max) => Math.Max(1, Math.Min(max, v));
    }

    public class Dialog
    {
        /// <summary>How many times the dialog was asked for; it shows nothing here.</summary>
        public int ShowCount { get; private set; }

        public bool Show()
        {
            ShowCount++;
            // Always true here; Excel's Show returns false when the user cancels the dialog.
            return true;
        }
    }

    public class Dialogs
    {
        private readonly System.Collections.Generic.Dictionary<XlBuiltInDialog, Dialog> _dialogs =
            new System.Collections.Generic.Dictionary<XlBuiltInDialog, Dialog>();

        public Dialog this[XlBuiltInDialog Index]
        {
            get
            {
                if (!_dialogs.TryGetValue(Index, out var d))
                    _dialogs[Index] = d = new Dialog();
                return d;
            }
        }
    }
}
