// Stand-in for Excel's Application: its workbooks, the active book, sheet, selection and window,
// Evaluate, Goto and the selection event. The cells themselves live in ClosedXML workbooks.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using ClosedXML.Excel.CalcEngine;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);

    public class Application
    {
        public Application()
        {
            Workbooks = new Workbooks(this);
            ActiveWindow = new Window(this);
        }

        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;

        public Workbooks Workbooks { get; }
        public Workbook ActiveWorkbook { get; internal set; }
        public Window ActiveWindow { get; }
        public Dialogs Dialogs { get; } = new Dialogs();
        public bool ScreenUpdating { get; set; } = true;
        public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;

        public dynamic ActiveSheet => ActiveWorkbook?.ActiveSheet;
        public dynamic Selection => ActiveWorkbook?.ActiveSheet.Selection;
        public Range ActiveCell => ActiveWorkbook?.ActiveSheet.ActiveCell;
        public Range Cells => ActiveWorkbook?.ActiveSheet.Cells;

        internal void RaiseSheetSelectionChange(Worksheet sheet, Range target)
        {
            SheetSelectionChange?.Invoke(sheet, target);
        }

        public void Goto(object Reference = null, object Scroll = null)
        {
            var range = Reference as Range ?? Evaluate(Reference) as Range;
            if (range == null)
                throw new COMException("Reference is not valid.", Range.ErrorHResult);
            range.Worksheet.Activate();
            range.Select();
        }

        private static readonly Regex ReferenceText = new Regex(
            @"^(?:(?<sheet>'(?:[^']|'')+'|[^'!:\s]+)!)?(?<ref>\$?[A-Za-z]{1,3}\$?\d+(?::\$?[A-Za-z]{1,3}\$?\d+)?)$");

        /// <summary>
        /// A reference, a sheet-qualified reference or a defined name gives a Range; any other
        /// expression is evaluated on the active sheet and gives its value or Excel's error code.
        /// </summary>
        public dynamic Evaluate(object Name) => EvaluateOn(ActiveWorkbook?.ActiveSheet, Name);

        /// <summary>Evaluate with plain references on the given sheet (Worksheet.Evaluate).</summary>
        internal static dynamic EvaluateOn(Worksheet sheet, object Name)
        {
            string text = Convert.ToString(Name)?.Trim() ?? "";
            if (text.StartsWith("="))
                text = text.Substring(1).Trim();
            var range = ResolveReference(text, sheet);
            if (range != null)
                return range;
            try
            {
                return Range.ToExcelValue(sheet.Xl.Evaluate(text));
            }
            catch (Exception ex)
            {
                return Range.ErrorCodeOf(ex);
            }
        }

        /// <summary>A1 text, sheet-qualified or not, or a defined name, resolved to a Range; else null.</summary>
        internal static Range ResolveReference(string text, Worksheet baseSheet)
        {
            var m = ReferenceText.Match(text);
            if (m.Success)
            {
                Worksheet ws = baseSheet;
                if (m.Groups["sheet"].Success)
                {
                    string name = m.Groups["sheet"].Value;
                    if (name.StartsWith("'"))
                        name = name.Substring(1, name.Length - 2).Replace("''", "'");
                    ws = baseSheet.Parent.FindSheet(name);
                    if (ws == null)
                        return null;
                }
                return ws.RangeOf(m.Groups["ref"].Value);
            }
            return baseSheet.Parent.FindName(text, baseSheet);
        }
    }

    public class Workbooks
    {
        private readonly Application _app;
        private readonly List<Workbook> _books = new List<Workbook>();

        internal Workbooks(Application app) { _app = app; }

        /// <summary>A new book with one sheet, Sheet1, made active.</summary>
        public Workbook Add(object Template = null)
        {
            var xl = new XLWorkbook();
            xl.Worksheets.Add("Sheet1");
            return Register(new Workbook(_app, xl, "Book" + (_books.Count + 1)));
        }

        /// <summary>Loads an .xlsx file and makes it the active book.</summary>
        public Workbook Open(string Filename)
        {
            return Register(new Workbook(_app, new XLWorkbook(Filename), System.IO.Path.GetFileName(Filename)));
        }

        private Workbook Register(Workbook book)
        {
            _books.Add(book);
            _app.ActiveWorkbook = book;
            return book;
        }
    }
}
