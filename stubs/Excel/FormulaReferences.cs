// Stand-in for Excel's own tracing of references: finds the ranges a formula's text refers to
// (plain, sheet-qualified, and defined names), for the arrows of the stand-in Range.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    internal static class FormulaReferences
    {
        private static readonly Regex StringLiteral = new Regex("\"(?:[^\"]|\"\")*\"");

        private static readonly Regex Token = new Regex(
            @"(?<![\w\.\$'])(?:(?<sheet>'(?:[^']|'')+'|[A-Za-z_][\w\.]*)!)?" +
            @"(?<ref>\$?[A-Za-z]{1,3}\$?\d+(?::\$?[A-Za-z]{1,3}\$?\d+)?)(?![\w\(!])" +
            @"|(?<![\w\.\$'])(?<name>[A-Za-z_\\][\w\.]*)(?![\w\(!'])");

        /// <summary>The ranges that formula text (without '=') on the given sheet refers to.</summary>
        internal static List<Range> Of(string formula, Worksheet sheet)
        {
            var ranges = new List<Range>();
            string text = StringLiteral.Replace(formula ?? "", "\"\"");
            foreach (Match m in Token.Matches(text))
            {
                Range range = null;
                if (m.Groups["ref"].Success)
                {
                    string qualified = m.Groups["sheet"].Success ? m.Groups["sheet"].Value + "!" : "";
                    range = Application.ResolveReference(qualified + m.Groups["ref"].Value, sheet);
                }
                else
                {
                    range = sheet.Parent.FindName(m.Groups["name"].Value, sheet);
                }
                if (range != null)
                    ranges.Add(range);
            }
            return ranges;
        }
    }
}
