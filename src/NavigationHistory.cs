using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace FormulaTracerVSTO
{
    /// <summary>
    /// The places selected in Excel (sheet and address), walked back and forward like a browser's
    /// history. A new selection after going back drops the places ahead.
    /// </summary>
    public static class NavigationHistory
    {
        private static readonly List<(string Sheet, string Address)> _places = new List<(string, string)>();
        private static int _current = -1;
        /// <summary>Set while GoBack or GoForward selects a place, so that move is not recorded.</summary>
        private static bool _isMoving;

        public static void Record(object Sh, Excel.Range Target)
        {
            if (_isMoving || Target == null)
                return;

            var place = (Target.Worksheet.Name, Target.get_Address(false, false, Excel.XlReferenceStyle.xlA1));
            if (_current >= 0 && _places[_current] == place)
                return;

            _places.RemoveRange(_current + 1, _places.Count - _current - 1);
            _places.Add(place);
            _current = _places.Count - 1;
        }

        public static void GoBack()
        {
            if (_current > 0)
                MoveTo(_current - 1);
        }

        public static void GoForward()
        {
            if (_current < _places.Count - 1)
                MoveTo(_current + 1);
        }

        private static void MoveTo(int index)
        {
            _isMoving = true;
            try
            {
                // A place whose sheet is gone throws here and the history stays where it was.
                Excel.Workbook wb = Globals.ThisAddIn.Application.ActiveWorkbook;
                Excel.Worksheet ws = wb.Worksheets[_places[index].Sheet];
                ws.Activate();
                ws.get_Range(_places[index].Address).Select();
                _current = index;
            }
            catch { }
            finally
            {
                _isMoving = false;
            }
        }
    }
}
