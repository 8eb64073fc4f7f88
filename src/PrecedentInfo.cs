namespace FormulaTracerVSTO
{
    /// <summary>
    /// One cell found by a trace: where it is, its value (error values as their text) and its
    /// defined name, or an empty string.
    /// </summary>
    public class PrecedentInfo
    {
        public string Sheet { get; set; }
        public string Cell { get; set; }
        public object Value { get; set; }
        public string Name { get; set; }
        public bool IsOriginal { get; set; }
        public bool IsDrilled { get; set; }
    }
}
