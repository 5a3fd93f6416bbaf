using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using EVNOVIO.Extensions;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace EVNOVIO.Services
{
    /// <summary>
    /// 按工具描述里的内容约定生成文档（write_document / create_artifact）：
    /// .docx / .xlsx / .pptx 直接拼 OpenXML 部件再打成 ZIP，结构与 OfficialTools、DocumentTextExtractor
    /// 读取和编辑的一致；.md 原样写入。成功返回文件名，失败返回以“错误”开头的说明，调用方据此改走提权写入。
    /// </summary>
    internal static class DocumentWriter
    {
        private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private static readonly XNamespace X = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string RelationshipType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
        private const string PresentationNamespaces = " xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"";

        private static readonly Regex HeadingRegex = new Regex(@"^(#{1,6})\s*(.+)$");
        private static readonly Regex BulletRegex = new Regex(@"^(\s*)[-*+]\s+(.+)$");
        /// <summary>
        /// Bold is tried first. Italic needs a non-space after the opening star and before the
        /// closing one, so "2 * 3 * 4" stays plain.
        /// </summary>
        private static readonly Regex InlineRegex = new Regex(@"\*\*(.+?)\*\*|\*(?!\s)(.+?)(?<!\s)\*");
        /// <summary>
        /// Exactly three # start a new sheet, since a fourth # fails the lookahead.
        /// </summary>
        private static readonly Regex SheetRegex = new Regex(@"^###(?!#)\s*(.*)$");
        /// <summary>
        /// Both the ASCII colon and the full-width colon are accepted.
        /// </summary>
        private static readonly Regex SmartArtRegex = new Regex(@"^#smartart\s*[:：]", RegexOptions.IgnoreCase);
        private static readonly Regex ThemeRegex = new Regex(@"^#theme\s*[:：]\s*(.*)$", RegexOptions.IgnoreCase);
        private static readonly Regex TableSeparatorRegex = new Regex(@"^:?-+:?$");

        // 幻灯片 16:9（与 insert_image 的页面假设一致），单位 EMU。
        private const long SlideWidth = 12192000, SlideHeight = 6858000;
        /// <summary>
        /// 609600 + 10972800 + 609600 = 12192000, the full slide width. ContentTop leaves room
        /// under the title box, which ends at 304800 + 1005840 = 1310640.
        /// </summary>
        private const long ContentLeft = 609600, ContentWidth = 10972800, ContentTop = 1463040, ContentBottom = 6400800, BlockGap = 137160;

        // #theme: 名称 → 强调色；dark 另用深色背景。
        private static readonly Dictionary<string, string> ThemeAccents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["office"] = "4472C4", ["blue"] = "1F6FB2", ["green"] = "548235", ["purple"] = "7030A0",
            ["red"] = "C00000", ["orange"] = "ED7D31", ["dark"] = "5B9BD5"
        };

        public static async Task<string> WriteAsync(StorageFolder folder, string name, string content)
        {
            var segments = LocalComputerService.SafeRelativeSegments(name);
            if (segments == null) return "错误：文件名无效";
            string fileName = segments[segments.Count - 1];
            try
            {
                // Images are read only for .pptx. Other formats never look them up.
                var images = Path.GetExtension(fileName).ToLowerInvariant() == ".pptx"
                    ? await LoadImagesAsync(folder, content)
                    : null;
                // The bytes are built before any folder or file is touched, so a failed build
                // leaves an existing file in place.
                byte[] bytes = Build(fileName, content, images);
                var parent = await LocalComputerService.WalkFoldersAsync(folder, segments, segments.Count - 1, true);
                var file = await parent.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);
                await FileIO.WriteBytesAsync(file, bytes);
                return file.Name;
            }
            catch (Exception ex)
            {
                // Callers recognise failure by the "错误：" prefix.
                return "错误：" + ex.Message;
            }
        }

        /// <summary>按扩展名把内容生成文件字节；格式不支持或内容无法写成 XML 时抛出异常（消息即错误说明）。</summary>
        internal static byte[] Build(string fileName, string content, IDictionary<string, (byte[] Bytes, uint Width, uint Height)> images = null)
        {
            // CRLF is replaced first so it does not become two lines, and a lone CR also ends a
            // line.
            var lines = (content ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
            switch (Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant())
            {
                case ".docx": return BuildDocx(lines);
                case ".xlsx": return BuildXlsx(lines);
                // Without a preloaded image map, every "!img:" line becomes placeholder text.
                case ".pptx": return BuildPptx(lines, images ?? new Dictionary<string, (byte[] Bytes, uint Width, uint Height)>());
                // Markdown keeps the original content with its line endings unchanged. GetBytes
                // adds no BOM.
                case ".md": return Encoding.UTF8.GetBytes(content ?? string.Empty);
                default: throw new NotSupportedException("不支持生成该格式（仅支持 docx / xlsx / pptx / md）。");
            }
        }

        // 预先读取 pptx 中 "!img:相对路径" 引用的工作目录图片；读不到的在页面上写一行提示。
        private static async Task<Dictionary<string, (byte[] Bytes, uint Width, uint Height)>> LoadImagesAsync(StorageFolder folder, string content)
        {
            var images = new Dictionary<string, (byte[] Bytes, uint Width, uint Height)>(StringComparer.OrdinalIgnoreCase);
            // The split is on \n only, and the Trim below drops any trailing \r.
            foreach (var line in (content ?? string.Empty).Split('\n'))
            {
                string path = ImagePath(line.Trim());
                var segments = path == null ? null : LocalComputerService.SafeRelativeSegments(path);
                // Each path is read once. Keys compare case-insensitively, and the slide lookups
                // go through this same dictionary.
                if (segments == null || images.ContainsKey(path)) continue;
                try
                {
                    var parent = await LocalComputerService.WalkFoldersAsync(folder, segments, segments.Count - 1, false);
                    var file = await parent.GetFileAsync(segments[segments.Count - 1]);
                    uint width, height;
                    using (var stream = await file.OpenAsync(FileAccessMode.Read))
                    {
                        var decoder = await BitmapDecoder.CreateAsync(stream);
                        width = decoder.PixelWidth;
                        height = decoder.PixelHeight;
                    }
                    var bytes = await file.ReadBytesAsync();
                    // An image whose size reads as zero is left out and later shows as placeholder
                    // text.
                    if (width > 0 && height > 0) images[path] = (bytes, width, height);
                }
                catch
                {
                    // 找不到或无法解码：该行按提示文字处理
                }
            }
            return images;
        }

        // ───────────────────— 通用 —───────────────────— //

        private static string ImagePath(string trimmed)
        {
            if (!trimmed.StartsWith("!img:", StringComparison.OrdinalIgnoreCase)) return null;
            string path = trimmed.Substring(5).Trim();
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // These are the same extensions as the image Default content types in the pptx
            // package.
            return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".bmp" ? path : null;
        }

        // **粗体** 与 *斜体* 拆成文本片段
        private static IEnumerable<(string Text, bool Bold, bool Italic)> Inline(string text)
        {
            int last = 0;
            // For example, "a **b** c" yields "a ", bold "b" and " c".
            foreach (Match m in InlineRegex.Matches(text))
            {
                if (m.Index > last) yield return (text.Substring(last, m.Index - last), false, false);
                yield return m.Groups[1].Success ? (m.Groups[1].Value, true, false) : (m.Groups[2].Value, false, true);
                last = m.Index + m.Length;
            }
            // Empty text still yields one empty run, so every paragraph has a run.
            if (last < text.Length || text.Length == 0) yield return (text.Substring(last), false, false);
        }

        // 从 index 起读取连续的 | 行：去掉分隔行，首行为表头，各行补齐到相同列数；index 停在最后一行。
        private static List<List<string>> ReadTable(List<string> lines, ref int index)
        {
            var rows = new List<List<string>>();
            for (; index < lines.Count && lines[index].Trim().StartsWith("|", StringComparison.Ordinal); index++)
            {
                // Cells split only on pipes without a preceding backslash, and "\|" is then
                // unescaped. Trim('|') drops all outer pipes.
                var cells = Regex.Split(lines[index].Trim().Trim('|'), @"(?<!\\)\|")
                    .Select(c => c.Trim().Replace("\\|", "|")).ToList();
                // A separator row has only dashes with optional alignment colons in every cell. A
                // row with an empty cell is kept as data.
                if (!cells.All(c => TableSeparatorRegex.IsMatch(c))) rows.Add(cells);
            }
            // index is left on the last table line, so the caller's i++ moves to the next line.
            index--;
            // Short rows are padded with empty cells to the width of the widest row.
            int columns = rows.Count == 0 ? 0 : rows.Max(r => r.Count);
            foreach (var row in rows)
                while (row.Count < columns) row.Add(string.Empty);
            return rows;
        }

        // "#smartart: 流程" 之后的 "- 节点" 行；index 停在最后一个节点。
        private static List<string> ReadNodes(List<string> lines, ref int index)
        {
            var nodes = new List<string>();
            // Blank lines before the first bullet are skipped. A non-bullet line, or a blank line
            // after some nodes, ends the list. With no nodes, index stays on the #smartart line
            // and that line is dropped.
            for (int i = index + 1; i < lines.Count; i++)
            {
                var bullet = BulletRegex.Match(lines[i]);
                if (bullet.Success)
                {
                    nodes.Add(bullet.Groups[2].Value.Trim());
                    index = i;
                }
                else if (lines[i].Trim().Length > 0 || nodes.Count > 0)
                {
                    break;
                }
            }
            return nodes;
        }

        private static byte[] Xml(XElement root)
        {
            using (var output = new MemoryStream())
            {
                new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// The text is added as is after the declaration, so it must already be escaped XML.
        /// </summary>
        private static byte[] Xml(string xml)
            => Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);

        /// <summary>
        /// Keys are package paths without a leading "/", which is added here. Values are suffixes
        /// after "application/vnd.openxmlformats-officedocument.", such as "theme+xml".
        /// </summary>
        private static byte[] ContentTypes(string defaults, IEnumerable<KeyValuePair<string, string>> overrides)
            => Xml("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" + defaults
                + string.Concat(overrides.Select(o => "<Override PartName=\"/" + o.Key + "\" ContentType=\"application/vnd.openxmlformats-officedocument." + o.Value + "\"/>"))
                + "</Types>");

        // 关系依次编号 rId1、rId2…；Type 为 officeDocument 关系类型的末段。
        private static byte[] Relationships(params (string Type, string Target)[] relationships)
            => Xml("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + string.Concat(relationships.Select((r, i) => "<Relationship Id=\"rId" + (i + 1) + "\" Type=\"" + RelationshipType + r.Type + "\" Target=\"" + r.Target + "\"/>"))
                + "</Relationships>");

        // ───────────────────— docx —───────────────────— //

        private static byte[] BuildDocx(List<string> lines)
        {
            var body = new XElement(W + "body");
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].TrimEnd();
                string trimmed = line.Trim();
                if (trimmed.Length == 0) continue;
                if (trimmed.StartsWith("|", StringComparison.Ordinal))
                {
                    var rows = ReadTable(lines, ref i);
                    if (rows.Count > 0) body.Add(WordTable(rows));
                    continue;
                }
                // This must be checked before headings, or HeadingRegex would take "#smartart:" as
                // a level-1 heading.
                if (SmartArtRegex.IsMatch(trimmed))
                {
                    // 编号流程：带边框底纹的节点段落，节点之间用 ↓ 相连
                    var nodes = ReadNodes(lines, ref i);
                    for (int n = 0; n < nodes.Count; n++)
                    {
                        if (n > 0) body.Add(WordParagraph(new XElement(W + "pPr", WordJustify("center")), "↓"));
                        var border = new[] { "top", "left", "bottom", "right" }.Select(side => new XElement(W + side,
                            new XAttribute(W + "val", "single"), new XAttribute(W + "sz", 8), new XAttribute(W + "space", 4), new XAttribute(W + "color", "4472C4")));
                        body.Add(WordParagraph(new XElement(W + "pPr", new XElement(W + "pBdr", border), WordShading(), WordJustify("center")),
                            (n + 1) + ". " + nodes[n], true));
                    }
                    continue;
                }
                var heading = HeadingRegex.Match(trimmed);
                if (heading.Success)
                {
                    // The style id must match one of the Heading1–Heading6 styles generated below.
                    body.Add(WordParagraph(new XElement(W + "pPr", new XElement(W + "pStyle", new XAttribute(W + "val", "Heading" + heading.Groups[1].Length))),
                        heading.Groups[2].Value.Trim()));
                    continue;
                }
                // The bullet is matched on the untrimmed line so that leading whitespace sets the
                // nesting level.
                var bullet = BulletRegex.Match(line);
                if (bullet.Success)
                {
                    // Two spaces or one tab make one level of 420 twips, with a 420 hanging indent
                    // for the bullet. Four leading spaces give 420 × 3 = 1260.
                    int indent = 420 * (bullet.Groups[1].Value.Replace("\t", "  ").Length / 2 + 1);
                    body.Add(WordParagraph(new XElement(W + "pPr", new XElement(W + "ind", new XAttribute(W + "left", indent), new XAttribute(W + "hanging", 420))),
                        "•\u00A0" + bullet.Groups[2].Value.Trim()));
                    continue;
                }
                body.Add(WordParagraph(null, trimmed));
            }
            // The body needs at least one paragraph even when the content is empty.
            if (!body.HasElements) body.Add(new XElement(W + "p"));
            // The page is A4 in twips (11906 × 16838), with margins of 1440 (one inch) top and
            // bottom and 1800 left and right. sectPr must stay the last child of the body.
            body.Add(new XElement(W + "sectPr",
                new XElement(W + "pgSz", new XAttribute(W + "w", 11906), new XAttribute(W + "h", 16838)),
                new XElement(W + "pgMar", new XAttribute(W + "top", 1440), new XAttribute(W + "right", 1800), new XAttribute(W + "bottom", 1440),
                    new XAttribute(W + "left", 1800), new XAttribute(W + "header", 851), new XAttribute(W + "footer", 992), new XAttribute(W + "gutter", 0))));
            var document = new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W), new XAttribute(XNamespace.Xmlns + "r", R), body);

            var styles = new StringBuilder("<w:styles xmlns:w=\"" + W.NamespaceName + "\">"
                + "<w:docDefaults><w:rPrDefault><w:rPr><w:rFonts w:ascii=\"Calibri\" w:eastAsia=\"Microsoft YaHei\" w:hAnsi=\"Calibri\" w:cs=\"Calibri\"/>"
                + "<w:sz w:val=\"22\"/><w:szCs w:val=\"22\"/><w:lang w:val=\"en-US\" w:eastAsia=\"zh-CN\"/></w:rPr></w:rPrDefault>"
                + "<w:pPrDefault><w:pPr><w:spacing w:after=\"120\" w:line=\"300\" w:lineRule=\"auto\"/></w:pPr></w:pPrDefault></w:docDefaults>"
                + "<w:style w:type=\"paragraph\" w:default=\"1\" w:styleId=\"Normal\"><w:name w:val=\"Normal\"/><w:qFormat/></w:style>");
            for (int level = 1; level <= 6; level++)
            {
                styles.Append("<w:style w:type=\"paragraph\" w:styleId=\"Heading" + level + "\"><w:name w:val=\"heading " + level + "\"/>"
                    + "<w:basedOn w:val=\"Normal\"/><w:next w:val=\"Normal\"/><w:qFormat/><w:pPr><w:keepNext/><w:spacing w:before=\"240\" w:after=\"120\"/>"
                    + "<w:outlineLvl w:val=\"" + (level - 1) + "\"/></w:pPr><w:rPr><w:b/><w:sz w:val=\"" + Math.Max(22, 40 - 4 * level) + "\"/></w:rPr></w:style>");
            }
            styles.Append("</w:styles>");

            return OfficialTools.RebuildZip(new Dictionary<string, byte[]>
            {
                ["[Content_Types].xml"] = ContentTypes(string.Empty, new Dictionary<string, string>
                {
                    ["word/document.xml"] = "wordprocessingml.document.main+xml",
                    ["word/styles.xml"] = "wordprocessingml.styles+xml"
                }),
                ["_rels/.rels"] = Relationships(("officeDocument", "word/document.xml")),
                ["word/_rels/document.xml.rels"] = Relationships(("styles", "styles.xml")),
                ["word/document.xml"] = Xml(document),
                ["word/styles.xml"] = Xml(styles.ToString())
            });
        }

        private static XElement WordParagraph(XElement properties, string text, bool bold = false)
            => new XElement(W + "p", properties, Inline(text).Select(s => new XElement(W + "r",
                bold || s.Bold || s.Italic ? new XElement(W + "rPr", bold || s.Bold ? new XElement(W + "b") : null, s.Italic ? new XElement(W + "i") : null) : null,
                new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), s.Text))));

        private static XElement WordShading()
            => new XElement(W + "shd", new XAttribute(W + "val", "clear"), new XAttribute(W + "color", "auto"), new XAttribute(W + "fill", "D9E2F3"));

        private static XElement WordJustify(string value) => new XElement(W + "jc", new XAttribute(W + "val", value));

        private static XElement WordTable(List<List<string>> rows)
        {
            // 8306 twips is the A4 width of 11906 minus both 1800 margins, so 3 columns get 2768
            // twips each. rows[0] always has at least one cell, because splitting yields at least
            // one element.
            int width = 8306 / rows[0].Count;
            var table = new XElement(W + "tbl",
                new XElement(W + "tblPr",
                    new XElement(W + "tblW", new XAttribute(W + "w", 0), new XAttribute(W + "type", "auto")),
                    new XElement(W + "tblBorders", new[] { "top", "left", "bottom", "right", "insideH", "insideV" }.Select(side => new XElement(W + side,
                        new XAttribute(W + "val", "single"), new XAttribute(W + "sz", 4), new XAttribute(W + "space", 0), new XAttribute(W + "color", "auto"))))),
                new XElement(W + "tblGrid", rows[0].Select(_ => new XElement(W + "gridCol", new XAttribute(W + "w", width)))));
            for (int r = 0; r < rows.Count; r++)
            {
                bool header = r == 0;
                // tblHeader repeats the first row at the top of each page.
                table.Add(new XElement(W + "tr",
                    header ? new XElement(W + "trPr", new XElement(W + "tblHeader")) : null,
                    rows[r].Select(cell => new XElement(W + "tc",
                        new XElement(W + "tcPr", new XElement(W + "tcW", new XAttribute(W + "w", width), new XAttribute(W + "type", "dxa")), header ? WordShading() : null),
                        WordParagraph(null, cell, header)))));
            }
            return table;
        }

        // ───────────────────— xlsx —───────────────────— //

        private static byte[] BuildXlsx(List<string> lines)
        {
            var sheets = new List<(string Name, XElement Data)>();
            var strings = new List<string>();
            var stringIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            XElement data = null;
            int row = 0;
            foreach (string line in lines)
            {
                var sheet = SheetRegex.Match(line.Trim());
                // A sheet starts at each "###" line, or at the first non-blank line when no "###"
                // came before it. In that second case the line falls through and becomes row 1 of
                // a default-named sheet.
                if (sheet.Success || (data == null && line.Trim().Length > 0))
                {
                    data = new XElement(X + "sheetData");
                    sheets.Add((SheetName(sheet.Success ? sheet.Groups[1].Value : string.Empty, sheets.Select(s => s.Name).ToList()), data));
                    row = 0;
                    if (sheet.Success) continue;
                }
                // 空行留作空白行（首个数据行之前的空行忽略），公式里的行号与内容行一一对应
                if (line.Trim().Length == 0)
                {
                    // A blank line inside a sheet skips a row number, so lines "a", "", "b" become
                    // rows 1 and 3.
                    if (row > 0) row++;
                    continue;
                }
                row++;
                var rowElement = new XElement(X + "row", new XAttribute("r", row));
                var cells = line.Split('\t');
                // Each tab starts a new column. An empty cell produces no element but still
                // advances the column.
                for (int column = 0; column < cells.Length; column++)
                    rowElement.Add(SheetCell(OfficialTools.GetColumnName(column) + row, cells[column].Trim(), row == 1, strings, stringIndex));
                data.Add(rowElement);
            }
            if (sheets.Count == 0) sheets.Add(("Sheet1", new XElement(X + "sheetData")));

            var entries = new Dictionary<string, byte[]>();
            var types = new Dictionary<string, string> { ["xl/workbook.xml"] = "spreadsheetml.sheet.main+xml" };
            var relationships = new List<(string Type, string Target)>();
            // Worksheet relationships must come first, because the workbook refers to sheet i as
            // rId(i + 1). Styles and sharedStrings then become rId(N + 1) and rId(N + 2).
            for (int i = 0; i < sheets.Count; i++)
            {
                types["xl/worksheets/sheet" + (i + 1) + ".xml"] = "spreadsheetml.worksheet+xml";
                relationships.Add(("worksheet", "worksheets/sheet" + (i + 1) + ".xml"));
            }
            types["xl/styles.xml"] = "spreadsheetml.styles+xml";
            types["xl/sharedStrings.xml"] = "spreadsheetml.sharedStrings+xml";
            relationships.Add(("styles", "styles.xml"));
            relationships.Add(("sharedStrings", "sharedStrings.xml"));

            entries["[Content_Types].xml"] = ContentTypes(string.Empty, types);
            entries["_rels/.rels"] = Relationships(("officeDocument", "xl/workbook.xml"));
            entries["xl/workbook.xml"] = Xml(new XElement(X + "workbook", new XAttribute(XNamespace.Xmlns + "r", R),
                new XElement(X + "sheets", sheets.Select((s, i) => new XElement(X + "sheet",
                    new XAttribute("name", s.Name), new XAttribute("sheetId", i + 1), new XAttribute(R + "id", "rId" + (i + 1))))),
                new XElement(X + "calcPr", new XAttribute("fullCalcOnLoad", 1))));
            entries["xl/_rels/workbook.xml.rels"] = Relationships(relationships.ToArray());
            for (int i = 0; i < sheets.Count; i++)
                entries["xl/worksheets/sheet" + (i + 1) + ".xml"] = Xml(new XElement(X + "worksheet", new XAttribute(XNamespace.Xmlns + "r", R), sheets[i].Data));
            // 样式：0 常规，1 加粗，2 表头（加粗 + 底色）
            entries["xl/styles.xml"] = Xml("<styleSheet xmlns=\"" + X.NamespaceName + "\">"
                + "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
                + "<fills count=\"3\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill>"
                + "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFD9E2F3\"/><bgColor indexed=\"64\"/></patternFill></fill></fills>"
                + "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
                + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>"
                + "<cellXfs count=\"3\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>"
                + "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>"
                + "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"2\" borderId=\"0\" xfId=\"0\" applyFont=\"1\" applyFill=\"1\"/></cellXfs>"
                + "<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>");
            entries["xl/sharedStrings.xml"] = Xml(new XElement(X + "sst", new XAttribute("count", strings.Count), new XAttribute("uniqueCount", strings.Count),
                strings.Select(s => new XElement(X + "si", new XElement(X + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), s)))));
            return OfficialTools.RebuildZip(entries);
        }

        // 与 update_sheet 写单元格的规则一致：= 开头为公式，可解析为数字写数值，其余写文本（共享字符串，edit_file 可替换）。
        private static XElement SheetCell(string reference, string value, bool header, List<string> strings, Dictionary<string, int> stringIndex)
        {
            int style = header ? 2 : 0;
            // "**x**" is unwrapped and made bold with style 1, while a header cell keeps style 2,
            // which already bolds. The length check leaves "****" as plain text.
            if (value.Length > 4 && value.StartsWith("**", StringComparison.Ordinal) && value.EndsWith("**", StringComparison.Ordinal))
            {
                value = value.Substring(2, value.Length - 4).Trim();
                style = Math.Max(style, 1);
            }
            if (value.Length == 0) return null;
            var cell = new XElement(X + "c", new XAttribute("r", reference), style > 0 ? new XAttribute("s", style) : null);
            // A lone "=" or anything starting with "==" is written as a value, not a formula. The
            // stored formula drops the "=", so "=SUM(A1:A3)" becomes SUM(A1:A3).
            if (value.Length > 1 && value.StartsWith("=", StringComparison.Ordinal) && !value.StartsWith("==", StringComparison.Ordinal))
            {
                cell.Add(new XElement(X + "f", value.Substring(1)));
            }
            else if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) && double.IsFinite(number))
            {
                // "R" keeps a form that parses back to the same double, so 0.1 is written as
                // "0.1".
                cell.Add(new XElement(X + "v", number.ToString("R", CultureInfo.InvariantCulture)));
            }
            else
            {
                // Shared strings are deduplicated by exact ordinal text, and the cell holds the
                // zero-based position in the list.
                if (!stringIndex.TryGetValue(value, out int index))
                {
                    index = strings.Count;
                    strings.Add(value);
                    stringIndex[value] = index;
                }
                cell.SetAttributeValue("t", "s");
                cell.Add(new XElement(X + "v", index));
            }
            return cell;
        }

        // Excel 的工作表名：去掉 []:*?/\，最长 31 个字符，不能为空或重名（不区分大小写）。
        private static string SheetName(string requested, List<string> used)
        {
            // This also trims apostrophes from both ends.
            string name = Regex.Replace(requested ?? string.Empty, @"[\[\]:*?/\\]", string.Empty).Trim().Trim('\'');
            if (name.Length > 31) name = name.Substring(0, 31);
            // A generated "SheetN" can itself collide with an existing name, and the loop below
            // resolves that as well.
            if (name.Length == 0) name = "Sheet" + (used.Count + 1);
            string unique = name;
            for (int n = 2; used.Contains(unique, StringComparer.OrdinalIgnoreCase); n++)
            {
                string suffix = " (" + n + ")";
                // Suffixes " (2)", " (3)"… are appended, and the base is cut so the result stays
                // within 31 characters. A second "Data" becomes "Data (2)".
                unique = (name.Length + suffix.Length > 31 ? name.Substring(0, 31 - suffix.Length) : name) + suffix;
            }
            return unique;
        }

        // ───────────────────— pptx —───────────────────— //

        private static byte[] BuildPptx(List<string> lines, IDictionary<string, (byte[] Bytes, uint Width, uint Height)> images)
        {
            string theme = "office";
            // The #theme line counts only as the first non-blank line. It is removed even when the
            // name is unknown, and the theme then stays "office".
            int first = lines.FindIndex(l => l.Trim().Length > 0);
            var themeMatch = first < 0 ? Match.Empty : ThemeRegex.Match(lines[first].Trim());
            if (themeMatch.Success)
            {
                // The name is lowercased so the accent lookup and the "dark" test see a dictionary
                // key. theme is therefore always one of those keys.
                if (ThemeAccents.ContainsKey(themeMatch.Groups[1].Value.Trim())) theme = themeMatch.Groups[1].Value.Trim().ToLowerInvariant();
                lines.RemoveAt(first);
            }

            var slides = new List<List<string>> { new List<string>() };
            foreach (var line in lines)
            {
                if (line.Trim() == "---") slides.Add(new List<string>());
                else slides[slides.Count - 1].Add(line);
            }
            // Blank slides, such as those from a leading or trailing "---", are dropped, but the
            // deck always keeps at least one slide.
            slides.RemoveAll(s => s.All(l => l.Trim().Length == 0));
            if (slides.Count == 0) slides.Add(new List<string>());

            var entries = new Dictionary<string, byte[]>();
            var media = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var types = new Dictionary<string, string>
            {
                ["ppt/presentation.xml"] = "presentationml.presentation.main+xml",
                ["ppt/presProps.xml"] = "presentationml.presProps+xml",
                ["ppt/slideMasters/slideMaster1.xml"] = "presentationml.slideMaster+xml",
                ["ppt/slideLayouts/slideLayout1.xml"] = "presentationml.slideLayout+xml",
                ["ppt/theme/theme1.xml"] = "theme+xml"
            };
            // The order fixes the ids. rId1 must be the master because sldMasterId refers to rId1,
            // then rId2 is the theme and rId3 is presProps. Slides are appended after these, so
            // slide i gets rId(4 + i).
            var presentationRelationships = new List<(string Type, string Target)> { ("slideMaster", "slideMasters/slideMaster1.xml"), ("theme", "theme/theme1.xml"), ("presProps", "presProps.xml") };
            var slideIds = new StringBuilder();
            for (int i = 0; i < slides.Count; i++)
            {
                // rId1 on every slide is the layout. Each image use appends one relationship and
                // returns its rId (rId2, rId3…), so this list must only grow.
                var slideRelationships = new List<(string Type, string Target)> { ("slideLayout", "../slideLayouts/slideLayout1.xml") };
                var slide = BuildSlide(slides[i], images, path =>
                {
                    // A media part is stored once per path (case-insensitive) across the whole
                    // deck, but every use still adds its own slide relationship.
                    if (!media.TryGetValue(path, out string mediaName))
                    {
                        // Names run image1, image2… in first-use order. The lowercased extension
                        // must be one of the image Default content types declared for the package.
                        mediaName = "image" + (media.Count + 1) + Path.GetExtension(path).ToLowerInvariant();
                        media[path] = mediaName;
                        entries["ppt/media/" + mediaName] = images[path].Bytes;
                    }
                    slideRelationships.Add(("image", "../media/" + mediaName));
                    return "rId" + slideRelationships.Count;
                });
                string part = "slides/slide" + (i + 1) + ".xml";
                entries["ppt/" + part] = Xml(slide);
                entries["ppt/slides/_rels/slide" + (i + 1) + ".xml.rels"] = Relationships(slideRelationships.ToArray());
                types["ppt/" + part] = "presentationml.slide+xml";
                presentationRelationships.Add(("slide", part));
                // Count is read right after the Add, so it equals this slide's rId. Slide ids
                // start at 256.
                slideIds.Append("<p:sldId id=\"" + (256 + i) + "\" r:id=\"rId" + presentationRelationships.Count + "\"/>");
            }

            bool dark = theme == "dark";
            // This fragment begins inside an open a:defRPr and closes it together with a:lvl1pPr.
            // The caller writes the opening tags with the size.
            string textStyle = "<a:solidFill><a:schemeClr val=\"tx1\"/></a:solidFill><a:latin typeface=\"+mn-lt\"/><a:ea typeface=\"+mn-ea\"/><a:cs typeface=\"+mn-cs\"/></a:defRPr></a:lvl1pPr>";
            string groupProperties = "<p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>";
            string titlePlaceholder = "<p:nvSpPr><p:cNvPr id=\"2\" name=\"Title 1\"/><p:cNvSpPr><a:spLocks noGrp=\"1\"/></p:cNvSpPr><p:nvPr><p:ph type=\"title\"/></p:nvPr></p:nvSpPr>";
            string solid = "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>";

            entries["[Content_Types].xml"] = ContentTypes("<Default Extension=\"png\" ContentType=\"image/png\"/><Default Extension=\"jpg\" ContentType=\"image/jpeg\"/>"
                + "<Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/><Default Extension=\"gif\" ContentType=\"image/gif\"/><Default Extension=\"bmp\" ContentType=\"image/bmp\"/>", types);
            entries["_rels/.rels"] = Relationships(("officeDocument", "ppt/presentation.xml"));
            entries["ppt/presentation.xml"] = Xml("<p:presentation" + PresentationNamespaces + " saveSubsetFonts=\"1\">"
                + "<p:sldMasterIdLst><p:sldMasterId id=\"2147483648\" r:id=\"rId1\"/></p:sldMasterIdLst><p:sldIdLst>" + slideIds + "</p:sldIdLst>"
                + "<p:sldSz cx=\"" + SlideWidth + "\" cy=\"" + SlideHeight + "\"/><p:notesSz cx=\"6858000\" cy=\"9144000\"/></p:presentation>");
            entries["ppt/_rels/presentation.xml.rels"] = Relationships(presentationRelationships.ToArray());
            entries["ppt/presProps.xml"] = Xml("<p:presentationPr" + PresentationNamespaces + "/>");
            entries["ppt/slideMasters/slideMaster1.xml"] = Xml("<p:sldMaster" + PresentationNamespaces + ">"
                + "<p:cSld><p:bg><p:bgPr><a:solidFill><a:schemeClr val=\"bg1\"/></a:solidFill><a:effectLst/></p:bgPr></p:bg><p:spTree>" + groupProperties
                + "<p:sp>" + titlePlaceholder + "<p:spPr><a:xfrm><a:off x=\"" + ContentLeft + "\" y=\"304800\"/><a:ext cx=\"" + ContentWidth + "\" cy=\"1005840\"/></a:xfrm>"
                + "<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr><p:txBody><a:bodyPr anchor=\"ctr\"><a:normAutofit/></a:bodyPr><a:lstStyle/><a:p><a:endParaRPr lang=\"zh-CN\"/></a:p></p:txBody></p:sp>"
                + "</p:spTree></p:cSld>"
                + (dark
                    ? "<p:clrMap bg1=\"dk1\" tx1=\"lt1\" bg2=\"dk2\" tx2=\"lt2\""
                    : "<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\"")
                + " accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/>"
                + "<p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"rId1\"/></p:sldLayoutIdLst>"
                + "<p:txStyles><p:titleStyle><a:lvl1pPr><a:defRPr sz=\"3600\" b=\"1\"><a:solidFill><a:schemeClr val=\"tx1\"/></a:solidFill>"
                + "<a:latin typeface=\"+mj-lt\"/><a:ea typeface=\"+mj-ea\"/><a:cs typeface=\"+mj-cs\"/></a:defRPr></a:lvl1pPr></p:titleStyle>"
                + "<p:bodyStyle><a:lvl1pPr><a:defRPr sz=\"2000\">" + textStyle + "</p:bodyStyle>"
                + "<p:otherStyle><a:lvl1pPr><a:defRPr sz=\"1800\">" + textStyle + "</p:otherStyle></p:txStyles></p:sldMaster>");
            entries["ppt/slideMasters/_rels/slideMaster1.xml.rels"] = Relationships(("slideLayout", "../slideLayouts/slideLayout1.xml"), ("theme", "../theme/theme1.xml"));
            entries["ppt/slideLayouts/slideLayout1.xml"] = Xml("<p:sldLayout" + PresentationNamespaces + " type=\"titleOnly\" preserve=\"1\">"
                + "<p:cSld name=\"Title Only\"><p:spTree>" + groupProperties + "<p:sp>" + titlePlaceholder + "<p:spPr/></p:sp></p:spTree></p:cSld>"
                + "<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>");
            entries["ppt/slideLayouts/_rels/slideLayout1.xml.rels"] = Relationships(("slideMaster", "../slideMasters/slideMaster1.xml"));
            entries["ppt/theme/theme1.xml"] = Xml("<a:theme xmlns:a=\"" + A.NamespaceName + "\" name=\"" + theme + "\"><a:themeElements><a:clrScheme name=\"" + theme + "\">"
                + "<a:dk1><a:srgbClr val=\"" + (dark ? "1E1E1E" : "000000") + "\"/></a:dk1><a:lt1><a:srgbClr val=\"FFFFFF\"/></a:lt1>"
                + "<a:dk2><a:srgbClr val=\"" + (dark ? "2D2D30" : "44546A") + "\"/></a:dk2><a:lt2><a:srgbClr val=\"E7E6E6\"/></a:lt2>"
                + "<a:accent1><a:srgbClr val=\"" + ThemeAccents[theme] + "\"/></a:accent1><a:accent2><a:srgbClr val=\"ED7D31\"/></a:accent2>"
                + "<a:accent3><a:srgbClr val=\"A5A5A5\"/></a:accent3><a:accent4><a:srgbClr val=\"FFC000\"/></a:accent4><a:accent5><a:srgbClr val=\"5B9BD5\"/></a:accent5>"
                + "<a:accent6><a:srgbClr val=\"70AD47\"/></a:accent6><a:hlink><a:srgbClr val=\"0563C1\"/></a:hlink><a:folHlink><a:srgbClr val=\"954F72\"/></a:folHlink></a:clrScheme>"
                + "<a:fontScheme name=\"" + theme + "\"><a:majorFont><a:latin typeface=\"Calibri Light\"/><a:ea typeface=\"Microsoft YaHei\"/><a:cs typeface=\"\"/></a:majorFont>"
                + "<a:minorFont><a:latin typeface=\"Calibri\"/><a:ea typeface=\"Microsoft YaHei\"/><a:cs typeface=\"\"/></a:minorFont></a:fontScheme>"
                + "<a:fmtScheme name=\"" + theme + "\"><a:fillStyleLst>" + solid + solid + solid + "</a:fillStyleLst>"
                + "<a:lnStyleLst>" + string.Concat(Enumerable.Repeat("<a:ln w=\"6350\">" + solid + "</a:ln>", 3)) + "</a:lnStyleLst>"
                + "<a:effectStyleLst>" + string.Concat(Enumerable.Repeat("<a:effectStyle><a:effectLst/></a:effectStyle>", 3)) + "</a:effectStyleLst>"
                + "<a:bgFillStyleLst>" + solid + solid + solid + "</a:bgFillStyleLst></a:fmtScheme></a:themeElements><a:objectDefaults/><a:extraClrSchemeLst/></a:theme>");
            return OfficialTools.RebuildZip(entries);
        }

        // 一页：首行为标题（可带 #），其余依次为文字、表格、图片与节点图，自上而下排在标题下方。
        private static XElement BuildSlide(List<string> lines, IDictionary<string, (byte[] Bytes, uint Width, uint Height)> images, Func<string, string> addImage)
        {
            var tree = new XElement(P + "spTree",
                new XElement(P + "nvGrpSpPr", new XElement(P + "cNvPr", new XAttribute("id", 1), new XAttribute("name", string.Empty)), new XElement(P + "cNvGrpSpPr"), new XElement(P + "nvPr")),
                new XElement(P + "grpSpPr"));
            int shapeId = 2;
            int start = lines.FindIndex(l => l.Trim().Length > 0);
            if (start >= 0)
            {
                string first = lines[start].Trim();
                // The first non-blank line becomes the title unless it is a table row, a #smartart
                // line, or an "!img:" line with a supported extension. An "!img:" line with any
                // other extension becomes the title.
                if (!first.StartsWith("|", StringComparison.Ordinal) && !SmartArtRegex.IsMatch(first) && ImagePath(first) == null)
                {
                    tree.Add(SlideShape(shapeId++, "Title", new XElement(P + "nvPr", new XElement(P + "ph", new XAttribute("type", "title"))),
                        SlideShapeProperties(ContentLeft, 304800, ContentWidth, 1005840, "rect"), new XElement(A + "bodyPr", new XAttribute("anchor", "ctr"), new XElement(A + "normAutofit")),
                        new[] { SlideParagraph(Regex.Replace(first, @"^#+\s*", string.Empty), 3600, true, null, 0) }));
                    start++;
                }
            }

            var blocks = new List<(string Kind, List<string> Items, List<List<string>> Rows, long Height)>();
            // start is -1 when every line is blank, and then the loop runs from 0 and finds
            // nothing.
            for (int i = Math.Max(start, 0); i < lines.Count; i++)
            {
                string trimmed = lines[i].Trim();
                if (trimmed.Length == 0) continue;
                if (trimmed.StartsWith("|", StringComparison.Ordinal))
                {
                    var rows = ReadTable(lines, ref i);
                    // A table takes 370840 EMU per row, while a node diagram takes a fixed
                    // 1005840.
                    if (rows.Count > 0) blocks.Add(("table", null, rows, rows.Count * 370840L));
                    continue;
                }
                if (SmartArtRegex.IsMatch(trimmed))
                {
                    var nodes = ReadNodes(lines, ref i);
                    if (nodes.Count > 0) blocks.Add(("smartart", nodes, null, 1005840L));
                    continue;
                }
                string line = lines[i];
                string path = trimmed.StartsWith("!img:", StringComparison.OrdinalIgnoreCase) ? trimmed.Substring(5).Trim() : null;
                // An image block needs a supported extension and bytes loaded beforehand. Any
                // other "!img:" line turns into a placeholder text line.
                if (path != null && ImagePath(trimmed) != null && images.ContainsKey(path))
                {
                    blocks.Add(("image", new List<string> { path }, null, 0L));
                    continue;
                }
                if (path != null) line = "（未找到图片：" + path + "）";
                // Consecutive text lines share one text box, and a table, image or node block ends
                // it.
                if (blocks.Count == 0 || blocks[blocks.Count - 1].Kind != "text") blocks.Add(("text", new List<string>(), null, 0L));
                var text = blocks[blocks.Count - 1];
                text.Items.Add(line);
                // Tuples are values, so the updated block is stored back into the list. Height is
                // 420000 per line plus 91440, so 3 lines give 1351440.
                blocks[blocks.Count - 1] = (text.Kind, text.Items, null, text.Items.Count * 420000L + 91440L);
            }

            // 图片平分剩余高度；总高超出内容区时各块按比例压缩
            long fixedHeight = blocks.Sum(b => b.Height) + BlockGap * Math.Max(0, blocks.Count - 1);
            int imageCount = blocks.Count(b => b.Kind == "image");
            // Each image gets at least 1371600 EMU even when the other blocks already fill the
            // area. The scale below then shrinks every block, gaps included, back into the area.
            long imageHeight = imageCount == 0 ? 0 : Math.Max(1371600, (ContentBottom - ContentTop - fixedHeight) / imageCount);
            // Scale is capped at 1, so blocks never grow. For example, 12 text lines alone need 12
            // × 420000 + 91440 = 5131440, giving scale = 4937760 / 5131440 ≈ 0.962.
            double scale = Math.Min(1.0, (double)(ContentBottom - ContentTop) / (fixedHeight + imageHeight * imageCount));
            long y = ContentTop;
            foreach (var block in blocks)
            {
                long height = (long)((block.Kind == "image" ? imageHeight : block.Height) * scale);
                switch (block.Kind)
                {
                    case "text":
                        // Sizes are in hundredths of a point: 16 pt for more than 8 lines,
                        // otherwise 20 pt. # and ## headings get 4 pt more.
                        int size = block.Items.Count > 8 ? 1600 : 2000;
                        tree.Add(SlideShape(shapeId++, "TextBox " + shapeId, null, SlideShapeProperties(ContentLeft, y, ContentWidth, height, "rect", new XElement(A + "noFill")),
                            new XElement(A + "bodyPr", new XAttribute("wrap", "square"), new XElement(A + "normAutofit")), block.Items.Select(item =>
                            {
                                var heading = HeadingRegex.Match(item.Trim());
                                if (heading.Success)
                                    return SlideParagraph(heading.Groups[2].Value.Trim(), heading.Groups[1].Length <= 2 ? size + 400 : size, true, "accent1", 0);
                                var bullet = BulletRegex.Match(item);
                                return bullet.Success
                                    ? SlideParagraph(bullet.Groups[2].Value.Trim(), size, false, null, bullet.Groups[1].Value.Replace("\t", "  ").Length / 2 + 1)
                                    : SlideParagraph(item.Trim(), size, false, null, 0);
                            }), true));
                        break;
                    case "table":
                        tree.Add(SlideTable(shapeId++, block.Rows, y, height));
                        break;
                    case "image":
                        var image = images[block.Items[0]];
                        // A pixel counts as 9525 EMU (914400 per inch at 96 DPI). The image
                        // shrinks to fit both the content width and its block height and is never
                        // enlarged. For example, a 1920×1080 image in a 3449160-high block has a
                        // height ratio of ≈0.335, which beats the width ratio of 0.6, so it comes
                        // out about 6131000 × 3449160 EMU and is centred horizontally.
                        double fit = Math.Min(1.0, Math.Min((double)ContentWidth / (image.Width * 9525L), (double)height / (image.Height * 9525L)));
                        long cx = (long)(image.Width * 9525L * fit), cy = (long)(image.Height * 9525L * fit);
                        tree.Add(new XElement(P + "pic",
                            new XElement(P + "nvPicPr",
                                new XElement(P + "cNvPr", new XAttribute("id", shapeId), new XAttribute("name", "Picture " + shapeId++)),
                                new XElement(P + "cNvPicPr", new XElement(A + "picLocks", new XAttribute("noChangeAspect", "1"))),
                                new XElement(P + "nvPr")),
                            new XElement(P + "blipFill",
                                new XElement(A + "blip", new XAttribute(R + "embed", addImage(block.Items[0]))),
                                new XElement(A + "stretch", new XElement(A + "fillRect"))),
                            SlideShapeProperties(ContentLeft + (ContentWidth - cx) / 2, y, cx, cy, "rect")));
                        break;
                    case "smartart":
                        // 节点为主题色圆角矩形，之间以箭头相连
                        int count = block.Items.Count;
                        // For example, 3 nodes are each (10972800 − 2 × 457200) / 3 = 3352800 EMU
                        // wide. count is at least 1, since an empty node list adds no block.
                        long gap = 457200, width = (ContentWidth - gap * (count - 1)) / count;
                        for (int n = 0; n < count; n++)
                        {
                            long x = ContentLeft + n * (width + gap);
                            if (n > 0)
                            {
                                // The arrow fills the middle three-fifths of the gap. It starts
                                // 365760 EMU left of the node, is 274320 wide and high, and is
                                // centred vertically. A transparency of 60000 leaves 40% opacity.
                                tree.Add(SlideShape(shapeId++, "Arrow " + shapeId, null, SlideShapeProperties(x - gap * 4 / 5, y + height / 2 - 137160, gap * 3 / 5, 274320, "rightArrow", SchemeFill("accent1", 60000)),
                                    new XElement(A + "bodyPr"), new[] { new XElement(A + "p") }));
                            }
                            tree.Add(SlideShape(shapeId++, "Node " + shapeId, null, SlideShapeProperties(x, y, width, height, "roundRect", SchemeFill("accent1", 0)),
                                new XElement(A + "bodyPr", new XAttribute("anchor", "ctr"), new XElement(A + "normAutofit")),
                                new[] { SlideParagraph(block.Items[n], count > 4 ? 1400 : 1800, true, "FFFFFF", -1) }));
                        }
                        break;
                }
                // The gap is scaled together with the blocks, so the total stays inside the
                // content area.
                y += height + (long)(BlockGap * scale);
            }

            return new XElement(P + "sld", new XAttribute(XNamespace.Xmlns + "a", A), new XAttribute(XNamespace.Xmlns + "r", R), new XAttribute(XNamespace.Xmlns + "p", P),
                new XElement(P + "cSld", tree),
                new XElement(P + "clrMapOvr", new XElement(A + "masterClrMapping")));
        }

        private static XElement SlideShape(int id, string name, XElement nvPr, XElement shapeProperties, XElement bodyProperties, IEnumerable<XElement> paragraphs, bool textBox = false)
            => new XElement(P + "sp",
                new XElement(P + "nvSpPr",
                    new XElement(P + "cNvPr", new XAttribute("id", id), new XAttribute("name", name)),
                    new XElement(P + "cNvSpPr", textBox ? new XAttribute("txBox", 1) : null),
                    nvPr ?? new XElement(P + "nvPr")),
                shapeProperties,
                new XElement(P + "txBody", bodyProperties, new XElement(A + "lstStyle"), paragraphs));

        private static XElement SlideShapeProperties(long x, long y, long cx, long cy, string geometry, params XElement[] fill)
            => new XElement(P + "spPr",
                new XElement(A + "xfrm",
                    new XElement(A + "off", new XAttribute("x", x), new XAttribute("y", y)),
                    new XElement(A + "ext", new XAttribute("cx", cx), new XAttribute("cy", cy))),
                new XElement(A + "prstGeom", new XAttribute("prst", geometry), new XElement(A + "avLst")),
                fill);

        // 主题色填充；transparency 为 0 时不透明（单位 1/1000 %）
        private static XElement SchemeFill(string scheme, int transparency)
            => new XElement(A + "solidFill", new XElement(A + "schemeClr", new XAttribute("val", scheme),
                transparency > 0 ? new XElement(A + "alpha", new XAttribute("val", 100000 - transparency)) : null));

        // color：null 用默认文字色，accent1 等为主题色，六位十六进制为固定色；level：0 正文，≥1 项目符号层级，-1 居中
        private static XElement SlideParagraph(string text, int size, bool bold, string color, int level)
            => new XElement(A + "p",
                level > 0
                    ? new XElement(A + "pPr", new XAttribute("marL", 342900 * level), new XAttribute("indent", -342900),
                        new XElement(A + "buFont", new XAttribute("typeface", "Arial")), new XElement(A + "buChar", new XAttribute("char", "•")))
                    : level < 0 ? new XElement(A + "pPr", new XAttribute("algn", "ctr")) : null,
                Inline(text).Select(s => new XElement(A + "r",
                    new XElement(A + "rPr", new XAttribute("lang", "zh-CN"), new XAttribute("altLang", "en-US"), new XAttribute("sz", size),
                        bold || s.Bold ? new XAttribute("b", 1) : null, s.Italic ? new XAttribute("i", 1) : null,
                        color == null ? null
                            : color.StartsWith("accent", StringComparison.Ordinal) ? SchemeFill(color, 0)
                            : new XElement(A + "solidFill", new XElement(A + "srgbClr", new XAttribute("val", color)))),
                    new XElement(A + "t", s.Text))));

        // 表格：首行为表头（主题色底、白色粗体），其余行为浅主题色底
        private static XElement SlideTable(int id, List<List<string>> rows, long y, long height)
        {
            int columns = rows[0].Count;
            // Each row is at least 1 EMU. Integer division can make the frame slightly shorter
            // than the block.
            long rowHeight = Math.Max(1, height / rows.Count);
            // Text is 12 pt for more than 8 rows and 14 pt otherwise.
            int size = rows.Count > 8 ? 1200 : 1400;
            return new XElement(P + "graphicFrame",
                new XElement(P + "nvGraphicFramePr",
                    new XElement(P + "cNvPr", new XAttribute("id", id), new XAttribute("name", "Table " + id)),
                    new XElement(P + "cNvGraphicFramePr", new XElement(A + "graphicFrameLocks", new XAttribute("noGrp", 1))),
                    new XElement(P + "nvPr")),
                new XElement(P + "xfrm",
                    new XElement(A + "off", new XAttribute("x", ContentLeft), new XAttribute("y", y)),
                    new XElement(A + "ext", new XAttribute("cx", ContentWidth), new XAttribute("cy", rowHeight * rows.Count))),
                new XElement(A + "graphic", new XElement(A + "graphicData", new XAttribute("uri", "http://schemas.openxmlformats.org/drawingml/2006/table"),
                    new XElement(A + "tbl",
                        new XElement(A + "tblPr", new XAttribute("firstRow", 1), new XAttribute("bandRow", 1)),
                        new XElement(A + "tblGrid", rows[0].Select(_ => new XElement(A + "gridCol", new XAttribute("w", ContentWidth / columns)))),
                        rows.Select((row, r) => new XElement(A + "tr", new XAttribute("h", rowHeight),
                            row.Select(cell => new XElement(A + "tc",
                                new XElement(A + "txBody", new XElement(A + "bodyPr"), new XElement(A + "lstStyle"),
                                    SlideParagraph(cell, size, r == 0, r == 0 ? "FFFFFF" : null, 0)),
                                new XElement(A + "tcPr", new XAttribute("anchor", "ctr"), SchemeFill("accent1", r == 0 ? 0 : 80000)))))))))); 
        }
    }
}
