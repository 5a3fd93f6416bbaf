using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using EVNOVIO.Services;
using Xunit;

namespace EVNOVIO.Tests
{
    public class DocumentWriterTests
    {
        private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private static readonly XNamespace X = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";

        private static readonly Dictionary<string, (byte[] Bytes, uint Width, uint Height)> Images =
            new Dictionary<string, (byte[] Bytes, uint Width, uint Height)> { ["图/pic.png"] = (new byte[] { 1, 2, 3 }, 800, 600) };

        private static string[] Lines(string text)
            => text.Replace("\r", string.Empty).Split('\n').Where(l => l.Length > 0).ToArray();

        private static XDocument Part(Dictionary<string, byte[]> entries, string name)
            => XDocument.Load(new MemoryStream(entries[name]));

        [Fact]
        public void DocxKeepsHeadingsFormattingListsTablesAndFlows()
        {
            var bytes = DocumentWriter.Build("报告.docx",
                "# 季度报告\n正文 **重点** 与 *备注*\n- 第一项\n\n| 名称 | 数量 |\n|---|---|\n| 苹果 | 3 |\n####小结\n#smartart: 流程\n- 立项\n- 交付");

            Assert.Equal(new[] { "季度报告", "正文 重点 与 备注", "•\u00A0第一项", "名称", "数量", "苹果", "3", "小结", "1. 立项", "↓", "2. 交付" },
                Lines(DocumentTextExtractor.ExtractDocx(new MemoryStream(bytes))));
            var entries = OfficialTools.ReadZipEntries(bytes);
            var document = Part(entries, "word/document.xml");
            Assert.Equal(new[] { "Heading1", "Heading4" }, document.Descendants(W + "pStyle").Select(s => (string)s.Attribute(W + "val")));
            Assert.Contains("Heading4", Encoding.UTF8.GetString(entries["word/styles.xml"]));
            Assert.NotNull(document.Descendants(W + "r").Single(r => r.Value == "重点").Element(W + "rPr").Element(W + "b"));
            Assert.NotNull(document.Descendants(W + "r").Single(r => r.Value == "备注").Element(W + "rPr").Element(W + "i"));
            Assert.Single(document.Descendants(W + "tblHeader"));
        }

        [Fact]
        public void XlsxSplitsSheetsAndWritesNumbersFormulasTextAndStyles()
        {
            var bytes = DocumentWriter.Build("数据.xlsx", "### 销售\n产品\t数量\n苹果\t3\n\n**合计**\t=SUM(B2:B3)\n### 库存?\n仓库\t5\n### 库存");

            var entries = OfficialTools.ReadZipEntries(bytes);
            Assert.Equal("销售、库存、库存 (2)", OfficialTools.ListSheetNames(entries));
            Assert.Equal(new[] { "产品\t数量", "苹果\t3", "合计", "仓库\t5" },
                Lines(DocumentTextExtractor.ExtractXlsx(new MemoryStream(bytes))).Where(l => !l.StartsWith("【")));
            var cells = Part(entries, "xl/worksheets/sheet1.xml").Descendants(X + "c").ToDictionary(c => (string)c.Attribute("r"));
            Assert.Equal("2", (string)cells["A1"].Attribute("s"));
            Assert.Equal("1", (string)cells["A4"].Attribute("s"));
            Assert.Equal("SUM(B2:B3)", (string)cells["B4"].Element(X + "f"));
            Assert.Null(cells["B2"].Attribute("t"));
            Assert.Equal("s", (string)cells["A2"].Attribute("t"));
        }

        [Fact]
        public void PptxMakesASlidePerSectionWithThemeTitleTextTableImageAndNodes()
        {
            var bytes = DocumentWriter.Build("演示.pptx",
                "#theme: green\n# 封面\n副标题\n---\n数据\n## 要点\n- 一\n| 列A | 列B |\n|---|---|\n| 1 | 2 |\n!img:图/pic.png\n!img:缺失.png\n#smartart: 流程\n- 甲\n- 乙\n---\n",
                Images);

            Assert.Equal(new[] { "【第 1 页】", "封面", "副标题", "【第 2 页】", "数据", "要点", "一", "列A", "列B", "1", "2", "（未找到图片：缺失.png）", "甲", "乙" },
                Lines(DocumentTextExtractor.ExtractPptx(new MemoryStream(bytes))));
            var entries = OfficialTools.ReadZipEntries(bytes);
            Assert.Contains("548235", Encoding.UTF8.GetString(entries["ppt/theme/theme1.xml"]));
            var heading = Part(entries, "ppt/slides/slide2.xml").Descendants(A + "r").Single(r => r.Value == "要点").Element(A + "rPr");
            Assert.Equal("1", (string)heading.Attribute("b"));
            Assert.Equal("accent1", (string)heading.Descendants(A + "schemeClr").Single().Attribute("val"));
            Assert.Equal(new byte[] { 1, 2, 3 }, entries["ppt/media/image1.png"]);
            Assert.Contains("../media/image1.png", Encoding.UTF8.GetString(entries["ppt/slides/_rels/slide2.xml.rels"]));
        }

