using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace FormulaTracerVSTO
{
    /// <summary>
    /// Checks that each row (or column) of a selection holds one formula throughout: neighbouring
    /// cells with the same R1C1 text form a group, and a row with more than one group has errors.
    /// </summary>
    public static class ConsistencyChecker
    {
        public static List<RowCheckResult> Check(Excel.Range selection, bool byColumns)
        {
            // One selected cell means the whole used range of its sheet.
            Excel.Range area = selection.Count == 1 ? selection.Worksheet.UsedRange : selection;
            int lines = byColumns ? area.Columns.Count : area.Rows.Count;
            int length = byColumns ? area.Rows.Count : area.Columns.Count;

            var results = new List<RowCheckResult>();
            for (int line = 1; line <= lines; line++)
            {
                var groups = new List<InconsistencyGroup>();
                Excel.Range groupStart = null, groupEnd = null;
                string groupR1C1 = null;

                for (int i = 1; i <= length; i++)
                {
                    Excel.Range cell = byColumns ? area.Cells[i, line] : area.Cells[line, i];
                    // A constant's R1C1 text is its value, and a blank cell's is empty.
                    string r1c1 = System.Convert.ToString(cell.FormulaR1C1);
                    if (groupStart != null && r1c1 == groupR1C1)
                    {
                        groupEnd = cell;
                        continue;
                    }
                    if (groupStart != null)
                        groups.Add(MakeGroup(groupStart, groupEnd));
                    groupStart = groupEnd = cell;
                    groupR1C1 = r1c1;
                }
                if (groupStart != null)
                    groups.Add(MakeGroup(groupStart, groupEnd));

                Excel.Range first = byColumns ? area.Cells[1, line] : area.Cells[line, 1];
                Excel.Range last = byColumns ? area.Cells[length, line] : area.Cells[line, length];
                bool hasErrors = groups.Count > 1;
                results.Add(new RowCheckResult
                {
                    RowRangeAddress = Address(first, last),
                    HasErrors = hasErrors,
                    InconsistencyCount = hasErrors ? groups.Count : 0,
                    Inconsistencies = hasErrors ? groups : new List<InconsistencyGroup>()
                });
            }
            return results;
        }

        private static InconsistencyGroup MakeGroup(Excel.Range start, Excel.Range end)
        {
            return new InconsistencyGroup
            {
                GroupedAddress = Address(start, end),
                ContentA1 = System.Convert.ToString(start.Formula)
            };
        }

        /// <summary>A1 text without $: "B5:D5", or "E5" when both ends are one cell.</summary>
        private static string Address(Excel.Range start, Excel.Range end)
        {
            string a = start.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
            string b = end.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
            return a == b ? a : a + ":" + b;
        }
    }
}
