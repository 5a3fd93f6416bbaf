using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace EVNOVIO.Services
{
    /// <summary>
    /// Stand-in: the A1-reference and SpreadsheetML helpers that UpdateSheetAsync and WriteCell
    /// call are not written yet (see README). Until then update_sheet fails with UPDATE_FAILED.
    /// </summary>
    internal static partial class OfficialTools
    {
        private static int CellRow(string reference) => throw new NotImplementedException();

        private static int ColumnIndex(string reference) => throw new NotImplementedException();

        private static string GetColumnName(int columnIndex) => throw new NotImplementedException();

        private static Tuple<int, int> ParseCellRef(string reference) => throw new NotImplementedException();

        private static bool ParseRange(string range, out int firstColumn, out int firstRow, out int lastColumn, out int lastRow)
            => throw new NotImplementedException();

        private static string QuoteSheetName(string sheetName) => throw new NotImplementedException();

        private static int NextPartIndex(Dictionary<string, byte[]> entries, string partPrefix) => throw new NotImplementedException();

        private static string GetCellText(XDocument sheet, XNamespace ns, int columnIndex, int rowIndex) => throw new NotImplementedException();

        private static string GetHeaderText(XDocument sheet, XNamespace ns, int columnIndex, int dataStartRow) => throw new NotImplementedException();

        private static int GetHeaderRow(XDocument sheet, XNamespace ns, int columnIndex, int dataStartRow) => throw new NotImplementedException();

        private static string StripUnitSuffix(string header) => throw new NotImplementedException();

        private static void NormalizeNumericCells(XDocument sheet, XNamespace ns, int columnIndex, int firstRow, int lastRow)
            => throw new NotImplementedException();

        private static bool OverlapsData(List<Tuple<int, int>> usedCells, List<Tuple<int, int, int, int>> occupied, int column, int row, int width, int height)
            => throw new NotImplementedException();

        private static string BuildChartXml(string type, string sheetName, string valuesRef, string categoriesRef, string title,
            string categoryTitle, string valueTitle, string seriesName, string seriesNameRef, List<string> categories, List<string> values)
            => throw new NotImplementedException();

        private static string BuildChartAnchor(int column, int row, int width, int height, int shapeId, string relationshipId)
            => throw new NotImplementedException();

        private static void AddDrawingElement(XElement worksheet, XNamespace ns, XNamespace relationshipNs, string relationshipId)
            => throw new NotImplementedException();
    }
}
