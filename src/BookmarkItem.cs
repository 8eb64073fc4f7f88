/*
 * Plain data holder that pairs a bookmark name and note with a worksheet, cell address and cell
 * name.
 */
namespace FormulaTracerVSTO
{
    public class BookmarkItem
    {
        public int index;

        public string Name { get; set; }
        public string WorksheetName { get; set; }
        public string Address { get; set; }
        public string CellName { get; set; }
        public string Note { get; set; }
    }
}
