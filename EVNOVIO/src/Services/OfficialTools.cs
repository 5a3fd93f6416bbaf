/*
 * Holds the shared helpers behind the file tools. They read tool arguments as text and write
 * results as JSON, copy files inside the working folder, turn plain text and CSV into Markdown,
 * and edit Office packages in memory. An Office file is unpacked by ReadZipEntries into a map from
 * normalized entry path to bytes. Its XML parts are then changed in that map: ReplaceInEntries
 * swaps text, ResolveWorksheet finds a sheet's part, and WriteCell sets one cell. RebuildZip packs
 * the whole map again before it is written over the file. ResolveTargetAbsolutePath decides
 * whether a write target counts as inside the working folder and gives its absolute path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZXing;
using ZXing.QrCode;
using EVNOVIO.Extensions;

namespace EVNOVIO.Services
{
    internal static partial class OfficialTools
    {
        /// <summary>
        /// Ten mebibytes, 10,485,760 bytes. ReadContentAsync refuses larger files, and
        /// CreateArtifactAsync refuses larger decoded payloads.
        /// </summary>
        private const long MaximumFileSize = 10L * 1024L * 1024L;

        // 在工作文件夹内复制文件（from → to，to 含文件名），目标已存在时覆盖。
        private static async Task<string> CopyFileAsync(JObject? args, StorageFolder? workingFolder)
        {
            string from = Value(args, "from");
            string to = Value(args, "to");
            if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to))
            {
                return Json(new { success = false, code = "INVALID_ARGS", message = "from 与 to 不能为空" });
            }

            try
            {
                // A null from ResolveFileAsync is reported as NOT_FOUND. Any exception while
                // reading or writing becomes COPY_FAILED with the exception text instead of
                // propagating.
                StorageFile sourceFile = await ResolveFileAsync(workingFolder, from);
                if (sourceFile == null)
                {
                    return Json(new { success = false, code = "NOT_FOUND", message = "源文件不存在：" + from });
                }

                // The bytes are read before the target is created, so copying a file onto
                // itself leaves it as it was.
                var bytes = await sourceFile.ReadBytesAsync();
                var newFile = await CreateFileAsync(workingFolder, to);
                // The bytes read above are written as they are, and the reported size is that
                // array's length.
                await newFile.WriteBytesInPlaceAsync(bytes);
                return Json(new { success = true, from, to, bytes = bytes.LongLength, message = to });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, code = "COPY_FAILED", message = ex.Message });
            }
        }

        /// <summary>
        /// Line endings are unified to LF, trailing whitespace is cut from each line, and blank
        /// lines are dropped. Every other line, whether it begins with |, #, -, * or anything else,
        /// is emitted unchanged. For example "a  \r\n\r\n  b" becomes "a" and "  b" on two lines,
        /// with the leading spaces kept. Null, empty or whitespace-only input gives an empty
        /// string.
        /// </summary>
        private static string ToMarkdown(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
            var lines = normalized.Split('\n');
            var output = new StringBuilder();
            foreach (var rawLine in lines)
            {
                var line = rawLine.TrimEnd();
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                if (line.StartsWith("|", StringComparison.Ordinal))
                {
                    output.AppendLine(line);
                    continue;
                }

                if (line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith("-", StringComparison.Ordinal) || line.StartsWith("*", StringComparison.Ordinal))
                {
                    output.AppendLine(line);
                    continue;
                }

                output.AppendLine(line);
            }

            // AppendLine leaves a newline after the last line, and TrimEnd removes it so the
            // result ends on text.
            return output.ToString().TrimEnd();
        }

        /// <summary>
        /// The first non-blank CSV line becomes the Markdown header row and the rest become body
        /// rows. Example: "a,b\n1" gives "| a | b |", then "| --- | --- |", then "| 1 |  |". Input
        /// with only blank lines gives an empty string. csv must not be null, since Replace is
        /// called on it directly.
        /// </summary>
        private static string CsvToMarkdown(string csv)
        {
            var normalized = csv.Replace("\r\n", "\n").Replace('\r', '\n');
            var lines = normalized.Split('\n').Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
            if (lines.Count == 0)
            {
                return string.Empty;
            }

            var rows = new List<List<string>>();
            foreach (var line in lines)
            {
                var cells = ParseCsvLine(line);
                if (cells != null)
                {
                    rows.Add(cells);
                }
            }

            if (rows.Count == 0)
            {
                return string.Empty;
            }

            // The column count comes from the longest row, so the header and the separator row are
            // widened to match it and shorter rows get empty cells.
            var colCount = rows.Max(row => row.Count);
            var output = new StringBuilder();
            output.AppendLine("| " + string.Join(" | ", PadRow(rows[0], colCount)) + " |");
            output.AppendLine("| " + string.Join(" | ", Enumerable.Repeat("---", colCount)) + " |");
            for (var index = 1; index < rows.Count; index++)
            {
                output.AppendLine("| " + string.Join(" | ", PadRow(rows[index], colCount)) + " |");
            }

            return output.ToString().TrimEnd();
        }

        /// <summary>
        /// Copies the row so the caller's list is left untouched, then pads it to count cells and
        /// turns null cells into empty strings. It also escapes | as \| so cell text cannot open an
        /// extra Markdown column. A row already longer than count keeps all its cells.
        /// </summary>
        private static List<string> PadRow(List<string> row, int count)
        {
            var adjusted = new List<string>(row);
            while (adjusted.Count < count)
            {
                adjusted.Add(string.Empty);
            }

            return adjusted.Select(cell => (cell ?? string.Empty).Replace("|", "\\|")).ToList();
        }

        /// <summary>
        /// Splits one line on commas that are outside double quotes. Inside quotes a doubled quote
        /// stands for one literal quote, and a single quote ends the quoting. Every cell is
        /// trimmed, quoted ones included. Examples: "p,q",r gives the cells p,q and r, and "say
        /// ""hi""" gives say "hi".
        /// </summary>
        private static List<string>? ParseCsvLine(string line)
        {
            var cells = new List<string>();
            var current = new StringBuilder();
            var inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                var ch = line[i];
                if (inQuotes)
                {
                    if (ch == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        {
                            current.Append('"');
                            i++;
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        current.Append(ch);
                    }
                    continue;
                }

                // A quote outside quoting starts a quoted run even in the middle of a cell, and
                // the quote itself is dropped, so x"y"z yields xyz.
                if (ch == '"')
                {
                    inQuotes = true;
                    continue;
                }

                if (ch == ',')
                {
                    cells.Add(current.ToString().Trim());
                    current.Clear();
                    continue;
                }

                current.Append(ch);
            }

            // The last cell has no comma after it, so it is added after the loop. An empty line
            // gives one empty cell, and a trailing comma gives a final empty cell. An unclosed
            // quote keeps the rest of the line, commas included, in the last cell.
            cells.Add(current.ToString().Trim());
            return cells;
        }

        // OpenXML：解壓後置換指定 XML 部件內的文字，再重新壓縮
        private static async Task<int> EditDocumentAsync(StorageFile file, string extension, List<KeyValuePair<string, string>> items)
        {
            // The package is read and unpacked before the extension is checked. An unsupported
            // extension returns 0 without writing anything.
            var bytes = await file.ReadBytesAsync();
            var entries = ReadZipEntries(bytes);
            int changed = 0;

            // 依副檔名決定要掃描的部件與命名空間
            string pathPrefix, namespacePrefix, elementName;
            switch (extension)
            {
                case ".docx":
                    pathPrefix = "word/document.xml";
                    namespacePrefix = "w";
                    elementName = "t";
                    break;
                case ".pptx":
                    pathPrefix = "ppt/slides/slide";
                    namespacePrefix = "a";
                    elementName = "t";
                    break;
                case ".xlsx":
                    pathPrefix = "xl/sharedStrings.xml";
                    namespacePrefix = "x";
                    elementName = "t";
                    break;
                default:
                    return 0;
            }

            // A count of zero returns before RebuildZip, so a file with no match is never
            // rewritten. Otherwise the count is the number of text elements changed, not the
            // number of occurrences.
            changed = ReplaceInEntries(entries, pathPrefix, namespacePrefix, elementName, items);
            if (changed == 0) return 0;

            // 把修改後的內容重新壓縮並寫回
            var rebuilt = RebuildZip(entries);
            await file.WriteBytesInPlaceAsync(rebuilt);
            return changed;
        }

        /// <summary>
        /// Unpacks every entry into memory, keyed by its full name with backslashes turned into
        /// forward slashes and compared ignoring case. When two entries map to the same key, the
        /// later one in the archive replaces the earlier. Callers then look up parts by paths such
        /// as word/document.xml.
        /// </summary>
        internal static Dictionary<string, byte[]> ReadZipEntries(byte[] bytes)
        {
            var result = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            using var source = new MemoryStream(bytes);
            using var archive = new ZipArchive(source, ZipArchiveMode.Read);
            foreach (var entry in archive.Entries)
            {
                var key = entry.FullName.Replace('\\', '/');
                using var stream = entry.Open();
                using var copy = new MemoryStream();
                stream.CopyTo(copy);
                result[key] = copy.ToArray();
            }
            return result;
        }

        /// <summary>
        /// Writes each map entry, name and bytes only, as a new archive entry with optimal
        /// compression, in the dictionary's enumeration order.
        /// </summary>
        internal static byte[] RebuildZip(Dictionary<string, byte[]> entries)
        {
            using var output = new MemoryStream();
            // Disposing the archive at the end of this block writes its closing records into the
            // stream. leaveOpen keeps the MemoryStream usable, so ToArray below returns the
            // finished zip.
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var entry in entries)
                {
                    var archiveEntry = archive.CreateEntry(entry.Key, CompressionLevel.Optimal);
                    using var stream = archiveEntry.Open();
                    stream.Write(entry.Value, 0, entry.Value.Length);
                }
            }

            return output.ToArray();
        }

        /// <summary>
        /// Chooses the parts to edit. A pathPrefix ending in .xml selects only that exact part. Any
        /// other prefix selects every entry that starts with it and ends in .xml, which for .pptx
        /// means ppt/slides/slide1.xml, slide2.xml and so on. In each part, every matching element
        /// has all items applied in list order, so a later item sees the text left by earlier ones.
        /// With A→B then B→C, the text A ends as C and counts once.
        /// </summary>
        private static int ReplaceInEntries(
            Dictionary<string, byte[]> entries,
            string pathPrefix,
            string namespacePrefix,
            string elementName,
            List<KeyValuePair<string, string>> items)
        {
            int changed = 0;
            var targetParts = new List<string>();
            // pathPrefix 以 .xml 結尾時為完整路徑（如 word/document.xml）
            bool exact = pathPrefix.EndsWith(".xml", StringComparison.OrdinalIgnoreCase);
            foreach (var key in entries.Keys)
            {
                if (exact)
                {
                    if (string.Equals(key, pathPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        targetParts.Add(key);
                    }
                }
                else if (key.StartsWith(pathPrefix, StringComparison.OrdinalIgnoreCase)
                    && key.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    targetParts.Add(key);
                }
            }

            foreach (var part in targetParts)
            {
                XDocument document;
                using (var input = new MemoryStream(entries[part])) { document = XDocument.Load(input); }
                // The prefix is looked up on the root element. When the root does not declare it,
                // the root's default namespace is used, and a document with neither matches
                // elements that have no namespace.
                var ns = document.Root?.GetNamespaceOfPrefix(namespacePrefix) ?? document.Root?.GetDefaultNamespace() ?? XNamespace.None;
                var target = ns == XNamespace.None ? XName.Get(elementName) : XName.Get(elementName, ns.NamespaceName);
                bool partChanged = false;
                // The elements are copied to a list first because setting Value replaces their
                // child nodes while they are still being walked.
                foreach (var element in document.Descendants(target).ToList())
                {
                    var original = element.Value ?? string.Empty;
                    var replaced = original;
                    foreach (var item in items)
                    {
                        // Replacement works on one element's text at a time, so search text split
                        // across two runs is not found. An item whose original is empty makes
                        // string.Replace throw, and that exception leaves this method.
                        replaced = replaced.Replace(item.Key, item.Value);
                    }
                    if (!string.Equals(replaced, original, StringComparison.Ordinal))
                    {
                        element.Value = replaced;
                        partChanged = true;
                        changed++;
                    }
                }
                // Only parts that changed are serialized back into the map; untouched parts keep
                // their original bytes.
                if (partChanged)
                {
                    using var output = new MemoryStream();
                    document.Save(output);
                    entries[part] = output.ToArray();
                }
            }
            return changed;
        }

        /// <summary>
        /// If SafeRelativeSegments accepts fileId, it is joined to the working folder, or to the
        /// temp directory when there is none, and insideWorkingFolder becomes true. Otherwise a
        /// path containing a colon or starting with a backslash is taken as absolute, and anything
        /// else is joined the same way as above. Null comes back only when this second attempt
        /// throws.
        /// </summary>
        private static string? ResolveTargetAbsolutePath(StorageFolder? workingFolder, string fileId, out bool insideWorkingFolder)
        {
            insideWorkingFolder = false;
            try
            {
                if (LocalComputerService.SafeRelativeSegments(fileId) != null)
                {
                    insideWorkingFolder = true;
                    if (workingFolder != null)
                        return Path.GetFullPath(Path.Combine(workingFolder.Path, fileId));
                    return Path.GetFullPath(Path.Combine(Path.GetTempPath(), fileId));
                }
            }
            catch { }

            try
            {
                string fullPath;
                // For example C:\data\a.txt resolves to itself, while a relative name is
                // normalized against the working folder or temp directory.
                if (fileId.Contains(":") || fileId.StartsWith("\\", StringComparison.Ordinal))
                    fullPath = Path.GetFullPath(fileId);
                else if (workingFolder != null)
                    fullPath = Path.GetFullPath(Path.Combine(workingFolder.Path, fileId));
                else
                    fullPath = Path.GetFullPath(Path.Combine(Path.GetTempPath(), fileId));
                return fullPath;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Reads the number from a slide part name: ppt/slides/slide12.xml gives slide12.xml, then
        /// 12. A name that is not "slide" followed by digits, such as slideLayout1.xml (leaving
        /// "Layout1"), gives 0, which callers filter out.
        /// </summary>
        internal static int SlideNumber(string part)
            => int.TryParse(Path.GetFileName(part).Replace("slide", "").Replace(".xml", ""), out var n) ? n : 0;

        /// <summary>
        /// Declares the prefix on root only when no xmlns attribute for it exists yet. Calling it
        /// twice adds one attribute, and an existing declaration keeps its URI.
        /// </summary>
        private static void AddXmlns(XElement root, string prefix, string namespaceUri)
        {
            if (root.Attribute(XNamespace.Xmlns + prefix) == null)
                root.Add(new XAttribute(XNamespace.Xmlns + prefix, namespaceUri));
        }

        // 寫入單一儲存格：= 開頭為公式，可解析為數字則寫數值，否則寫 inlineStr
        private static bool WriteCell(XDocument document, XNamespace x, string reference, string value)
        {
            // rowNumber and column come from CellRow and ColumnIndex. A row below 1, a negative
            // column or a sheet without sheetData is refused with false and nothing is changed.
            int rowNumber = CellRow(reference);
            int column = ColumnIndex(reference);
            if (rowNumber < 1 || column < 0)
                return false;

            var sheetData = document.Root?.Element(x + "sheetData");
            if (sheetData == null)
                return false;

            // Rows are kept in ascending r order. A missing row goes before the first row with a
            // larger number, or is appended when none is larger, so row 3 added to rows 1, 2 and 5
            // lands between 2 and 5.
            var row = sheetData.Elements(x + "row").FirstOrDefault(el => (int?)el.Attribute("r") == rowNumber);
            if (row == null)
            {
                row = new XElement(x + "row", new XAttribute("r", rowNumber));
                var nextRow = sheetData.Elements(x + "row").FirstOrDefault(el => (int?)el.Attribute("r") > rowNumber);
                if (nextRow == null)
                    sheetData.Add(row);
                else
                    nextRow.AddBeforeSelf(row);
            }

            // The cell is matched by its reference, ignoring case. A new cell goes before the
            // first cell with a greater column index, which keeps the cells of a row in column
            // order.
            var cell = row.Elements(x + "c").FirstOrDefault(el =>
                string.Equals((string?)el.Attribute("r"), reference, StringComparison.OrdinalIgnoreCase));
            if (cell == null)
            {
                cell = new XElement(x + "c", new XAttribute("r", reference));
                var nextCell = row.Elements(x + "c").FirstOrDefault(el => ColumnIndex((string?)el.Attribute("r") ?? string.Empty) > column);
                if (nextCell == null)
                    row.Add(cell);
                else
                    nextCell.AddBeforeSelf(cell);
            }

            // RemoveNodes clears the old value, formula or inline string but keeps attributes such
            // as a style. The t attribute is set again in each branch below.
            cell.RemoveNodes();
            // "=SUM(A1:A3)" stores the formula SUM(A1:A3) with t=str. "==x" is not a formula and
            // not a number, so it becomes inline text ==x. "1e3" parses with the invariant culture
            // and is stored as 1000. "1,5" is not a number under these styles, so it is stored as
            // text.
            if (value.StartsWith("=", StringComparison.Ordinal) && !value.StartsWith("==", StringComparison.Ordinal))
            {
                cell.SetAttributeValue("t", "str");
                cell.Add(new XElement(x + "f", value.Substring(1)));
            }
            else if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number))
            {
                cell.SetAttributeValue("t", null);
                cell.Add(new XElement(x + "v", number.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
            }
            else
            {
                // xml:space="preserve" keeps leading and trailing spaces of the inline text.
                cell.SetAttributeValue("t", "inlineStr");
                cell.Add(new XElement(x + "is",
                    new XElement(x + "t",
                        new XAttribute(XNamespace.Xml + "space", "preserve"),
                        value)));
            }
            return true;
        }

        // 解出工作表對應（依名稱或索引）
        private static Tuple<string, string>? ResolveWorksheet(
            Dictionary<string, byte[]> entries, string? sheetParam)
        {
            // 讀取 workbook.xml
            if (!entries.TryGetValue("xl/workbook.xml", out var wbBytes))
                return null;

            // A workbook.xml that fails to parse gives null, the same result as a missing one.
            XDocument wbDoc;
            try
            {
                using (var input = new MemoryStream(wbBytes))
                    wbDoc = XDocument.Load(input);
            }
            catch { return null; }

            XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

            // Sheets are taken in workbook order from the sheets element; a workbook listing none
            // gives null.
            var sheets = wbDoc.Root?.Element(x + "sheets")?.Elements(x + "sheet").ToList();
            if (sheets == null || sheets.Count == 0) return null;

            // 找到目標工作表
            XElement? target = null;
            // With a sheet argument, the name is tried first, ignoring case, and then a 1-based
            // position. With sheets A and B, "b" and "2" both select B, but a sheet literally
            // named 2 wins over position 2. An unmatched argument gives null instead of falling
            // back, and no argument selects the first sheet.
            if (!string.IsNullOrWhiteSpace(sheetParam))
            {
                // 依名稱比對
                target = sheets.FirstOrDefault(s =>
                    string.Equals((string?)s.Attribute("name"), sheetParam, StringComparison.OrdinalIgnoreCase));

                // 依索引（1-based）比對
                if (target == null && int.TryParse(sheetParam, out int idx) && idx >= 1 && idx <= sheets.Count)
                    target = sheets[idx - 1];

                if (target == null) return null;
            }
            else
            {
                target = sheets[0];
            }

            // 取得關聯 ID
            var rId = (string?)target.Attribute(r + "id");
            // Sheet1 is used only when the sheet element has no name attribute. The tuple returns
            // the part path first and this name second.
            var sheetName = (string?)target.Attribute("name") ?? "Sheet1";

            // 解析關聯 檔案
            string? targetPath = null;
            // The sheet's r:id is looked up among the workbook relationships. Without that part,
            // or without a Relationship carrying that Id, the target stays empty and null is
            // returned.
            if (entries.TryGetValue("xl/_rels/workbook.xml.rels", out var relsBytes))
            {
                try
                {
                    XDocument relsDoc;
                    using (var input = new MemoryStream(relsBytes))
                        relsDoc = XDocument.Load(input);
                    XNamespace rel = "http://schemas.openxmlformats.org/package/2006/relationships";
                    var relationship = relsDoc.Root?.Elements(rel + "Relationship")
                        .FirstOrDefault(e => (string?)e.Attribute("Id") == rId);
                    targetPath = (string?)relationship?.Attribute("Target");
                }
                catch { return null; }
            }

            if (string.IsNullOrWhiteSpace(targetPath))
                return null;

            // 正規化路徑
            targetPath = targetPath.Replace('\\', '/').TrimStart('/');
            // worksheets/sheet1.xml becomes xl/worksheets/sheet1.xml, and
            // /xl/worksheets/sheet1.xml loses its slash to give the same path. The resulting part
            // must also exist in the unpacked entries.
            if (!targetPath.StartsWith("xl/", StringComparison.OrdinalIgnoreCase))
                targetPath = "xl/" + targetPath;

            if (!entries.ContainsKey(targetPath))
                return null;

            return Tuple.Create(targetPath, sheetName);
        }

        /// <summary>
        /// Joins the workbook's non-empty sheet names, in order, with the Chinese enumeration
        /// comma. A missing or unreadable workbook, or one with no named sheets, gives an empty
        /// string.
        /// </summary>
        internal static string ListSheetNames(Dictionary<string, byte[]> entries)
        {
            if (!entries.TryGetValue("xl/workbook.xml", out var wbBytes))
                return string.Empty;
            try
            {
                using (var input = new MemoryStream(wbBytes))
                {
                    var wbDoc = XDocument.Load(input);
                    XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                    var sheets = wbDoc.Root?.Element(x + "sheets")?.Elements(x + "sheet").ToList();
                    if (sheets == null) return string.Empty;
                    var names = sheets
                        .Select(s => (string?)s.Attribute("name"))
                        .Where(n => !string.IsNullOrWhiteSpace(n))
                        .ToList();
                    return names.Count == 0 ? string.Empty : string.Join("、", names);
                }
            }
            catch { return string.Empty; }
        }

        // A tool argument as text (empty when absent) and a tool result as JSON; a file name's
        // extension as DocumentTextExtractor reads it.
        private static string Value(JObject? args, string key) => args?[key]?.Value<string>() ?? string.Empty;

        private static string Json(object value) => JsonConvert.SerializeObject(value);

        private static string GetExtension(string fileName) => DocumentTextExtractor.GetExtension(fileName);
    }
}
