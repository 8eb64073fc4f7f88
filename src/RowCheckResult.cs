using System.Collections.Generic;

namespace FormulaTracerVSTO
{
    /// <summary>
    /// The consistency of one row (or column) of a selection. A row with more than one group of
    /// neighbouring cells sharing a formula has errors, and its groups are listed.
    /// </summary>
    public class RowCheckResult
    {
        public string RowRangeAddress { get; set; }
        public bool HasErrors { get; set; }
        public int InconsistencyCount { get; set; }
        public List<InconsistencyGroup> Inconsistencies { get; set; } = new List<InconsistencyGroup>();
    }

    /// <summary>
    /// A run of neighbouring cells with the same R1C1 formula: its A1 range without $ ("B5:D5")
    /// and the A1 formula of its first cell.
    /// </summary>
    public class InconsistencyGroup
    {
        public string GroupedAddress { get; set; }
        public string ContentA1 { get; set; }
    }
}
