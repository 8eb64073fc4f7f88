using System;
using System.Collections.Generic;

namespace FormulaTracerVSTO
{
    public static class ExcelConstants
    {
        /// <summary>
        /// Excel's error values as Value2 gives them (Int32 codes, as text) mapped to their display
        /// text.
        /// </summary>
        public static readonly Dictionary<string, string> ExcelErrorCodes = new Dictionary<string, string>
        {
            { "-2146826288", "#NULL!" },
            { "-2146826281", "#DIV/0!" },
            { "-2146826273", "#VALUE!" },
            { "-2146826265", "#REF!" },
            { "-2146826259", "#NAME?" },
            { "-2146826252", "#NUM!" },
            { "-2146826246", "#N/A" },
        };

        /// <summary>
        /// An error value becomes its text and a 2-D array its first element; anything else is
        /// returned as it is.
        /// </summary>
        public static object NormalizeValue(object value)
        {
            if (value is object[,] array)
            {
                if (array.Length == 0)
                    return null;
                value = array[array.GetLowerBound(0), array.GetLowerBound(1)];
            }
            if (value is int && ExcelErrorCodes.TryGetValue(value.ToString(), out string text))
                return text;
            return value;
        }
    }
}
