/*
 * Turns an attached .docx, .xlsx, .pptx or .pdf file into plain text of bounded length.
 * ExtractTextAsync picks a route by lower-cased extension. The three OpenXML formats are opened as
 * ZIP archives, and their XML parts are parsed through LoadXml and walked for text nodes. PDF
 * bytes are read whole, every stream section is inflated where possible, and the results are
 * searched for text-showing operators. Each supported route ends in TrimText, and exceptions come
 * back as a message string, so the caller gets a string in every case. The class holds no mutable
 * state, only constants, XML namespaces and one compiled regex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Windows.Storage;

namespace EVNOVIO.Services
{
    /// <summary>
    /// 附件文档文本提取器：支持 .docx / .xlsx / .pptx / .pdf
    /// .docx / .xlsx / .pptx 为 OpenXML，本质是 ZIP 包，直接解包读取 XML 节点抽文本；
    /// .pdf 先尝试解压各数据流，再从内容流里抓 Tj / TJ 操作符。
    /// </summary>
    public static class DocumentTextExtractor
    {
        /// <summary>
        /// Upper bound on returned characters; TrimText cuts anything longer.
        /// </summary>
        private const int MaxTextLength = 30000;   // 避免超大文本拖慢检测
        /// <summary>
        /// 50 MB limit used in three places: the PDF file size before reading, the characters per
        /// XML part in LoadXml, and the inflated size of a single PDF stream in TryInflate.
        /// </summary>
        private const long MaxFileSize = 50L * 1024 * 1024;

        /// <summary>
        /// OpenXML namespaces. Elements are looked up by namespace plus local name, so a part that
        /// uses a different namespace yields no text.
        /// </summary>
        private static readonly XNamespace WordNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private static readonly XNamespace SpreadsheetNamespace = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace DrawingNamespace = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private static readonly XNamespace RelationshipsNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        /// <summary>
        /// Group 1 captures the body of a single literal string followed by Tj. Group 2 captures
        /// the inside of an array followed by TJ; the array may hold parenthesised strings mixed
        /// with kerning numbers. Backslash escapes inside parentheses are kept intact for
        /// DecodePdfString.
        /// </summary>
        private static readonly Regex PdfTextRegex = new Regex(
            @"\(((?:[^()\\]|\\.)*)\)\s*Tj|\[((?:\((?:[^()\\]|\\.)*\)|[^\[\]()])*)\]\s*TJ",
            RegexOptions.Compiled);

        public static bool IsSupportedDocument(string fileName)
        {
            // Uses the same extension rule and the same four extensions as the switch in
            // ExtractTextAsync, so a name accepted here is never sent to the default branch.
            var ext = GetExtension(fileName);
            return ext == ".docx" || ext == ".xlsx" || ext == ".pptx" || ext == ".pdf";
        }

        /// <summary>异步读取本地 StorageFile 并返回纯文本；不支持的格式或读取错误会返回说明文字。</summary>
        public static async Task<string> ExtractTextAsync(StorageFile file)
        {
            // Nothing here rethrows. Bad archives, bad XML and the oversized-PDF check all end up
            // as text starting with 读取文档失败, which a caller can only tell apart from real content
            // by reading it.
            try
            {
                switch (GetExtension(file.Name))
                {
                    case ".docx":
                        using (var s = await file.OpenStreamForReadAsync())
                            return TrimText(ExtractDocx(s));
                    case ".xlsx":
                        using (var s = await file.OpenStreamForReadAsync())
                            return TrimText(ExtractXlsx(s));
                    case ".pptx":
                        using (var s = await file.OpenStreamForReadAsync())
                            return TrimText(ExtractPptx(s));
                    // Only PDF goes through ReadAllBytesAsync and its file-size check; the ZIP
                    // formats stream straight from the file.
                    case ".pdf":
                        var pdfBytes = await ReadAllBytesAsync(file);
                        return TrimText(ExtractPdf(pdfBytes));
                    default:
                        return "错误：不支持该文档格式（仅支持 docx / xlsx / pptx / pdf）。";
                }
            }
            catch (Exception ex)
            {
                return $"读取文档失败: {ex.Message}";
            }
        }

        internal static string GetExtension(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return string.Empty;
            // LastIndexOf means only the final suffix counts: "a.tar.docx" gives ".docx",
            // "report.PDF" gives ".pdf", and a name without a dot gives an empty string.
            int idx = fileName.LastIndexOf('.');
            return idx < 0 ? string.Empty : fileName.Substring(idx).ToLowerInvariant();
        }

        private static string TrimText(string text)
        {
            // Null input becomes an empty string. Trimming happens before the length check, so
            // leading and trailing whitespace never uses up the limit.
            string result = (text ?? string.Empty).Trim();
            if (result.Length > MaxTextLength)
                result = result.Substring(0, MaxTextLength) + "\n\n[内容过长，已截断]";
            return result;
        }

        private static XDocument LoadXml(Stream stream)
        {
            // XmlResolver is null, so external resources are not fetched. MaxCharactersInDocument
            // limits each parsed part to MaxFileSize characters, and going over that makes the
            // load throw, which ExtractTextAsync turns into a message.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Parse,
                XmlResolver = null,
                IgnoreWhitespace = true,
                MaxCharactersFromEntities = 10000000,
                MaxCharactersInDocument = MaxFileSize
            };
            using (var reader = XmlReader.Create(stream, settings))
                return XDocument.Load(reader);
        }

        // ───────────────────— docx —───────────────────— //

        internal static string ExtractDocx(Stream stream)
        {
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                // Only the main body part is read, so headers, footers, footnotes and comments
                // stored in other parts are not extracted.
                var doc = zip.GetEntry("word/document.xml");
                if (doc == null) return "(文档中未找到正文内容)";

                using (var xmlStream = doc.Open())
                {
                    var xdoc = LoadXml(xmlStream);
                    var sb = new StringBuilder();
                    // 段落粒度：w:p 下的所有 w:t（含 w:r 链接 / 超链接），最后按段落换行
                    foreach (var para in xdoc.Descendants(WordNamespace + "p"))
                    {
                        // Joins every run text in the paragraph with no separator, because Word
                        // can split one word across several runs. Each table cell paragraph
                        // therefore becomes its own line.
                        var line = string.Concat(para.Descendants(WordNamespace + "t").Select(t => t.Value));
                        if (!string.IsNullOrWhiteSpace(line))
                            sb.AppendLine(line);
                    }
                    return sb.ToString();
                }
            }
        }

        // ───────────────────— xlsx —───────────────────— //

        internal static string ExtractXlsx(Stream stream)
        {
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                // 1) 读取共享字符串表（sharedStrings.xml）
                var sharedStrings = new List<string>();
                var sharedEntry = zip.GetEntry("xl/sharedStrings.xml");
                if (sharedEntry != null)
                {
                    using (var s = sharedEntry.Open())
                    {
                        var sdoc = LoadXml(s);
                        // 每个 <si> 可能包含多个 <t>（富文本分段），需拼接
                        sharedStrings = sdoc.Root.Elements(SpreadsheetNamespace + "si")
                            .Select(si => string.Concat(si.Descendants(SpreadsheetNamespace + "t").Select(t => t.Value)))
                            .ToList();
                    }
                }

                // 2) 按 workbook.xml 中 sheet 顺序读取各 worksheet
                var sheetFiles = new List<string>();
                // Kept parallel to sheetFiles, one entry per <sheet> element, so index i in both
                // lists describes the same sheet.
                var sheetNames = new List<string>();
                var wbEntry = zip.GetEntry("xl/workbook.xml");
                if (wbEntry != null)
                {
                    using (var s = wbEntry.Open())
                    {
                        var doc = LoadXml(s);
                        foreach (var sheet in doc.Root.Descendants(SpreadsheetNamespace + "sheet"))
                        {
                            sheetNames.Add((string)sheet.Attribute("name") ?? "Sheet");
                            var relId = (string)sheet.Attribute(RelationshipsNamespace + "id");
                            // An unresolved sheet still adds an empty path instead of being
                            // dropped, so the two lists stay aligned; the output loop skips it.
                            sheetFiles.Add(ResolveSheetTarget(zip, relId) ?? string.Empty);
                        }
                    }
                }

                // 3) 没拿到 workbook → 退回逐个扫描 worksheet 文件
                if (sheetFiles.Count == 0)
                {
                    // Used when workbook.xml is missing or lists no sheets. The prefix and suffix
                    // filters exclude the .rels files under xl/worksheets/_rels/. Order is plain
                    // ordinal on the path, and every sheet is labelled "Sheet".
                    sheetFiles = zip.Entries
                        .Where(e => e.FullName.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase)
                                 && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                        .OrderBy(e => e.FullName, StringComparer.Ordinal)
                        .Select(e => e.FullName)
                        .ToList();
                    sheetNames = sheetFiles.Select(f => "Sheet").ToList();
                }

                // 4) 按行/单元格串联，单元格之间以制表符分隔
                var sb = new StringBuilder();

                for (int i = 0; i < sheetFiles.Count; i++)
                {
                    if (string.IsNullOrEmpty(sheetFiles[i])) continue;
                    var entry = zip.GetEntry(sheetFiles[i]);
                    if (entry == null) continue;

                    // The header is written before the sheet is parsed, so a sheet without
                    // sheetData still gets its header line and no rows.
                    sb.AppendLine($"【工作表：{(i < sheetNames.Count ? sheetNames[i] : $"Sheet{i + 1}")}】");
                    using (var s = entry.Open())
                    {
                        var doc = LoadXml(s);
                        var rows = doc.Root.Element(SpreadsheetNamespace + "sheetData");
                        if (rows == null) continue;

                        foreach (var row in rows.Elements(SpreadsheetNamespace + "row"))
                        {
                            var cols = new List<string>();
                            foreach (var cell in row.Elements(SpreadsheetNamespace + "c"))
                            {
                                // Cells are taken in document order without checking their cell
                                // reference. Sparse rows that omit empty cells are therefore not
                                // padded, and values can shift left compared with the grid.
                                cols.Add(ResolveCellValue(cell, sharedStrings));
                            }
                            // 去掉行尾空单元格
                            while (cols.Count > 0 && string.IsNullOrEmpty(cols[cols.Count - 1]))
                                cols.RemoveAt(cols.Count - 1);

                            if (cols.Count > 0)
                                sb.AppendLine(string.Join("\t", cols));
                        }
                    }
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// 通过 workbook.xml.rels 解析出真正的 worksheetN.xml 路径
        /// （workbook.xml 里的 r:id 指向 rels 中对应的 Target）
        /// </summary>
        private static string ResolveSheetTarget(ZipArchive zip, string relationshipId)
        {
            // Opens and parses the rels part again on every call, once per sheet listed in
            // workbook.xml.
            if (string.IsNullOrEmpty(relationshipId)) return null;
            var relsEntry = zip.GetEntry("xl/_rels/workbook.xml.rels");
            if (relsEntry == null) return null;

            using (var s = relsEntry.Open())
            {
                var doc = LoadXml(s);
                var rel = doc.Root.Elements()
                             .FirstOrDefault(e => string.Equals((string)e.Attribute("Id"), relationshipId, StringComparison.Ordinal));
                if (rel == null) return null;

                var target = (string)rel.Attribute("Target");
                if (string.IsNullOrEmpty(target)) return null;

                // Targets starting with "/" are taken from the package root, so
                // "/xl/worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml".
                if (target.StartsWith("/", StringComparison.Ordinal)) return target.TrimStart('/');
                // Relative targets are resolved against xl/. "worksheets/sheet2.xml" becomes
                // "xl/worksheets/sheet2.xml", and a bare "sheet2.xml" is placed under
                // "xl/worksheets/". Slashes are changed to backslashes for the prefix test and
                // then changed back.
                target = target.Replace('/', '\\');
                // Target 通常为相对路径 worksheets/sheet1.xml
                return target.StartsWith("worksheets\\", StringComparison.OrdinalIgnoreCase) ? "xl/" + target.Replace('\\', '/')
                     : "xl/worksheets/" + target.Replace('\\', '/');
            }
        }

        /// <summary>
        /// 取单元格的文本值：
        ///  - t="s"    ：值是 sharedStrings 的下标，需要查表
        ///  - t="inlineStr"：内联字符串，取其中的 t 节点
        ///  - 其他（含数字 t 默认值）：取 v 节点原始值
        /// </summary>
        internal static string ResolveCellValue(XElement cell, List<string> sharedStrings)
        {
            var type = (string)cell.Attribute("t");

            // Inline strings keep their text inside the cell, so <v> is never consulted for them.
            if (string.Equals(type, "inlineStr", StringComparison.OrdinalIgnoreCase))
                return string.Concat(cell.Descendants(SpreadsheetNamespace + "t").Select(t => t.Value));

            var vValue = cell.Element(SpreadsheetNamespace + "v")?.Value ?? string.Empty;

            // If v is not an integer, a shared-string cell falls through and its raw v text is
            // returned.
            if (string.Equals(type, "s", StringComparison.OrdinalIgnoreCase) && int.TryParse(vValue, out var idx))
            {
                // An index outside the table gives an empty cell and never throws.
                return (idx < 0 || idx >= sharedStrings.Count) ? string.Empty : sharedStrings[idx];
            }

            // Numbers (including date serials), booleans as 1/0 and cached formula results are
            // returned in their stored text form, with no formatting applied.
            return vValue;
        }

        // ───────────────────— pptx —───────────────────— //

        internal static string ExtractPptx(Stream stream)
        {
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                // The prefix and ".xml" suffix keep slide parts and drop the ppt/slides/_rels
                // entries.
                var slides = zip.Entries
                    .Where(e => e.FullName.StartsWith("ppt/slides/slide", StringComparison.OrdinalIgnoreCase)
                             && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(e => OfficialTools.SlideNumber(e.FullName))
                    .ToList();

                var sb = new StringBuilder();
                int slideNo = 0;
                foreach (var slide in slides)
                {
                    // The page label counts slides in sorted order; it is not read from the part
                    // name.
                    slideNo++;
                    sb.AppendLine($"【第 {slideNo} 页】");

                    using (var s = slide.Open())
                    {
                        var doc = LoadXml(s);
                        // DrawingML paragraphs cover text boxes, placeholders and table cells.
                        // Speaker notes are kept in other parts and are not read here.
                        foreach (var para in doc.Descendants(DrawingNamespace + "p"))
                        {
                            var line = string.Concat(para.Descendants(DrawingNamespace + "t").Select(t => t.Value));
                            if (!string.IsNullOrWhiteSpace(line))
                                sb.AppendLine(line);
                        }
                    }
                }

                return sb.ToString();
            }
        }

        // ───────────────────— pdf —───────────────────— //

        private static async Task<byte[]> ReadAllBytesAsync(StorageFile file)
        {
            using (var s = await file.OpenStreamForReadAsync())
            {
                // Throws before any copying happens, so a file over the limit is never loaded into
                // memory.
                if (s.Length > MaxFileSize)
                    throw new InvalidDataException("文档过大（超过 50 MB），无法解析。");

                using (var mem = new MemoryStream())
                {
                    await s.CopyToAsync(mem);
                    return mem.ToArray();
                }
            }
        }

        /// <summary>
        /// 简化版 PDF 文本抽取：
        ///  1) 先找所有 `stream...endstream` 数据流；
        ///  2) 对每个数据流尝试 deflate / zlib 解压（失败则跳过）；
        ///  3) 在解压后的内容里按 PDF 语法抓 `(…) Tj` 与 `[(…)(…)]TJ`。
        /// 不处理加密、非 ASCII 编码字符集的 PDF——仅做"可检测就能检测到"的增量价值。
        /// </summary>
        private static string ExtractPdf(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return "(PDF 内容为空)";

            var sb = new StringBuilder();
            // Each byte maps to exactly one char, so every index in this string is also a valid
            // offset into bytes. The Array.Copy below relies on that.
            string whole = Latin1ToString(bytes);
            int pos = 0;
            int loopGuard = 0;

            // Caps the scan at 2000 stream sections. Further sections are only reached by the
            // whole-file pass after the loop.
            while (loopGuard++ < 2000)
            {
                int start = whole.IndexOf("stream", pos, StringComparison.Ordinal);
                if (start < 0) break;

                // 跳过 "stream" 之后的行尾
                int dataStart = whole.IndexOf('\n', start);
                if (dataStart < 0) break;
                // Data is taken to start after the first line feed following the keyword, so both
                // "stream\n" and "stream\r\n" land on the first data byte.
                dataStart = dataStart + 1;

                int end = whole.IndexOf("endstream", dataStart, StringComparison.Ordinal);
                if (end < 0) break;
                // Moving pos past the full "endstream" keeps the next IndexOf("stream") from
                // matching inside the keyword that was just consumed.
                pos = end + 9;       // 跳过 "endstream"

                int length = end - dataStart;
                // An empty stream is skipped, but pos has already moved forward, so the loop still
                // makes progress.
                if (length <= 0) continue;

                var raw = new byte[length];
                Array.Copy(bytes, dataStart, raw, 0, length);

                // 部分写入器会在 "endstream" 前面带换行符，粗暴剔除一下
                TrimTrailingWhitespace(ref raw);

                // A null result means the bytes could not be inflated, and this stream adds
                // nothing here.
                var inflated = TryInflate(raw);
                if (inflated != null)
                {
                    sb.Append(ExtractPdfText(Latin1ToString(inflated)));
                }
            }

            // 顺便扫一遍原始 bytes（未压缩的内容流可直接匹配）
            sb.Append(ExtractPdfText(whole));

            var text = sb.ToString();
            return string.IsNullOrWhiteSpace(text) ? "(未能从 PDF 中提取文本：可能是扫描件或使用了不支持的中文字体编码)" : text;
        }

        private static void TrimTrailingWhitespace(ref byte[] data)
        {
            int end = data.Length;
            // Removes only LF, CR and space from the end; a trailing tab or other byte stays part
            // of the data.
            while (end > 0 && (data[end - 1] == '\n' || data[end - 1] == '\r' || data[end - 1] == ' '))
                end--;
            if (end != data.Length)
            {
                byte[] trimmed = new byte[end];
                Array.Copy(data, trimmed, end);
                // Replaces the caller's array through ref; when nothing was trimmed, the original
                // array is kept.
                data = trimmed;
            }
        }

        private static byte[] TryInflate(byte[] data)
        {
            if (data == null || data.Length < 2) return null;
            try
            {
                // PDF 流可能是裸 deflate 或 zlib 包装（以 0x78 开头）。.NET 的 DeflateStream 要求裸 deflate；
                // 若是 zlib（0x78），需要跳过前 2 字节。
                using (var input = new MemoryStream(data))
                {
                    // A leading 0x78 is read as a zlib header and its 2 bytes are skipped. The
                    // trailing checksum is never reached because reading stops at the end of the
                    // deflate data.
                    if (data[0] == 0x78) { input.ReadByte(); input.ReadByte(); }

                    using (var def = new System.IO.Compression.DeflateStream(input, System.IO.Compression.CompressionMode.Decompress))
                    using (var mem = new MemoryStream())
                    {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = def.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Once the output reaches MaxFileSize it keeps exactly MaxFileSize
                            // bytes and stops. For example, with 100 bytes of room and a read of
                            // 81920 bytes, only 100 are written.
                            long room = MaxFileSize - mem.Length;
                            if (read >= room)
                            {
                                mem.Write(buffer, 0, (int)room);
                                break;
                            }
                            mem.Write(buffer, 0, read);
                        }
                        return mem.ToArray();
                    }
                }
            }
            catch
            {
                // Any decompression error yields null, which the caller treats as a stream that
                // cannot be inflated.
                return null;
            }
        }

        private static string Latin1ToString(byte[] bytes)
        {
            char[] chars = new char[bytes.Length];
            for (int i = 0; i < bytes.Length; i++)
                chars[i] = (char)bytes[i];
            return new string(chars);
        }

        private static string ExtractPdfText(string streamText)
        {
            if (string.IsNullOrEmpty(streamText)) return string.Empty;

            var sb = new StringBuilder();
            foreach (Match m in PdfTextRegex.Matches(streamText))
            {
                // Tj：(…) Tj；TJ：[ (…) (…) ] TJ
                if (m.Groups[1].Success)
                {
                    sb.Append(DecodePdfString(m.Groups[1].Value));
                    continue;
                }
                // Pulls each parenthesised string out of a TJ array and joins them. Kerning
                // numbers are dropped, so "[(He) -20 (llo)] TJ" gives "Hello".
                foreach (Match part in Regex.Matches(m.Groups[2].Value, @"\(((?:[^()\\]|\\.)*)\)"))
                    sb.Append(DecodePdfString(part.Groups[1].Value));
            }
            return sb.ToString();
        }

        // 反转义 PDF 字符串里的 \n \r \t \( \) \\ 并把 \ooo 三位八进制还原为 char
        private static string DecodePdfString(string captured)
        {
            var sb = new StringBuilder(captured.Length);
            for (int i = 0; i < captured.Length; i++)
            {
                char c = captured[i];
                // A backslash that is the last character is copied as it is, since there is
                // nothing after it to escape.
                if (c != '\\' || i + 1 >= captured.Length)
                {
                    sb.Append(c);
                    continue;
                }
                // Pre-increment consumes the escaped character, so the loop continues after it.
                char next = captured[++i];
                switch (next)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case '(': sb.Append('('); break;
                    case ')': sb.Append(')'); break;
                    case '\\': sb.Append('\\'); break;
                    default:
                        // \ddd 三位八进制：仅当下一字符仍为数字且还够 3 位时才尝试
                        if (next >= '0' && next <= '7' && i + 2 < captured.Length && captured[i + 1] >= '0' && captured[i + 1] <= '7' && captured[i + 2] >= '0' && captured[i + 2] <= '7')
                        {
                            // Three octal digits form one char code. For example, \101 gives 1·64
                            // + 0·8 + 1 = 65, which is 'A'.
                            int code = (next - '0') * 64 + (captured[i + 1] - '0') * 8 + (captured[i + 2] - '0');
                            sb.Append((char)code);
                            // Skips the two extra digits; the loop's own increment moves past the
                            // last one.
                            i += 2;
                        }
                        else
                        {
                            // Covers one- or two-digit octal escapes too. For example, "\5"
                            // outputs "5", and a backslash before a line break keeps the line
                            // break.
                            sb.Append(next);         // 未知转义：原样写出
                        }
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
