using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using EVNOVIO.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EVNOVIO.Tests
{
    public class OfficialToolsTests
    {
        private static readonly XNamespace X = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace C = "http://schemas.openxmlformats.org/drawingml/2006/chart";
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        private static bool WriteCell(XDocument sheet, string reference, string value) =>
            (bool)typeof(OfficialTools).GetMethod("WriteCell", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { sheet, X, reference, value });

        [Fact]
        public void CellReferencesCountColumnsFromZeroAndRowsFromOne()
        {
            Assert.Equal(Tuple.Create(1, 10), OfficialTools.ParseCellRef(" b11 "));
            Assert.Equal(Tuple.Create(26, 2), OfficialTools.ParseCellRef("$AA$3"));
            Assert.Equal(Tuple.Create(16383, 1048575), OfficialTools.ParseCellRef("Sheet1!XFD1048576"));
            foreach (var bad in new[] { "", "11B", "B0", "XFE1", "B2C", "A12345678" })
                Assert.Equal(Tuple.Create(-1, -1), OfficialTools.ParseCellRef(bad));
            Assert.Equal(11, OfficialTools.CellRow("B11"));
            Assert.Equal(0, OfficialTools.CellRow("bad"));
            Assert.Equal(1, OfficialTools.ColumnIndex("B11"));
            Assert.Equal(new[] { "A", "Z", "AA", "ZZ", "AAA" }, new[] { 0, 25, 26, 701, 702 }.Select(OfficialTools.GetColumnName));
        }

        [Fact]
        public void RangesTakeASheetPrefixDollarsOrASingleCell()
        {
            Assert.True(OfficialTools.ParseRange("'销售:1'!$B$2:$C$10", out var c1, out var r1, out var c2, out var r2));
            Assert.Equal(new[] { 2, 2, 3, 10 }, new[] { c1, r1, c2, r2 });
            Assert.True(OfficialTools.ParseRange("D5", out c1, out r1, out c2, out r2));
            Assert.Equal(new[] { 4, 5, 4, 5 }, new[] { c1, r1, c2, r2 });
            Assert.False(OfficialTools.ParseRange("B2:", out _, out _, out _, out _));
            Assert.False(OfficialTools.ParseRange("B2:C3:D4", out _, out _, out _, out _));
            Assert.Equal("'Q''1'", OfficialTools.QuoteSheetName("Q'1"));
        }

        [Fact]
        public void WriteCellKeepsRowsAndCellsInOrderAndTypesTheValue()
        {
            var sheet = new XDocument(new XElement(X + "worksheet", new XElement(X + "sheetData",
                new XElement(X + "row", new XAttribute("r", 2), new XElement(X + "c", new XAttribute("r", "C2"), new XElement(X + "v", 1))))));

            Assert.True(WriteCell(sheet, "A2", "=SUM(B1:B2)"));
            Assert.True(WriteCell(sheet, "A1", "12.5"));
            Assert.True(WriteCell(sheet, "B2", "1,5"));
            Assert.False(WriteCell(sheet, "A0", "x"));

            var rows = sheet.Root.Element(X + "sheetData").Elements(X + "row").ToList();
            Assert.Equal(new[] { "1", "2" }, rows.Select(r => (string)r.Attribute("r")));
            Assert.Equal(new[] { "A2", "B2", "C2" }, rows[1].Elements(X + "c").Select(c => (string)c.Attribute("r")));
            Assert.Equal("SUM(B1:B2)", rows[1].Element(X + "c").Element(X + "f").Value);
            Assert.Null(rows[0].Element(X + "c").Attribute("t"));
            Assert.Equal("inlineStr", (string)rows[1].Elements(X + "c").ElementAt(1).Attribute("t"));
        }

        [Fact]
        public void HeadersAndDataComeThroughSharedStringsAndNumberTextBecomesNumbers()
        {
            var shared = "<sst xmlns=\"" + X + "\"><si><t>月份</t></si><si><r><t>销售额</t></r><r><t>（万元）</t></r></si><si><t>1,200</t></si></sst>";
            var entries = new Dictionary<string, byte[]> { ["xl/sharedStrings.xml"] = Encoding.UTF8.GetBytes(shared) };
            XElement Cell(string r, string t, string v, string f = null) => new XElement(X + "c", new XAttribute("r", r), t == null ? null : new XAttribute("t", t),
                f == null ? null : new XElement(X + "f", f), t == "inlineStr" ? new XElement(X + "is", new XElement(X + "t", v)) : new XElement(X + "v", v));
            var sheet = new XDocument(new XElement(X + "worksheet", new XElement(X + "sheetData",
                new XElement(X + "row", new XAttribute("r", 1), Cell("A1", "s", "0"), Cell("B1", "s", "1")),
                new XElement(X + "row", new XAttribute("r", 2), Cell("A2", "inlineStr", "一月"), Cell("B2", "s", "2")),
                new XElement(X + "row", new XAttribute("r", 4), Cell("B4", "str", "1205", "B2+B3")))));
            sheet.AddAnnotation(OfficialTools.ReadSharedStrings(entries));

            Assert.Equal("销售额（万元）", OfficialTools.GetHeaderText(sheet, X, 1, 2));
            Assert.Equal(2, OfficialTools.GetHeaderRow(sheet, X, 0, 4));
            Assert.Null(OfficialTools.GetHeaderText(sheet, X, 2, 2));
            Assert.Equal("一月", OfficialTools.GetCellText(sheet, X, 0, 1));
            Assert.Null(OfficialTools.GetCellText(sheet, X, 0, 2));
            Assert.Equal("销售额", OfficialTools.StripUnitSuffix("销售额（万元）"));
            Assert.Equal("Revenue", OfficialTools.StripUnitSuffix("Revenue (USD) "));
            Assert.Equal("", OfficialTools.StripUnitSuffix("(USD)"));

            OfficialTools.NormalizeNumericCells(sheet, X, 1, 2, 4);
            var b2 = sheet.Descendants(X + "c").Single(c => (string)c.Attribute("r") == "B2");
            Assert.Null(b2.Attribute("t"));
            Assert.Equal("1200", b2.Element(X + "v").Value);
            Assert.NotNull(sheet.Descendants(X + "c").Single(c => (string)c.Attribute("r") == "B4").Element(X + "f"));
        }

        [Fact]
        public void ChartBoxesAvoidTheDataAndEarlierCharts()
        {
            var used = new List<Tuple<int, int>> { Tuple.Create(0, 0), Tuple.Create(1, 9) };
            var occupied = new List<Tuple<int, int, int, int>> { Tuple.Create(0, 12, 5, 9) };
            Assert.True(OfficialTools.OverlapsData(used, occupied, 1, 5, 5, 9));
            Assert.True(OfficialTools.OverlapsData(used, occupied, 0, 11, 5, 9));
            Assert.False(OfficialTools.OverlapsData(used, occupied, 5, 11, 5, 9));
            Assert.False(OfficialTools.OverlapsData(used, occupied, 0, 10, 5, 2));
        }

        [Fact]
        public void ChartPartAnchorAndDrawingReadBack()
        {
            var chart = XDocument.Parse(OfficialTools.BuildChartXml("line", "'Q''1'", "$B$2:$B$3", "$A$2:$A$3", "销售", "月份", "销售额（万元）", "销售额", "$B$1",
                new List<string> { "一月", "二月" }, new List<string> { "1200", "x" }));
            var series = chart.Descendants(C + "lineChart").Single().Element(C + "ser");
            Assert.Equal("'Q''1'!$B$1", series.Element(C + "tx").Descendants(C + "f").Single().Value);
            Assert.Equal("'Q''1'!$A$2:$A$3", series.Element(C + "cat").Descendants(C + "f").Single().Value);
            Assert.Equal(new[] { "一月", "二月" }, series.Element(C + "cat").Descendants(C + "v").Select(v => v.Value));
            var numbers = series.Element(C + "val").Descendants(C + "numCache").Single();
            Assert.Equal("2", (string)numbers.Element(C + "ptCount").Attribute("val"));
            Assert.Equal("1200", numbers.Elements(C + "pt").Single().Value);
            Assert.Equal("月份", chart.Descendants(C + "catAx").Single().Element(C + "title").Value);
            Assert.Equal("销售", chart.Root.Element(C + "chart").Element(C + "title").Value);

            var pie = XDocument.Parse(OfficialTools.BuildChartXml("pie", "'S'", "$B$2:$B$3", null, "", null, null, null, null, new List<string>(), new List<string> { "1", "2" }));
            Assert.Empty(pie.Descendants(C + "catAx"));
            Assert.Null(pie.Descendants(C + "ser").Single().Element(C + "cat"));

            var drawing = XDocument.Parse("<xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">"
                + OfficialTools.BuildChartAnchor(0, 12, 5, 9, 2, "rId1") + "</xdr:wsDr>");
            Assert.Equal(new[] { "0", "12", "5", "21" }, drawing.Descendants().Where(e => e.Name.LocalName == "col" || e.Name.LocalName == "row").Select(e => e.Value));
            Assert.Equal("rId1", (string)drawing.Descendants(C + "chart").Single().Attribute(R + "id"));

            var worksheet = new XElement(X + "worksheet", new XElement(X + "sheetData"), new XElement(X + "pageMargins"), new XElement(X + "tableParts"));
            OfficialTools.AddDrawingElement(worksheet, X, R, "rIdDrw");
            Assert.Equal(new[] { "sheetData", "pageMargins", "drawing", "tableParts" }, worksheet.Elements().Select(e => e.Name.LocalName));
            Assert.Equal("rIdDrw", (string)worksheet.Element(X + "drawing").Attribute(R + "id"));

            var parts = new Dictionary<string, byte[]> { ["xl/drawings/drawing1.xml"] = new byte[0], ["xl/drawings/drawing3.xml"] = new byte[0], ["xl/drawings/_rels/drawing3.xml.rels"] = new byte[0] };
            Assert.Equal(4, OfficialTools.NextPartIndex(parts, "xl/drawings/drawing"));
            Assert.Equal(1, OfficialTools.NextPartIndex(parts, "xl/charts/chart"));
        }

        [Theory]
        [InlineData("copy_file", "{\"from\":\"a.txt\"}")]
        [InlineData("move_file", "{\"to\":\"b.txt\"}")]
        [InlineData("delete_file", "{}")]
        [InlineData("read_file", "{\"file_id\":\"a.txt\",\"mode\":\"raw\"}")]
        [InlineData("write_file", "{\"content\":\"x\"}")]
        [InlineData("edit_file", "{\"file_id\":\"a.txt\",\"replacements\":[]}")]
        [InlineData("transform_file", "{\"file_id\":\"a.txt\"}")]
        [InlineData("create_artifact", "{\"format\":\"exe\",\"content\":\"x\"}")]
        [InlineData("sandbox_exec", "{\"script\":\" \"}")]
        [InlineData("insert_image", "{\"file_id\":\"a.docx\"}")]
        [InlineData("update_sheet", "{\"file_id\":\"a.xlsx\",\"cells\":{}}")]
        public async Task MissingOrInvalidArgumentsGiveAFailedJsonResult(string tool, string args)
        {
            var result = await OfficialTools.ExecuteAsync(tool, JObject.Parse(args), null, CancellationToken.None);

            Assert.Contains("\"success\":false", result);
            Assert.Contains("INVALID_ARGS", result);
        }

        [Fact]
        public async Task AnUnknownToolGivesAFailedJsonResult()
        {
            Assert.Contains("\"success\":false", await OfficialTools.ExecuteAsync("format_disk", new JObject(), null, CancellationToken.None));
        }
    }
}
