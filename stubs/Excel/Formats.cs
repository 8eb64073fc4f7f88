// Stand-in for Excel's Borders, Border, Font and Interior: read and write the ClosedXML style of
// the range's cells. Colours are OLE BGR values, as Excel gives them (as double).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    internal static class Colors
    {
        /// <summary>
        /// Theme colours are resolved without their tint here, while Excel reports the tinted
        /// colour.
        /// </summary>
        internal static double ToOle(XLColor color, IXLWorksheet sheet)
        {
            Color c = color.ColorType == XLColorType.Theme
                ? sheet.Workbook.Theme.ResolveThemeColor(color.ThemeColor).Color
                : color.Color;
            return ColorTranslator.ToOle(c);
        }

        internal static XLColor FromOle(object value) =>
            XLColor.FromColor(ColorTranslator.FromOle(Convert.ToInt32(value)));
    }

    public class Borders
    {
        private readonly Range _range;

        internal Borders(Range range) { _range = range; }

        public Border this[XlBordersIndex Index] => new Border(_range, Index);
    }

    public class Border
    {
        private readonly Range _range;
        private readonly XlBordersIndex _edge;

        internal Border(Range range, XlBordersIndex edge)
        {
            _range = range;
            _edge = edge;
        }

        /// <summary>The cells whose side forms this edge of the range.</summary>
        private IEnumerable<IXLCell> EdgeCells => _range.XlCells().Where(c =>
            _edge == XlBordersIndex.xlEdgeLeft ? c.Address.ColumnNumber == _range.Column
            : _edge == XlBordersIndex.xlEdgeTop ? c.Address.RowNumber == _range.Row
            : _edge == XlBordersIndex.xlEdgeRight ? c.Address.ColumnNumber == _range.LastColumn
            : _edge == XlBordersIndex.xlEdgeBottom ? c.Address.RowNumber == _range.LastRow
            : true);

        /// <summary>
        /// Reading uses the range's top-left cell only, so for the right or bottom edge of a larger
        /// range it reports that cell's side; Excel reports the range's own edge.
        /// </summary>
        private XLBorderStyleValues Style
        {
            get
            {
                var b = _range.Worksheet.Xl.Cell(_range.Row, _range.Column).Style.Border;
                switch (_edge)
                {
                    case XlBordersIndex.xlEdgeLeft: return b.LeftBorder;
                    case XlBordersIndex.xlEdgeTop: return b.TopBorder;
                    case XlBordersIndex.xlEdgeBottom: return b.BottomBorder;
                    // Diagonal and inside indexes fall through to the right border here, and
                    // EdgeCells takes every cell for them; in Excel they are separate lines.
                    default: return b.RightBorder;
                }
            }
            set
            {
                foreach (var cell in EdgeCells)
                {
                    var b = cell.Style.Border;
                    switch (_edge)
                    {
                        case XlBordersIndex.xlEdgeLeft: b.LeftBorder = value; break;
                        case XlBordersIndex.xlEdgeTop: b.TopBorder = value; break;
                        case XlBordersIndex.xlEdgeBottom: b.BottomBorder = value; break;
                        default: b.RightBorder = value; break;
                    }
                }
            }
        }

        private static readonly Dictionary<XLBorderStyleValues, (XlLineStyle line, XlBorderWeight weight)> Looks =
            new Dictionary<XLBorderStyleValues, (XlLineStyle, XlBorderWeight)>
            {
                { XLBorderStyleValues.None, (XlLineStyle.xlLineStyleNone, XlBorderWeight.xlThin) },
                { XLBorderStyleValues.Hair, (XlLineStyle.xlContinuous, XlBorderWeight.xlHairline) },
                { XLBorderStyleValues.Thin, (XlLineStyle.xlContinuous, XlBorderWeight.xlThin) },
                { XLBorderStyleValues.Medium, (XlLineStyle.xlContinuous, XlBorderWeight.xlMedium) },
                { XLBorderStyleValues.Thick, (XlLineStyle.xlContinuous, XlBorderWeight.xlThick) },
                { XLBorderStyleValues.Dashed, (XlLineStyle.xlDash, XlBorderWeight.xlThin) },
                { XLBorderStyleValues.MediumDashed, (XlLineStyle.xlDash, XlBorderWeight.xlMedium) },
                { XLBorderStyleValues.Dotted, (XlLineStyle.xlDot, XlBorderWeight.xlThin) },
                { XLBorderStyleValues.Double, (XlLineStyle.xlDouble, XlBorderWeight.xlThick) },
                { XLBorderStyleValues.DashDot, (XlLineStyle.xlDashDot, XlBorderWeight.xlThin) },
                { XLBorderStyleValues.MediumDashDot, (XlLineStyle.xlDashDot, XlBorderWeight.xlMedium) },
                { XLBorderStyleValues.DashDotDot, (XlLineStyle.xlDashDotDot, XlBorderWeight.xlThin) },
                { XLBorderStyleValues.MediumDashDotDot, (XlLineStyle.xlDashDotDot, XlBorderWeight.xlMedium) },
                { XLBorderStyleValues.SlantDashDot, (XlLineStyle.xlSlantDashDot, XlBorderWeight.xlMedium) },
            };

        /// <summary>The ClosedXML style closest to a line style and weight (the first that has both, else the line style's first).</summary>
        private static XLBorderStyleValues StyleFor(XlLineStyle line, XlBorderWeight weight)
        {
            if (line == XlLineStyle.xlLineStyleNone)
                return XLBorderStyleValues.None;
            var same = Looks.Where(l => l.Value.line == line).ToList();
            return same.Where(l => l.Value.weight == weight).Select(l => l.Key).DefaultIfEmpty(same[0].Key).First();
        }

        public dynamic LineStyle
        {
            get => (int)Looks[Style].line;
            set => Style = StyleFor((XlLineStyle)Convert.ToInt32(value), Looks[Style].weight);
        }

        /// <summary>Setting a weight on an edge without a line draws a continuous one, as Excel does.</summary>
        public dynamic Weight
        {
            get => (int)Looks[Style].weight;
            set
            {
                var line = Looks[Style].line;
                Style = StyleFor(line == XlLineStyle.xlLineStyleNone ? XlLineStyle.xlContinuous : line,
                                 (XlBorderWeight)Convert.ToInt32(value));
            }
        }

        public dynamic Color
        {
            get
            {
                var cell = _range.Worksheet.Xl.Cell(_range.Row, _range.Column);
                var b = cell.Style.Border;
                var color = _edge == XlBordersIndex.xlEdgeLeft ? b.LeftBorderColor
                          : _edge == XlBordersIndex.xlEdgeTop ? b.TopBorderColor
                          : _edge == XlBordersIndex.xlEdgeBottom ? b.BottomBorderColor
                          : b.RightBorderColor;
                return Colors.ToOle(color, _range.Worksheet.Xl);
            }
            set
            {
                var color = Colors.FromOle(value);
                foreach (var cell in EdgeCells)
                {
                    var b = cell.Style.Border;
                    switch (_edge)
                    {
                        case XlBordersIndex.xlEdgeLeft: b.LeftBorderColor = color; break;
                        case XlBordersIndex.xlEdgeTop: b.TopBorderColor = color; break;
                        case XlBordersIndex.xlEdgeBottom: b.BottomBorderColor = color; break;
                        default: b.RightBorderColor = color; break;
                    }
                }
            }
        }
    }

    public class Font
    {
        private readonly Range _range;

        internal Font(Range range) { _range = range; }

        /// <summary>
        /// Font reads the top-left cell only and is read-only here; Excel's Font properties can be
        /// set and give null for a mixed range.
        /// </summary>
        private IXLFont XlFont => _range.Worksheet.Xl.Cell(_range.Row, _range.Column).Style.Font;

        public dynamic Name => XlFont.FontName;
        public dynamic Bold => XlFont.Bold;
        public dynamic Italic => XlFont.Italic;
        public dynamic Color => Colors.ToOle(XlFont.FontColor, _range.Worksheet.Xl);
    }

    public class Interior
    {
        private readonly Range _range;

        internal Interior(Range range) { _range = range; }

        /// <summary>A cell without a fill reads as white (16777215), as in Excel.</summary>
        public dynamic Color
        {
            // Only a getter here, reading the top-left cell; Excel's Interior.Color can also be
            // set.
            get
            {
                var fill = _range.Worksheet.Xl.Cell(_range.Row, _range.Column).Style.Fill;
                return fill.PatternType == XLFillPatternValues.None ? 16777215.0 : Colors.ToOle(fill.BackgroundColor, _range.Worksheet.Xl);
            }
        }
    }
}
