namespace FormulaTracerVSTO
{
    /// <summary>
    /// The parsed structure of a formula. FormulaEditForm keeps a field of it; the form's parse
    /// records its operands in its own address list.
    /// </summary>
    public class FormulaTreeModel
    {
    }
}
