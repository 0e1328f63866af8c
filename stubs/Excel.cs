// Stand-in for Excel's interop assembly: Excel is a host program and can't run here. It holds
// only the members that RecognizeDocument calls, over a real .xlsx file through ClosedXML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ClosedXML.Excel;
using HtmlAgilityPack;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlSaveAsAccessMode
    {
        xlExclusive = 3
    }

    public class Application
    {
        /// <summary>
        /// Puts this class under Excel's CLSID, as installing Excel registers it on Windows, so
        /// that Type.GetTypeFromCLSID finds it: Mono has no COM and looks there first.
        /// </summary>
        public static void Register()
        {
            FieldInfo field = Type.GetType("System.RuntimeType").GetField("clsid_types", BindingFlags.NonPublic | BindingFlags.Static);
            var types = (Dictionary<Guid, Type>)field.GetValue(null) ?? new Dictionary<Guid, Type>();
            types[new Guid("00024500-0000-0000-C000-000000000046")] = typeof(Application);
            field.SetValue(null, types);
        }

        public bool Visible { get; set; }

        public Workbooks Workbooks { get; } = new Workbooks();

        /// <summary>
        /// Does nothing here, unlike Excel, which closes the application.
        /// </summary>
        public void Quit()
        {
        }
    }

    public class Workbooks
    {
        public Workbook Add(object template)
        {
            // One sheet, as Excel gives a new workbook by default.
            var book = new XLWorkbook();
            book.AddWorksheet("Sheet1");
            return new Workbook(book, null);
        }

        /// <summary>
        /// Only filename is used here; readOnly, password and the other arguments are ignored,
        /// unlike Excel, which honours them.
        /// </summary>
        public Workbook Open(object filename, object updateLinks, object readOnly, object format, object password,
            object writeResPassword, object ignoreReadOnlyRecommended, object origin, object delimiter, object editable,
            object notify, object converter, object addToMru, object local, object corruptLoad)
        {
            var stream = new OpenStream();
            using (FileStream file = File.OpenRead((string)filename))
                file.CopyTo(stream);
            stream.Position = 0;
            return new Workbook(new XLWorkbook(stream), (string)filename);
        }
    }

    // Mono's packaging closes the streams that it reads and writes, while ClosedXML still goes
    // back to them, so the workbook goes through a stream that stays open.
    internal class OpenStream : MemoryStream
    {
        protected override void Dispose(bool disposing)
        {
        }
    }

    public class Workbook
    {
        private readonly XLWorkbook book;
        private string path;

        internal Workbook(XLWorkbook book, string path)
        {
            this.book = book;
            this.path = path;
        }

        public Sheets Sheets => new Sheets(book);

        /// <summary>
        /// Always writes .xlsx through ClosedXML and ignores fileFormat and the other arguments,
        /// unlike Excel, which saves in the format asked for.
        /// </summary>
        public void SaveAs(object filename, object fileFormat, object password, object writeResPassword,
            object readOnlyRecommended, object createBackup, XlSaveAsAccessMode accessMode, object conflictResolution,
            object addToMru, object textCodepage, object textVisualLayout, object local)
        {
            path = (string)filename;
            Save();
        }

        public void Save()
        {
            var stream = new OpenStream();
            book.SaveAs(stream);
            File.WriteAllBytes(path, stream.ToArray());
        }

        /// <summary>
        /// Only releases the workbook and never saves, whatever saveChanges says, unlike Excel,
        /// which saves first when saveChanges is true.
        /// </summary>
        public void Close(object saveChanges, object filename, object routeWorkbook)
        {
            book.Dispose();
        }
    }

    public class Sheets
    {
        private readonly XLWorkbook book;

        internal Sheets(XLWorkbook book)
        {
            this.book = book;
        }

        public Worksheet this[int index] => new Worksheet(book.Worksheet(index));
    }

    public class Worksheet
    {
        private readonly IXLWorksheet sheet;

        internal Worksheet(IXLWorksheet sheet)
        {
            this.sheet = sheet;
        }

        public Range Cells => new Range(sheet.Range(1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber), false);

        public Range Rows => new Range(Cells.range, true);

        // Empty sheet: A1, as in Excel.
        public Range UsedRange => new Range(sheet.RangeUsed() ?? sheet.Range(1, 1, 1, 1), false);

        /// <summary>
        /// Builds cells from the HTML on the clipboard, from the destination cell down: each table
        /// row a row, rowspan and colspan merged, each block of text outside a table one row.
        /// </summary>
        public void Paste(object destination, object link)
        {
            var document = new HtmlDocument();
            document.LoadHtml(System.Windows.Forms.Clipboard.GetText());
            IXLCell start = ((Range)destination).range.FirstCell();
            int row = start.Address.RowNumber;
            PasteBlocks(document.DocumentNode.SelectSingleNode("//body") ?? document.DocumentNode, start.Address.ColumnNumber, ref row);
        }

        private void PasteBlocks(HtmlNode node, int column, ref int row)
        {
            foreach (HtmlNode child in node.ChildNodes)
            {
                if (child.Name == "table")
                {
                    var covered = new HashSet<Tuple<int, int>>();
                    foreach (HtmlNode tr in child.Descendants("tr"))
                    {
                        int col = column;
                        foreach (HtmlNode td in tr.ChildNodes.Where(n => n.Name == "td" || n.Name == "th"))
                        {
                            while (covered.Contains(Tuple.Create(row, col)))
                                col++;
                            int rowSpan = td.GetAttributeValue("rowspan", 1), colSpan = td.GetAttributeValue("colspan", 1);
                            SetText(sheet.Cell(row, col), td);
                            if (rowSpan > 1 || colSpan > 1)
                                sheet.Range(row, col, row + rowSpan - 1, col + colSpan - 1).Merge();
                            for (int r = row; r < row + rowSpan; r++)
                                for (int c = col; c < col + colSpan; c++)
                                    covered.Add(Tuple.Create(r, c));
                            col += colSpan;
                        }
                        row++;
                    }
                }
                else if (child.Descendants("table").Any())
                    PasteBlocks(child, column, ref row);
                else if (SetText(sheet.Cell(row, column), child))
                    row++;
            }
        }

        private static bool SetText(IXLCell cell, HtmlNode node)
        {
            string text = HtmlEntity.DeEntitize(node.InnerText).Trim();
            if (text.Length > 0)
                cell.Value = text;
            return text.Length > 0;
        }
    }

    public class Range
    {
        internal readonly IXLRange range;
        // Set for Rows: indexes and counts whole rows.
        private readonly bool rows;

        internal Range(IXLRange range, bool rows)
        {
            this.range = range;
            this.rows = rows;
        }

        public Range this[object row, object column] => rows
            ? new Range(range.Row(Convert.ToInt32(row)).AsRange(), true)
            : new Range(range.Cell(Convert.ToInt32(row), Convert.ToInt32(column)).AsRange(), false);

        public object Value
        {
            // Gives the first cell's text, or null when it is blank. Excel instead gives numbers
            // as double and a multi-cell range as an array.
            get => range.FirstCell().Value.IsBlank ? null : range.FirstCell().GetString();
            // Writes only the first cell, unlike Excel, which fills every cell of the range.
            set => range.FirstCell().Value = Convert.ToString(value);
        }

        public Range MergeArea => new Range(range.FirstCell().MergedRange() ?? range, false);

        public string Address => range.RowCount() * range.ColumnCount() == 1
            ? range.RangeAddress.FirstAddress.ToStringFixed() : range.RangeAddress.ToStringFixed();

        public Range Rows => new Range(range, true);

        public int Count => rows ? range.RowCount() : range.RowCount() * range.ColumnCount();

        public void Delete()
        {
            // Deletes the whole rows that the range spans, unlike Excel, which deletes only the
            // range's cells and shifts the rest.
            range.Worksheet.Rows(range.RangeAddress.FirstAddress.RowNumber, range.RangeAddress.LastAddress.RowNumber).Delete();
        }
    }
}
