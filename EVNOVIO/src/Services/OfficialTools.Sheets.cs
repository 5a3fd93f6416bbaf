using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace EVNOVIO.Services
{
    // update_sheet 与 WriteCell 用到的 A1 引用、SpreadsheetML 与 DrawingML 图表部件。
    // Column and row numbers: ParseCellRef, ColumnIndex, GetColumnName and GetCellText count
    // from 0; CellRow, ParseRange and the data rows of the header helpers count from 1, as
    // the A1 text does.
    internal static partial class OfficialTools
    {
        private static readonly XNamespace ChartNs = "http://schemas.openxmlformats.org/drawingml/2006/chart";
        private static readonly XNamespace DrawingMainNs = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private static readonly XNamespace RelationshipNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        // The worksheet children that must follow <drawing> (CT_Worksheet order).
        private static readonly HashSet<string> ElementsAfterDrawing = new HashSet<string>
        {
            "legacyDrawing", "legacyDrawingHF", "drawingHF", "picture", "oleObjects", "controls", "webPublishItems", "tableParts", "extLst"
        };

        /// <summary>"B11" → (1, 10). Accepts $ marks, lower case and a sheet prefix; anything else gives (-1, -1).</summary>
        internal static Tuple<int, int> ParseCellRef(string reference)
        {
            var text = (reference ?? string.Empty).Trim();
            // Everything up to the last '!' is dropped, so "'Q1 Data'!$B$11" reads as "B11".
            text = text.Substring(text.LastIndexOf('!') + 1).Replace("$", string.Empty).ToUpperInvariant();
            int i = 0, column = 0, row = 0;
            // At most three letters. A fourth letter stops the loop and then fails the full-length
            // check below.
            while (i < text.Length && text[i] >= 'A' && text[i] <= 'Z' && i < 3)
                column = column * 26 + (text[i++] - 'A' + 1);
            int digitsStart = i;
            // At most seven digits, which keeps row within int. An eighth digit fails the same
            // full-length check.
            while (i < text.Length && char.IsDigit(text[i]) && i - digitsStart < 7)
                row = row * 10 + (text[i++] - '0');
            // Excel's limits: column XFD (16384), row 1048576.
            if (digitsStart == 0 || i == digitsStart || i != text.Length || column > 16384 || row < 1 || row > 1048576)
                return Tuple.Create(-1, -1);
            // digitsStart == 0 means no letters and i == digitsStart means no digits. "XFD1048576"
            // gives column 24·676 + 6·26 + 4 = 16384 and returns (16383, 1048575).
            return Tuple.Create(column - 1, row - 1);
        }

        /// <summary>
        /// Row from 1; an invalid reference gives 0.
        /// </summary>
        internal static int CellRow(string reference) => ParseCellRef(reference).Item2 + 1;

        /// <summary>
        /// Column from 0; an invalid reference gives -1.
        /// </summary>
        internal static int ColumnIndex(string reference) => ParseCellRef(reference).Item1;

        /// <summary>
        /// Bijective base 26 with no zero digit: index 0 → "A", 25 → "Z", 27 → "AB". A negative
        /// index gives an empty string.
        /// </summary>
        internal static string GetColumnName(int columnIndex)
        {
            var name = string.Empty;
            for (int n = columnIndex + 1; n > 0; n = (n - 1) / 26)
                name = (char)('A' + (n - 1) % 26) + name;
            return name;
        }

        /// <summary>"B2:C10" (or a single cell) → first/last column and row, all from 1; the ends are not put in order.</summary>
        internal static bool ParseRange(string range, out int firstColumn, out int firstRow, out int lastColumn, out int lastRow)
        {
            // Outs are zeroed first, so a false result leaves all four at 0.
            firstColumn = firstRow = lastColumn = lastRow = 0;
            var text = (range ?? string.Empty).Trim();
            text = text.Substring(text.LastIndexOf('!') + 1);
            // A single cell gives one part, so first and last are the same cell. "A1:" or an empty
            // string fails because the empty part does not parse.
            var parts = text.Split(':');
            if (parts.Length > 2)
                return false;
            var first = ParseCellRef(parts[0]);
            var last = ParseCellRef(parts[parts.Length - 1]);
            // ParseCellRef sets both items to -1 together, so checking the columns covers the
            // rows.
            if (first.Item1 < 0 || last.Item1 < 0)
                return false;
            firstColumn = first.Item1 + 1;
            firstRow = first.Item2 + 1;
            lastColumn = last.Item1 + 1;
            lastRow = last.Item2 + 1;
            return true;
        }

        /// <summary>
        /// Always quotes and doubles apostrophes: "Q1's" → "'Q1''s'". Formula references accept the
        /// quotes whether or not they were needed.
        /// </summary>
        internal static string QuoteSheetName(string sheetName) => "'" + (sheetName ?? string.Empty).Replace("'", "''") + "'";

        /// <summary>One past the largest N of the parts named prefix + N + ".xml", or 1.</summary>
        internal static int NextPartIndex(Dictionary<string, byte[]> entries, string partPrefix)
        {
            // Matching is case-insensitive. With chart1.xml and chart3.xml under "xl/charts/chart"
            // the result is 4. NumberStyles.None skips names whose middle holds signs, spaces or
            // other text.
            int max = 0;
            foreach (var key in entries.Keys)
            {
                if (!key.StartsWith(partPrefix, StringComparison.OrdinalIgnoreCase) || !key.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    continue;
                var number = key.Substring(partPrefix.Length, key.Length - partPrefix.Length - 4);
                if (int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > max)
                    max = n;
            }
            return max + 1;
        }

        /// <summary>
        /// Loads xl/sharedStrings.xml for the cell readers below; UpdateSheetAsync attaches the
        /// list to the sheet document as an annotation.
        /// </summary>
        internal static List<string> ReadSharedStrings(Dictionary<string, byte[]> entries)
        {
            // A workbook without shared strings gives an empty list, not null.
            if (!entries.TryGetValue("xl/sharedStrings.xml", out var bytes))
                return new List<string>();
            XDocument doc;
            using (var input = new MemoryStream(bytes))
                doc = XDocument.Load(input);
            XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            // Item i is the text of the i-th si, the index a t="s" cell stores. Rich-text runs are
            // joined into one string.
            return doc.Root?.Elements(x + "si").Select(si => string.Concat(si.Descendants(x + "t").Select(t => t.Value))).ToList()
                ?? new List<string>();
        }

        private static XElement FindCell(XDocument sheet, XNamespace ns, int columnIndex, int rowIndex)
        {
            var reference = GetColumnName(columnIndex) + (rowIndex + 1).ToString(CultureInfo.InvariantCulture);
            // Rows and cells are matched on their r attributes, so ones written without r are not
            // found. Each call scans the sheet, so loops over many rows cost rows × cells.
            var row = sheet.Root?.Element(ns + "sheetData")?.Elements(ns + "row").FirstOrDefault(el => (int?)el.Attribute("r") == rowIndex + 1);
            return row?.Elements(ns + "c").FirstOrDefault(el => string.Equals((string)el.Attribute("r"), reference, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The shown text of a cell (shared string, inline string or value), or null when the cell is absent.</summary>
        internal static string GetCellText(XDocument sheet, XNamespace ns, int columnIndex, int rowIndex)
        {
            var cell = FindCell(sheet, ns, columnIndex, rowIndex);
            // Shared strings come from the list attached as an annotation; without one, an empty
            // list is passed.
            return cell == null ? null : DocumentTextExtractor.ResolveCellValue(cell, sheet.Annotation<List<string>>() ?? new List<string>());
        }

        /// <summary>
        /// Invariant culture with thousands separators and surrounding spaces trimmed: " 1,234 " →
        /// 1234.
        /// </summary>
        private static bool IsNumberText(string text, out double number)
            => double.TryParse((text ?? string.Empty).Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out number);

        /// <summary>The row (from 1) of the nearest non-blank cell above the data in this column, or 0.</summary>
        internal static int GetHeaderRow(XDocument sheet, XNamespace ns, int columnIndex, int dataStartRow)
        {
            // Scans upward from the row just above the data. With data from row 5, rows 3 and 4
            // blank and text in row 2, the result is 2. A dataStartRow of 1 gives 0.
            for (int row = dataStartRow - 1; row >= 1; row--)
            {
                if (!string.IsNullOrWhiteSpace(GetCellText(sheet, ns, columnIndex, row - 1)))
                    return row;
            }
            return 0;
        }

        internal static string GetHeaderText(XDocument sheet, XNamespace ns, int columnIndex, int dataStartRow)
        {
            int row = GetHeaderRow(sheet, ns, columnIndex, dataStartRow);
            // Null when no header row exists; otherwise the text is trimmed.
            return row < 1 ? null : GetCellText(sheet, ns, columnIndex, row - 1)?.Trim();
        }

        /// <summary>"销售额（万元）" → "销售额": drops a trailing bracketed unit.</summary>
        internal static string StripUnitSuffix(string header)
        {
            var text = (header ?? string.Empty).Trim();
            const string open = "(（[【", close = ")）]】";
            // Only the last character is checked. Its position in close picks the matching opener
            // from open, so brackets must pair by kind: "额(万元）" stays unchanged.
            int kind = text.Length == 0 ? -1 : close.IndexOf(text[text.Length - 1]);
            if (kind < 0)
                return text;
            int start = text.LastIndexOf(open[kind]);
            // A header that is nothing but the bracket, e.g. "（万元）", becomes empty.
            return start < 0 ? text : text.Substring(0, start).Trim();
        }

        /// <summary>Rewrites text cells of the data rows that hold a number ("1,234", " 12 ") as numeric cells, so the chart can plot them. Formulas stay.</summary>
        internal static void NormalizeNumericCells(XDocument sheet, XNamespace ns, int columnIndex, int firstRow, int lastRow)
        {
            // firstRow and lastRow count from 1 and are inclusive.
            for (int row = firstRow; row <= lastRow; row++)
            {
                var cell = FindCell(sheet, ns, columnIndex, row - 1);
                var type = (string)cell?.Attribute("t");
                // Only string-typed cells are touched. t="str" also marks a formula's text result,
                // hence the f check.
                if (cell == null || cell.Element(ns + "f") != null || (type != "s" && type != "str" && type != "inlineStr"))
                    continue;
                if (!IsNumberText(GetCellText(sheet, ns, columnIndex, row - 1), out var number))
                    continue;
                // Dropping t makes the cell numeric by default, and RemoveNodes clears the old v
                // or is. The shared string itself stays in the table.
                cell.SetAttributeValue("t", null);
                cell.RemoveNodes();
                // "R" round-trips the double, so " 1,234 " becomes <v>1234</v>.
                cell.Add(new XElement(ns + "v", number.ToString("R", CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>Whether the box (0-based column/row, width/height in cells) covers a used cell or meets a box already taken.</summary>
        internal static bool OverlapsData(List<Tuple<int, int>> usedCells, List<Tuple<int, int, int, int>> occupied, int column, int row, int width, int height)
        {
            // Ranges are half-open, so a box that only touches another box's edge is not an
            // overlap. Occupied tuples are (column, row, width, height).
            if (usedCells.Any(c => c.Item1 >= column && c.Item1 < column + width && c.Item2 >= row && c.Item2 < row + height))
                return true;
            return occupied.Any(o => o.Item1 < column + width && column < o.Item1 + o.Item3 && o.Item2 < row + height && row < o.Item2 + o.Item4);
        }

        // A text body (c:rich or c:txPr); sizes are in hundredths of a point. Without text it
        // only sets the default run properties.
        private static XElement ChartTextBody(XName name, int size, bool bold, string text) =>
            new XElement(name, new XElement(DrawingMainNs + "bodyPr"),
                new XElement(DrawingMainNs + "p",
                    new XElement(DrawingMainNs + "pPr", new XElement(DrawingMainNs + "defRPr", new XAttribute("sz", size), new XAttribute("b", bold ? 1 : 0))),
                    text == null
                        ? new XElement(DrawingMainNs + "endParaRPr", new XAttribute("lang", "zh-CN"))
                        : new XElement(DrawingMainNs + "r", new XElement(DrawingMainNs + "rPr", new XAttribute("lang", "zh-CN"), new XAttribute("sz", size), new XAttribute("b", bold ? 1 : 0)),
                            new XElement(DrawingMainNs + "t", text))));

        /// <summary>
        /// Defaults to 10 pt. Titles are always bold, and overlay 0 keeps them out of the plot
        /// area.
        /// </summary>
        private static XElement ChartTitle(string text, int size = 1000) =>
            new XElement(ChartNs + "title", new XElement(ChartNs + "tx", ChartTextBody(ChartNs + "rich", size, true, text)), ChartValue("overlay", 0));

        private static readonly string[] ChartColors = { "4472C4", "ED7D31", "A5A5A5", "FFC000", "5B9BD5", "70AD47" };

        /// <summary>
        /// Colours cycle after six, so a seventh pie slice repeats the first colour.
        /// </summary>
        private static XElement ChartFill(int index) =>
            new XElement(ChartNs + "spPr", new XElement(DrawingMainNs + "solidFill", new XElement(DrawingMainNs + "srgbClr", new XAttribute("val", ChartColors[index % ChartColors.Length]))));

        private static XElement ChartValue(string name, object value) => new XElement(ChartNs + name, new XAttribute("val", value));

        private static XElement ChartCache(string name, IList<string> points, bool numeric)
        {
            var cache = new XElement(ChartNs + name);
            if (numeric)
                cache.Add(new XElement(ChartNs + "formatCode", "General"));
            // ptCount counts every point, skipped ones included, and each pt keeps its original
            // idx, so a gap stays at its position.
            cache.Add(ChartValue("ptCount", points.Count));
            for (int i = 0; i < points.Count; i++)
            {
                string text = points[i];
                if (numeric)
                {
                    // Points that are not numbers are left out; Excel shows them as gaps.
                    if (!IsNumberText(text, out var number))
                        continue;
                    text = number.ToString("R", CultureInfo.InvariantCulture);
                }
                cache.Add(new XElement(ChartNs + "pt", new XAttribute("idx", i), new XElement(ChartNs + "v", text)));
            }
            return cache;
        }

        /// <summary>
        /// The chart part (c:chartSpace) of one bar, line or pie series. The references are
        /// "$B$2:$B$10" style and get the quoted sheet name; the lists are the cached points.
        /// </summary>
        internal static string BuildChartXml(string type, string sheetName, string valuesRef, string categoriesRef, string title,
            string categoryTitle, string valueTitle, string seriesName, string seriesNameRef, List<string> categories, List<string> values)
        {
            // The values are arbitrary, but the chart's axId pair must match the axes' axId and
            // crossAx values below.
            const int categoryAxisId = 111111111, valueAxisId = 222222222;
            // Children of ser are added in schema order: idx, order, tx, spPr, invertIfNegative or
            // marker, dPt, cat, val, smooth. Reordering the adds breaks that order.
            var series = new XElement(ChartNs + "ser", ChartValue("idx", 0), ChartValue("order", 0));
            if (!string.IsNullOrWhiteSpace(seriesName))
            {
                // sheetName is expected already quoted, as QuoteSheetName does. The cache holds
                // the name so it shows before recalculation.
                series.Add(new XElement(ChartNs + "tx", string.IsNullOrEmpty(seriesNameRef)
                    ? new XElement(ChartNs + "v", seriesName)
                    : new XElement(ChartNs + "strRef", new XElement(ChartNs + "f", sheetName + "!" + seriesNameRef), ChartCache("strCache", new[] { seriesName }, false))));
            }
            // Colours are given outright: a workbook without a theme part has no automatic ones.
            if (type == "bar")
                series.Add(ChartFill(0), ChartValue("invertIfNegative", 0));
            // A width of 28575 EMU is 2.25 pt at 12700 EMU per point.
            if (type == "line")
                series.Add(new XElement(ChartNs + "spPr", new XElement(DrawingMainNs + "ln", new XAttribute("w", 28575), ChartFill(0).Elements())),
                    new XElement(ChartNs + "marker", ChartValue("symbol", "circle"), ChartValue("size", 5), ChartFill(0)));
            // One dPt per value, so each slice gets its own colour.
            if (type == "pie")
                series.Add(values.Select((v, i) => new XElement(ChartNs + "dPt", ChartValue("idx", i), ChartFill(i))));
            if (!string.IsNullOrEmpty(categoriesRef))
                series.Add(new XElement(ChartNs + "cat", new XElement(ChartNs + "strRef", new XElement(ChartNs + "f", sheetName + "!" + categoriesRef), ChartCache("strCache", categories, false))));
            series.Add(new XElement(ChartNs + "val", new XElement(ChartNs + "numRef", new XElement(ChartNs + "f", sheetName + "!" + valuesRef), ChartCache("numCache", values, true))));
            if (type == "line")
                series.Add(ChartValue("smooth", 0));

            var plotArea = new XElement(ChartNs + "plotArea", new XElement(ChartNs + "layout"));
            if (type == "pie")
            {
                plotArea.Add(new XElement(ChartNs + "pieChart", ChartValue("varyColors", 1), series, ChartValue("firstSliceAng", 0)));
            }
            else
            {
                var chart = type == "line"
                    ? new XElement(ChartNs + "lineChart", ChartValue("grouping", "standard"), ChartValue("varyColors", 0), series, ChartValue("marker", 1))
                    : new XElement(ChartNs + "barChart", ChartValue("barDir", "col"), ChartValue("grouping", "clustered"), ChartValue("varyColors", 0), series, ChartValue("gapWidth", 150));
                // axId follows the series and the gapWidth or marker element, as the schema orders
                // them.
                chart.Add(ChartValue("axId", categoryAxisId), ChartValue("axId", valueAxisId));
                // The optional axis title must sit between axPos and majorTickMark, hence the
                // split adds. On valAx, majorGridlines comes before the title.
                var categoryAxis = new XElement(ChartNs + "catAx", ChartValue("axId", categoryAxisId),
                    new XElement(ChartNs + "scaling", ChartValue("orientation", "minMax")), ChartValue("delete", 0), ChartValue("axPos", "b"));
                if (!string.IsNullOrWhiteSpace(categoryTitle))
                    categoryAxis.Add(ChartTitle(categoryTitle));
                categoryAxis.Add(ChartValue("majorTickMark", "out"), ChartValue("minorTickMark", "none"), ChartValue("tickLblPos", "nextTo"),
                    ChartValue("crossAx", valueAxisId), ChartValue("crosses", "autoZero"), ChartValue("auto", 1), ChartValue("lblAlgn", "ctr"), ChartValue("lblOffset", 100));
                var valueAxis = new XElement(ChartNs + "valAx", ChartValue("axId", valueAxisId),
                    new XElement(ChartNs + "scaling", ChartValue("orientation", "minMax")), ChartValue("delete", 0), ChartValue("axPos", "l"), new XElement(ChartNs + "majorGridlines"));
                if (!string.IsNullOrWhiteSpace(valueTitle))
                    valueAxis.Add(ChartTitle(valueTitle));
                valueAxis.Add(new XElement(ChartNs + "numFmt", new XAttribute("formatCode", "General"), new XAttribute("sourceLinked", 1)),
                    ChartValue("majorTickMark", "out"), ChartValue("minorTickMark", "none"), ChartValue("tickLblPos", "nextTo"),
                    ChartValue("crossAx", categoryAxisId), ChartValue("crosses", "autoZero"), ChartValue("crossBetween", "between"));
                plotArea.Add(chart, categoryAxis, valueAxis);
            }

            var chartElement = new XElement(ChartNs + "chart");
            if (!string.IsNullOrWhiteSpace(title))
                chartElement.Add(ChartTitle(title, 1400));
            // With no title, autoTitleDeleted is 1 so no automatic title appears. dispBlanksAs gap
            // matches the points left out of numCache.
            chartElement.Add(ChartValue("autoTitleDeleted", string.IsNullOrWhiteSpace(title) ? 1 : 0), plotArea,
                new XElement(ChartNs + "legend", ChartValue("legendPos", "b"), ChartValue("overlay", 0)),
                ChartValue("plotVisOnly", 1), ChartValue("dispBlanksAs", "gap"));
            // roundedCorners comes before chart and txPr after it, as CT_ChartSpace orders them.
            // The txPr sets 9 pt as the default text size.
            var root = new XElement(ChartNs + "chartSpace",
                new XAttribute(XNamespace.Xmlns + "c", ChartNs.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "a", DrawingMainNs.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "r", RelationshipNs.NamespaceName),
                ChartValue("roundedCorners", 0), chartElement, ChartTextBody(ChartNs + "txPr", 900, false, null));
            // ToString leaves out the XML declaration, so it is prefixed by hand.
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + root.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>One xdr:twoCellAnchor (0-based cells) holding a chart frame; it goes inside the drawing's xdr:wsDr, which declares xdr and a.</summary>
        internal static string BuildChartAnchor(int column, int row, int width, int height, int shapeId, string relationshipId)
        {
            // Markers count from 0. "to" is column + width and row + height, the top-left of the
            // cell past the box, so the frame spans exactly width × height cells. (1, 2, 8, 15)
            // covers B3:I17.
            string Marker(string name, int c, int r) =>
                "<xdr:" + name + "><xdr:col>" + c + "</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>" + r + "</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:" + name + ">";
            // The name is "Chart " + (shapeId - 1), so shapeId 2 gives "Chart 1". The c and r
            // prefixes are declared on c:chart itself because wsDr declares only xdr and a.
            return "<xdr:twoCellAnchor editAs=\"oneCell\">" + Marker("from", column, row) + Marker("to", column + width, row + height)
                + "<xdr:graphicFrame macro=\"\"><xdr:nvGraphicFramePr><xdr:cNvPr id=\"" + shapeId + "\" name=\"Chart " + (shapeId - 1) + "\"/><xdr:cNvGraphicFramePr/></xdr:nvGraphicFramePr>"
                + "<xdr:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"0\" cy=\"0\"/></xdr:xfrm>"
                + "<a:graphic><a:graphicData uri=\"" + ChartNs.NamespaceName + "\"><c:chart xmlns:c=\"" + ChartNs.NamespaceName + "\" xmlns:r=\"" + RelationshipNs.NamespaceName
                + "\" r:id=\"" + relationshipId + "\"/></a:graphicData></a:graphic></xdr:graphicFrame><xdr:clientData/></xdr:twoCellAnchor>";
        }

        /// <summary>Adds &lt;drawing r:id/&gt; to the worksheet at its place in the schema order.</summary>
        internal static void AddDrawingElement(XElement worksheet, XNamespace ns, XNamespace relationshipNs, string relationshipId)
        {
            AddXmlns(worksheet, "r", relationshipNs.NamespaceName);
            var drawing = new XElement(ns + "drawing", new XAttribute(relationshipNs + "id", relationshipId));
            // Inserted before the first element that must follow drawing, otherwise appended.
            // Elements that come before it in schema order stay where they are.
            var next = worksheet.Elements().FirstOrDefault(e => ElementsAfterDrawing.Contains(e.Name.LocalName));
            if (next == null)
                worksheet.Add(drawing);
            else
                next.AddBeforeSelf(drawing);
        }
    }
}
