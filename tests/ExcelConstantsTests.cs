/*
 * Checks that ExcelConstants.NormalizeValue turns an Excel error code into its error text, reduces
 * a two-dimensional array to one element, and passes other values through unchanged.
 */
using FormulaTracerVSTO;
using Xunit;

namespace Tests
{
    public class ExcelConstantsTests
    {
        [Fact]
        public void NormalizeValue_turns_error_codes_and_arrays_into_plain_values()
        {
            Assert.Equal("#DIV/0!", ExcelConstants.NormalizeValue(-2146826281));
            Assert.Equal("#N/A", ExcelConstants.ExcelErrorCodes["-2146826246"]);

            // The array is 1-based, as Excel's arrays are, so [1,1] is its first element and the
            // value NormalizeValue is expected to return.
            var array = (object[,])System.Array.CreateInstance(typeof(object), new[] { 2, 2 }, new[] { 1, 1 });
            array[1, 1] = 5.0;
            array[2, 2] = "x";
            Assert.Equal(5.0, ExcelConstants.NormalizeValue(array));

            Assert.Equal(42, ExcelConstants.NormalizeValue(42));
            Assert.Equal("text", ExcelConstants.NormalizeValue("text"));
        }
    }
}