        [Fact]
        public void ReadersAndEditFileFollowTheWrittenParts()
        {
            // Sheet headings come from the workbook's <sheets>, slides come in number order.
            var xlsx = DocumentWriter.Build("表.xlsx", "### 销售\n产品\n### 库存\n仓库");
            Assert.Equal(new[] { "【工作表：销售】", "产品", "【工作表：库存】", "仓库" }, Lines(DocumentTextExtractor.ExtractXlsx(new MemoryStream(xlsx))));
            var deck = DocumentWriter.Build("多页.pptx", string.Join("\n---\n", Enumerable.Range(1, 11).Select(i => "第" + i + "页")));
            Assert.Equal(Enumerable.Range(1, 11).Select(i => "第" + i + "页"),
                Lines(DocumentTextExtractor.ExtractPptx(new MemoryStream(deck))).Where(l => !l.StartsWith("【")));
            // A PDF's text arrays hold the strings between kerning numbers: [(Hel) -20 (lo)] TJ.
            var pdf = typeof(DocumentTextExtractor).GetMethod("ExtractPdf", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            Assert.Equal("Hi Hello", pdf.Invoke(null, new object[] { Encoding.ASCII.GetBytes("BT (Hi ) Tj [(Hel) -20 (lo)] TJ ET") }));

            // edit_file replaces text in the prefixed w:t / a:t runs of Word and PowerPoint parts.
            var replace = typeof(OfficialTools).GetMethod("ReplaceInEntries", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var items = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("旧", "新") };
            var docx = OfficialTools.ReadZipEntries(DocumentWriter.Build("a.docx", "旧标题"));
            var pptx = OfficialTools.ReadZipEntries(DocumentWriter.Build("a.pptx", "旧标题"));
            Assert.Equal(1, replace.Invoke(null, new object[] { docx, "word/document.xml", "w", "t", items }));
            Assert.Equal(1, replace.Invoke(null, new object[] { pptx, "ppt/slides/slide", "a", "t", items }));
            Assert.Equal("新标题", Lines(DocumentTextExtractor.ExtractDocx(new MemoryStream(OfficialTools.RebuildZip(docx)))).Single());
        }

        [Theory]
        [InlineData("a.docx")]
        [InlineData("a.xlsx")]
        [InlineData("a.pptx")]
        public void EveryRelationshipPointsAtAPartOfTheMatchingContentType(string name)
        {
            var entries = OfficialTools.ReadZipEntries(DocumentWriter.Build(name, "# 标题\n!img:图/pic.png\n---\n### 第二\n| a |", Images));
            XNamespace ct = "http://schemas.openxmlformats.org/package/2006/content-types";
            var types = Part(entries, "[Content_Types].xml").Root;
            foreach (var rels in entries.Keys.Where(k => k.EndsWith(".rels")))
            {
                string folder = "/" + rels.Substring(0, rels.IndexOf("_rels/"));
                foreach (var relationship in Part(entries, rels).Root.Elements())
                {
                    string target = Path.GetFullPath(Path.Combine(folder, (string)relationship.Attribute("Target"))).TrimStart('/');
                    Assert.True(entries.ContainsKey(target), rels + " -> " + target);
                    string type = ((string)relationship.Attribute("Type")).Split('/').Last();
                    string contentType = (string)types.Elements(ct + "Override").SingleOrDefault(o => (string)o.Attribute("PartName") == "/" + target)?.Attribute("ContentType")
                        ?? (string)types.Elements(ct + "Default").Single(d => (string)d.Attribute("Extension") == Path.GetExtension(target).TrimStart('.')).Attribute("ContentType");
                    Assert.Contains(type == "officeDocument" ? ".main+xml" : type == "image" ? "image/" : "." + type + "+xml", contentType);
                }
            }
        }

        [Fact]
        public async Task UnsupportedFormatsBadNamesAndInvalidCharactersComeBackAsErrorText()
        {
            Assert.StartsWith("错误：不支持", await DocumentWriter.WriteAsync(null, "报告.pdf", "x"));
            Assert.Equal("错误：文件名无效", await DocumentWriter.WriteAsync(null, "../", "x"));
            Assert.StartsWith("错误", await DocumentWriter.WriteAsync(null, "a.docx", "控制符\u0001"));
            Assert.Equal("# 标题", Encoding.UTF8.GetString(DocumentWriter.Build("说明.md", "# 标题")));
        }
    }
}
