// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel): the enums the add-in uses,
// with Excel's values.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlReferenceStyle { xlA1 = 1, xlR1C1 = -4150 }

    public enum XlDirection { xlDown = -4121, xlToLeft = -4159, xlToRight = -4161, xlUp = -4162 }

    public enum XlCalculation { xlCalculationAutomatic = -4105, xlCalculationManual = -4135, xlCalculationSemiautomatic = 2 }

    public enum XlBordersIndex
    {
        xlDiagonalDown = 5, xlDiagonalUp = 6, xlEdgeLeft = 7, xlEdgeTop = 8, xlEdgeBottom = 9,
        xlEdgeRight = 10, xlInsideVertical = 11, xlInsideHorizontal = 12
    }

    public enum XlBorderWeight { xlHairline = 1, xlThin = 2, xlMedium = -4138, xlThick = 4 }

    public enum XlLineStyle
    {
        xlContinuous = 1, xlDash = -4115, xlDashDot = 4, xlDashDotDot = 5, xlDot = -4118,
        xlDouble = -4119, xlSlantDashDot = 13, xlLineStyleNone = -4142
    }

    /// <summary>
    /// Excel's XlBuiltInDialog has many more members; only paste-special exists here.
    /// </summary>
    public enum XlBuiltInDialog { xlDialogPasteSpecial = 53 }
}
