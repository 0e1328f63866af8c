/*
 * Runs the add-in's four steps under xUnit on files in a temporary folder. A drawn waybill image
 * feeds CutHeader and RecognizeToFile, and hand-written HTML in code page 1251 feeds Parse and
 * ToClean, whose workbooks are read back with ClosedXML. The constructor registers the Excel
 * classes under Excel's CLSID and initialises the add-in before any step runs, as the example host
 * does. A result of 1 is success; a missing input file gives 0.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using ClosedXML.Excel;
using Xunit;

namespace RecognizeDocument.Tests
{
    public class RecognizeTorg12Tests
    {
        private readonly RecognizeTorg12 addIn = new RecognizeTorg12();
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, and fixed
        /// names such as scan.png never collide between tests.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public RecognizeTorg12Tests()
        {
            Microsoft.Office.Interop.Excel.Application.Register();
            ((IInitDone)addIn).Init(null);
        }

        // Title lines between seven full-width rules, a ruled 15-column table from y=760 (header,
        // numbering 1..15, two goods rows) and a line of text below it.
        private string Waybill(RotateFlipType turn)
        {
            string file = Path.Combine(folder, "scan.png");
            using (var page = new Bitmap(1240, 1500))
            using (Graphics graphics = Graphics.FromImage(page))
            using (var pen = new Pen(Color.Black, 3))
            using (var font = new Font("DejaVu Sans", 18, GraphicsUnit.Pixel))
            {
                graphics.Clear(Color.White);
                string[] rows =
                {
                    "Ном Товар Код Ед ОКЕИ Вид Мест Штук Масса Брутто Кол Цена Сумма НДС Всего",
                    "1 2 3 4 5 6 7 8 9 10 11 12 13 14 15",
                    "1 Гвозди 001 шт 796 уп 1 10 2 3 10 12.50 125.00 0 125.00",
                    "2 Винты 002 шт 796 уп 2 20 4 5 20 3.75 75.00 0 75.00"
                };
                // Seven title rules at y=100, 200 … 700, each 1200 px long, which is far over the
                // 100-pixel run the OCR code takes for a rule. A title line sits 65 px above each
                // rule.
                for (int k = 0; k < 7; k++)
                {
                    graphics.DrawLine(pen, 20, 100 + 100 * k, 1220, 100 + 100 * k);
                    graphics.DrawString("ТОВАРНАЯ НАКЛАДНАЯ номер " + k, font, Brushes.Black, 40, 35 + 100 * k);
                }
                // Five rules at y=760, 810 … 960 bound four rows. Text is drawn only while r<4, 14
                // px below its rule, and the words of column c start at x=26+80c.
                for (int r = 0; r <= rows.Length; r++)
                {
                    graphics.DrawLine(pen, 20, 760 + 50 * r, 1220, 760 + 50 * r);
                    for (int c = 0; c < 15 && r < rows.Length; c++)
                        graphics.DrawString(rows[r].Split(' ')[c], font, Brushes.Black, 26 + 80 * c, 774 + 50 * r);
                }
                // Sixteen vertical rules, 80 px apart from x=20 and 200 px tall. Their span, 760
                // to 960, marks the table's top and bottom.
                for (int c = 0; c <= 15; c++)
                    graphics.DrawLine(pen, 20 + 80 * c, 760, 20 + 80 * c, 960);
                // At y=1020 this line lies below the table's bottom rule at 960, so it must come
                // out as a paragraph after the table.
                graphics.DrawString("Всего отпущено два наименования", font, Brushes.Black, 40, 1020);
                page.RotateFlip(turn);
                page.Save(file);
            }
            return file;
        }

        private string Parse(string html)
        {
            string source = Path.Combine(folder, "page.html"), workbook = Path.Combine(folder, "page.xlsx");
            File.WriteAllText(source, html, Encoding.GetEncoding(1251));
            Assert.Equal(1, addIn.Parse(source, workbook));
            return workbook;
        }

        private static string Row(params string[] cells)
        {
            return "<tr><td>" + string.Join("</td><td>", cells) + "</td></tr>";
        }

        [Fact]
        public void CutHeaderTurnsALandscapeScanAndMovesTheTableToTheTop()
        {
            string cut = Path.Combine(folder, "cut.png");
            Assert.Equal(1, addIn.CutHeader(Waybill(RotateFlipType.Rotate270FlipNone), cut, true, true));
            using (var page = new Bitmap(cut))
            {
                // After the 270° turn the scan is 1500 wide by 1240 high, so getting the portrait
                // size back shows that CutHeader turned it.
                Assert.Equal(new Size(1240, 1500), page.Size);
                // A rule of the table, which starts 760 px down the page, now crosses blank title space.
                Assert.True(page.GetPixel(1140, 150).GetBrightness() < 0.5f);
            }
        }

        [Fact]
        public void CutHeaderGivesZeroForAMissingImage()
        {
            Assert.Equal(0, addIn.CutHeader(Path.Combine(folder, "none.png"), Path.Combine(folder, "cut.png"), false, true));
        }

        [Fact]
        public void RecognizeToFileWritesThePageAsOneLineInCodePage1251ToTmpHtmlByDefault()
        {
            string current = Environment.CurrentDirectory;
            // An empty output name makes RecognizeToFile write tmp.html in the current directory.
            // The test points that directory at its folder and restores it even if the call
            // throws.
            Environment.CurrentDirectory = folder;
            try
            {
                Assert.Equal(1, addIn.RecognizeToFile(Waybill(RotateFlipType.RotateNoneFlipNone), ""));
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }
            string html = Assert.Single(File.ReadAllLines(Path.Combine(folder, "tmp.html"), Encoding.GetEncoding(1251)));
            // The title paragraph must precede the table, the numbering row must end with 13, 14,
            // 15 before the first goods row, the decimal dot is still kept at this step, and the
            // closing text follows the table.
            Assert.Matches("<p>ТОВАРНАЯ НАКЛАДНАЯ.*<table>.*<td>13</td><td>14</td><td>15</td></tr><tr><td>1</td><td>Гвозди</td>.*<td>12.50</td>.*</table><p>Всего отпущено", html);
        }

        [Fact]
        public void ParseMakesDecimalDotsCommasAndKeepsMergedCellsAndGivesZeroForAMissingPage()
        {
            Assert.Equal(0, addIn.Parse(Path.Combine(folder, "none.html"), Path.Combine(folder, "none.xlsx")));
            // The rowspan=2 cell covers A1:A2, so the next row's cells shift to B2 and C2. Only
            // the number 12.50 gains a comma; the dot and comma in the name stay as they are.
            string workbook = Parse("<html><body><table><tr><td rowspan=2>1</td><td>Гвозди, кг.</td><td>12.50</td></tr>" + Row("оцинкованные", "3") + "</table></body></html>");
            using (var book = new XLWorkbook(workbook))
            {
                IXLWorksheet sheet = book.Worksheet(1);
                Assert.Equal("Гвозди, кг.", sheet.Cell(1, 2).GetString());
                Assert.Equal("12,50", sheet.Cell(1, 3).GetString());
                Assert.Equal("A1:A2", sheet.Cell(1, 1).MergedRange().RangeAddress.ToString());
            }
        }

        [Fact]
        public void ToCleanDeletesHeaderAndFooterAndJoinsTheLinesOfAWrappedNameInAOneSheetWorkbook()
        {
            // Substring(4) drops the leading tr tag so that a hand-written first cell with rowspan
            // or colspan can open the row. Before cleaning there are nine rows: header, numbering,
            // item 1 over rows 3 to 5 (A3:A5 merged), item 2, item 3 with "3 y" across A7:B7, the
            // Итого total and the closing text.
            string workbook = Parse("<table>" + Row("Номер", "Товар") + Row("1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12", "13", "14", "15")
                + "<tr><td rowspan=3>1</td>" + Row("a", "001", "шт", "796", "уп", "1", "10", "2", "3", "10", "12.50", "125.00", "0", "125.00").Substring(4)
                + Row("b") + Row("c") + Row("2", "x", "002", "шт", "796", "уп", "2", "20", "4", "5", "20", "3.75", "75.00", "0", "75.00")
                + "<tr><td colspan=2>3 y</td>" + Row("003", "шт", "796", "уп", "1", "5", "1", "1", "5", "1.00", "5.00", "0", "5.00").Substring(4)
                + "<tr><td colspan=7>Итого</td>" + Row("30", "", "", "", "200.00", "0", "200.00").Substring(4) + "</table><p>Всего отпущено</p>");
            Assert.Equal(1, addIn.ToClean(workbook));
            using (var book = new XLWorkbook(workbook))
            {
                IXLWorksheet sheet = book.Worksheet(1);
                // The three name lines a, b and c join into B1. Items 2 and 3 follow in rows 2 and
                // 3, and nothing remains after them.
                Assert.Equal(" a b c", sheet.Cell(1, 2).GetString());
                Assert.Equal("002", sheet.Cell(2, 3).GetString());
                Assert.Equal("003", sheet.Cell(3, 3).GetString());
                Assert.Equal(3, sheet.LastRowUsed().RowNumber());
            }
        }
    }
}
