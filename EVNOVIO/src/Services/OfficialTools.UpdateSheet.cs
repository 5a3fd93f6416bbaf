/*
 * Writes cell values into one worksheet of an xlsx file in the working folder, can append bar,
 * line or pie charts to it, and then overwrites the file in place. The arguments are checked
 * first. The whole file is then read into memory and its zip entries are split into a map of part
 * paths to bytes. The worksheet XML is edited with LINQ to XML, and new chart, drawing,
 * relationship and content-type parts are added to the map. The zip is rebuilt from that map and
 * written back. Checks that fail before the main try block return a JSON error object, and
 * exceptions inside it become UPDATE_FAILED.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Storage;

namespace EVNOVIO.Services
{
    internal static partial class OfficialTools
    {
        /// <summary>
        /// Returns a JSON string. args must hold file_id and a cells object, and may hold sheet and
        /// a charts array.
        /// </summary>
        public static async Task<string> UpdateSheetAsync(JObject args, StorageFolder workingFolder)
        {
            var id = Value(args, "file_id");
            if (string.IsNullOrWhiteSpace(id))
                return Json(new { success = false, error = "INVALID_ARGS", hint = "file_id 不能为空" });
            // cells must be a JSON object mapping cell references to values. An array or a missing
            // key fails the cast and is rejected.
            var cells = args?["cells"] as JObject;
            if (cells == null || cells.Count == 0)
                return Json(new { success = false, error = "INVALID_ARGS", hint = "cells 不能为空（至少一个单元格，如 {\"B11\":\"=SUM(B2:B10)\"}）" });

            var file = await ResolveFileAsync(workingFolder, id);
            if (file == null)
                return Json(new { success = false, error = "NOT_FOUND", hint = "工作目录中找不到文件：" + id });
            if (GetExtension(file.Name) != ".xlsx")
                return Json(new { success = false, error = "UNSUPPORTED_FORMAT", hint = "update_sheet 仅支持 xlsx" });

            try
            {
                // The size is checked before reading, because the whole file is buffered into
                // memory below.
                var size = (await file.GetBasicPropertiesAsync()).Size;
                if (size > MaximumFileSize)
                    return Json(new { success = false, error = "FILE_TOO_LARGE", hint = "文件超过 10MB 限制" });

                byte[] bytes;
                using (var stream = await file.OpenStreamForReadAsync())
                using (var ms = new MemoryStream())
                {
                    await stream.CopyToAsync(ms);
                    bytes = ms.ToArray();
                }

                // zip maps each part path to its bytes. Later steps change the package only by
                // replacing or adding entries in this map, and RebuildZip writes them all back.
                var zip = ReadZipEntries(bytes);
                var requestedSheet = Value(args, "sheet");
                // Item1 of the result is the worksheet part path and Item2 its display name. When
                // no sheet is requested, the hint reports that the default first sheet was not
                // found.
                var sheet = ResolveWorksheet(zip, requestedSheet);
                if (sheet == null)
                {
                    var names = ListSheetNames(zip);
                    return Json(new
                    {
                        success = false,
                        error = "SHEET_NOT_FOUND",
                        hint = "找不到工作表：" + (requestedSheet.Length == 0 ? "（默认第一个）" : requestedSheet)
                            + (string.IsNullOrWhiteSpace(names) ? "" : "。可用工作表：" + names)
                    });
                }

                var sheetPath = sheet.Item1;
                var sheetName = sheet.Item2;
                XDocument sheetXml;
                using (var sheetStream = new MemoryStream(zip[sheetPath]))
                {
                    sheetXml = XDocument.Load(sheetStream);
                }
                // The cell readers below resolve shared-string cells through this list.
                sheetXml.AddAnnotation(ReadSharedStrings(zip));
                XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                XNamespace relNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

                int updated = 0;
                // Cells are written sorted by row and then by column. For example, keys C2, A10
                // and B2 are written as B2, C2, A10.
                foreach (var p in cells.Properties().OrderBy(x => CellRow(x.Name)).ThenBy(x => ColumnIndex(x.Name)))
                {
                    var cellRef = p.Name.Trim().ToUpperInvariant();
                    // A JSON null becomes an empty string. Numbers and booleans are converted to
                    // their string form.
                    var value = p.Value?.Value<string>() ?? string.Empty;
                    // The count includes only the cells for which WriteCell reports success.
                    if (WriteCell(sheetXml, ns, cellRef, value))
                        updated++;
                }

                int chartsAdded = 0;
                var charts = args?["charts"] as JArray;
                if (charts != null && charts.Count > 0)
                {
                    // This returns before anything is saved, so the cell writes above are also
                    // lost when the sheet already has a drawing.
                    if (sheetXml.Root?.Elements().Any(e => e.Name.LocalName == "drawing" || e.Name.LocalName == "drawingHF") == true)
                        return Json(new { success = false, error = "CHART_CONFLICT", hint = "该工作表已有图形对象，无法再追加图表" });

                    // New drawing and chart parts take the next free number for their path prefix,
                    // so existing parts are not overwritten.
                    var drawingIndex = NextPartIndex(zip, "xl/drawings/drawing");
                    var drawingPath = "xl/drawings/drawing" + drawingIndex + ".xml";
                    var sheetRelsPath = "xl/worksheets/_rels/" + Path.GetFileName(sheetPath) + ".rels";
                    var drawingRelsPath = "xl/drawings/_rels/drawing" + drawingIndex + ".xml.rels";
                    var sheetQualified = QuoteSheetName(sheetName);
                    var chartIndex = NextPartIndex(zip, "xl/charts/chart");
                    var chartPaths = new List<string>();
                    var anchorXml = new System.Text.StringBuilder();
                    // shapeId starts at 2 and goes up by one for each chart anchor.
                    int shapeId = 2;
                    int topRow = 0;

                    // 追加到现有内容之下。
                    var usedCells = new List<Tuple<int, int>>();
                    // The occupied area includes the cells just written, because sheetXml already
                    // holds them.
                    var sheetData = sheetXml.Root?.Element(ns + "sheetData");
                    if (sheetData != null)
                    {
                        foreach (var row in sheetData.Elements(ns + "row"))
                            foreach (var cell in row.Elements(ns + "c"))
                            {
                                // Item1 is the column and Item2 the row. A negative part marks a
                                // reference that could not be parsed, and such cells are skipped.
                                var r = ParseCellRef((string)cell.Attribute("r") ?? string.Empty);
                                if (r.Item1 >= 0 && r.Item2 >= 0)
                                    usedCells.Add(r);
                            }
                    }
                    int lastUsedRow = usedCells.Count == 0 ? 0 : usedCells.Max(u => u.Item2);

                    // Holds the (column, row, width, height) of each chart placed in this call, so
                    // later charts avoid earlier ones.
                    var occupied = new List<Tuple<int, int, int, int>>();

                    foreach (var item in charts)
                    {
                        // Entries that are not JSON objects are skipped without an error.
                        if (!(item is JObject c))
                            continue;

                        var type = (c.Value<string>("type") ?? "bar").ToLowerInvariant();
                        var range = c.Value<string>("range") ?? string.Empty;
                        var title = c.Value<string>("title") ?? string.Empty;
                        var position = c.Value<string>("position");
                        if (type != "bar" && type != "line" && type != "pie") type = "bar";
                        // A bad range on any chart fails the whole call, and nothing is saved,
                        // including charts already built in this loop.
                        if (range.Length == 0 || !ParseRange(range, out var mainCol, out var dataStart, out var maxCol, out var dataEnd))
                            return Json(new { success = false, error = "INVALID_ARGS", hint = "图表 range 格式无效：" + range });
                        // Swapping lets reversed ranges such as B10:B2 act like B2:B10.
                        if (dataEnd < dataStart)
                        {
                            int t = dataEnd; dataEnd = dataStart; dataStart = t;
                        }
                        if (maxCol < mainCol)
                        {
                            int t = maxCol; maxCol = mainCol; mainCol = t;
                        }

                        // mainCol is 1-based, hence the - 1. For range B2:B10 the values are
                        // $B$2:$B$10 and the categories are $A$2:$A$10, taken from the column to
                        // the left. A range in column A has no categories.
                        var valuesRef = "$" + GetColumnName(mainCol - 1) + "$" + dataStart + ":$" + GetColumnName(maxCol - 1) + "$" + dataEnd;
                        var catsRef = mainCol > 1
                            ? "$" + GetColumnName(mainCol - 2) + "$" + dataStart + ":$" + GetColumnName(maxCol - 2) + "$" + dataEnd
                            : null;

                        // 表头当作坐标轴标题和系列名称。
                        string catTitle = null, valTitle = null, serName = null, serNameRef = null;
                        // Pie charts get no axis titles and no series name.
                        if (type != "pie")
                        {
                            if (mainCol > 1)
                                catTitle = GetHeaderText(sheetXml, ns, mainCol - 2, dataStart);
                            valTitle = GetHeaderText(sheetXml, ns, mainCol - 1, dataStart);
                            if (!string.IsNullOrWhiteSpace(valTitle))
                            {
                                // The series name points at the header row that GetHeaderRow finds
                                // above the data, in the value column.
                                serNameRef = "$" + GetColumnName(mainCol - 1) + "$" + GetHeaderRow(sheetXml, ns, mainCol - 1, dataStart);
                                serName = StripUnitSuffix(valTitle);
                                if (string.IsNullOrWhiteSpace(serName)) serName = title;
                            }
                        }

                        // 自动布局：按数据量估算图表占用的行列范围。
                        var dataCount = dataEnd - dataStart + 1;
                        // Integer division sets the size. For 20 data rows, spanW = 5 + 2 = 7
                        // columns and spanH = 9 + 5 = 14 rows. They are held between 5 and 9, and
                        // between 9 and 16.
                        var spanW = Math.Min(9, Math.Max(5, 5 + dataCount / 8));
                        var spanH = Math.Min(16, Math.Max(9, 9 + dataCount / 4));
                        int colStart, rowStart;
                        if (!string.IsNullOrWhiteSpace(position))
                        {
                            // Negative parts from an unparsable position are clamped to 0.
                            var pos = ParseCellRef(position);
                            colStart = Math.Max(pos.Item1, 0);
                            rowStart = Math.Max(pos.Item2, 0);
                        }
                        else
                        {
                            colStart = 0;
                            rowStart = lastUsedRow + 2;
                        }
                        // 平移直到不与数据区及已有图表重叠。
                        for (int guard = 0; guard < 80 && OverlapsData(usedCells, occupied, colStart, rowStart, spanW, spanH); guard++)
                        {
                            // Each try moves one chart width to the right. Past column 32 it wraps
                            // to column 0 and moves down one chart height. After 80 tries the last
                            // position is used as it is.
                            colStart += spanW;
                            if (colStart > 32) { colStart = 0; rowStart += spanH; }
                        }
                        occupied.Add(Tuple.Create(colStart, rowStart, spanW, spanH));

                        NormalizeNumericCells(sheetXml, ns, mainCol - 1, dataStart, dataEnd);

                        var cats = new List<string>();
                        var vals = new List<string>();
                        // Rows are passed as r - 1 to GetCellText. The texts are stored as cached
                        // categories and values inside the chart XML.
                        for (var r = dataStart; r <= dataEnd; r++)
                        {
                            if (mainCol > 1) cats.Add(GetCellText(sheetXml, ns, mainCol - 2, r - 1) ?? "");
                            vals.Add(GetCellText(sheetXml, ns, mainCol - 1, r - 1) ?? "");
                        }

                        var chartPath = "xl/charts/chart" + chartIndex + ".xml";
                        // The chart part holds both the sheet formulas and the cached values
                        // gathered above.
                        zip[chartPath] = System.Text.Encoding.UTF8.GetBytes(BuildChartXml(type, sheetQualified, valuesRef, catsRef, title, catTitle, valTitle, serName, serNameRef, cats, vals));
                        chartPaths.Add(chartPath);

                        // Anchor relationship ids run rId1, rId2 and so on in chart order. They
                        // must match the ids written into the drawing rels below, which use the
                        // same order as chartPaths.
                        anchorXml.Append(BuildChartAnchor(colStart, rowStart, spanW, spanH, shapeId++, "rId" + (chartsAdded + 1)));
                        chartIndex++;
                        chartsAdded++;
                    }

                    // 工作表关系表
                    string rels;
                    // The sheet's existing rels part is reused when present. Otherwise an empty
                    // Relationships document is started.
                    if (zip.TryGetValue(sheetRelsPath, out var rb))
                        rels = System.Text.Encoding.UTF8.GetString(rb);
                    else
                        rels = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                               "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"></Relationships>";
                    // The drawing is linked under the fixed id rIdDrw, which the drawing element
                    // added to the sheet refers to. The link is added only if no relationship
                    // already targets this drawing.
                    if (rels.IndexOf("Target=\"../drawings/drawing" + drawingIndex + ".xml\"", StringComparison.Ordinal) < 0)
                    {
                        rels = rels.Replace("</Relationships>",
                            "<Relationship Id=\"rIdDrw\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/drawing\" Target=\"../drawings/drawing" + drawingIndex + ".xml\"/>" +
                            "</Relationships>");
                        zip[sheetRelsPath] = System.Text.Encoding.UTF8.GetBytes(rels);
                    }

                    // 图形部件的关系表及锚点
                    var drawingXml = new System.Text.StringBuilder();
                    drawingXml.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
                    drawingXml.Append("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
                    for (int i = 0; i < chartPaths.Count; i++)
                    {
                        var name = Path.GetFileName(chartPaths[i]);
                        drawingXml.Append("<Relationship Id=\"rId" + (i + 1) + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/chart\" Target=\"../charts/" + name + "\"/>");
                    }
                    drawingXml.Append("</Relationships>");
                    zip[drawingRelsPath] = System.Text.Encoding.UTF8.GetBytes(drawingXml.ToString());
                    // All chart anchors go into a single drawing part.
                    zip[drawingPath] = System.Text.Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">" + (anchorXml == null ? null : anchorXml.ToString()) + "</xdr:wsDr>");

                    // 工作表中增加 drawing 引用
                    if (sheetXml.Root != null)
                        AddDrawingElement(sheetXml.Root, ns, relNs, "rIdDrw");

                    // 内容类型
                    if (zip.TryGetValue("[Content_Types].xml", out var ct))
                    {
                        // Each new chart and drawing part gets a content-type override unless its
                        // PartName is already listed. If [Content_Types].xml is missing, no
                        // overrides are added.
                        var types = System.Text.Encoding.UTF8.GetString(ct);
                        foreach (var chartPath in chartPaths)
                        {
                            var ov = "<Override PartName=\"/" + chartPath + "\" ContentType=\"application/vnd.openxmlformats-officedocument.drawingml.chart+xml\"/>";
                            if (types.IndexOf("PartName=\"/" + chartPath + "\"", StringComparison.OrdinalIgnoreCase) < 0)
                                types = types.Replace("</Types>", ov + "</Types>");
                        }
                        var dlOv = "<Override PartName=\"/" + drawingPath + "\" ContentType=\"application/vnd.openxmlformats-officedocument.drawing+xml\"/>";
                        if (types.IndexOf("PartName=\"/" + drawingPath + "\"", StringComparison.OrdinalIgnoreCase) < 0)
                            types = types.Replace("</Types>", dlOv + "</Types>");
                        zip["[Content_Types].xml"] = System.Text.Encoding.UTF8.GetBytes(types);
                    }

                    // This equals the loop's own count, because each chart that is built adds one
                    // path.
                    chartsAdded = chartPaths.Count;
                }

                using (var ms = new MemoryStream())
                {
                    // The sheet is saved after the chart step so that the drawing element is
                    // included.
                    sheetXml.Save(ms);
                    zip[sheetPath] = ms.ToArray();
                }

                var output = RebuildZip(zip);
                using (var os = await file.OpenStreamForWriteAsync())
                {
                    // Truncating first ensures that a shorter output leaves none of the old file's
                    // bytes behind.
                    os.SetLength(0);
                    await os.WriteAsync(output, 0, output.Length);
                    await os.FlushAsync();
                }

                var msg = "已更新工作表 " + sheetName + "：" + updated + " 个单元格" + (chartsAdded > 0 ? "，" + chartsAdded + " 个图表" : string.Empty);
                return Json(new { success = true, file_id = id, sheet = sheetName, cells_updated = updated, charts_added = chartsAdded, message = msg });
            }
            catch (Exception ex)
            {
                // Parse, zip or I/O errors come back as UPDATE_FAILED with the exception message.
                return Json(new { success = false, error = "UPDATE_FAILED", hint = ex.Message });
            }
        }
    }
}
