/*
 * Prepares scanned table pages for text recognition and turns the result into a trimmed Excel
 * sheet, through methods that COM clients can call. CutHeader rotates a landscape page and, on a
 * first page, moves the content up past a header whose end GetHeight finds from wide black bands.
 * RecognizeToFile runs Puma OCR into an ANSI HTML file. Parse rewrites decimal points in a text
 * file and pastes it into a new workbook, and ToClean trims that sheet's header and footer rows
 * and joins merged rows. The public methods share no fields and each returns 1 on success or 0 on
 * failure.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Puma.Net;

using _Workbook = Microsoft.Office.Interop.Excel.Workbook;
using XlSaveAsAccessMode = Microsoft.Office.Interop.Excel.XlSaveAsAccessMode;
using _Application = Microsoft.Office.Interop.Excel.Application;
using System.Reflection;


namespace RecognizeDocument
{
    /// <summary>
    /// ProgId and Guid register the class with COM under these identifiers, and ComVisible exposes
    /// its public methods to COM callers.
    /// </summary>
    [ProgId("AddIn.RecognizeDocument")]
    [ComVisible(true)]
    [Guid("AB634003-F13D-11d0-A459-004095E1DAEA")]
    public class RecognizeTorg12 : ILanguageExtender, IInitDone
    {
        /// <summary>
        /// COM activation needs a public parameterless constructor; this one sets no state.
        /// </summary>
        public RecognizeTorg12()
        {
        }

        /// <summary>
        /// The connection object is not stored, so no method can call back into the host.
        /// </summary>
        public void Init([MarshalAs(UnmanagedType.IDispatch)] object connection)
        {
        }

        /// <summary>
        /// Получения высоты шапки документа ТОРГ12
        /// </summary>
        /// <param name="sourceFile"></param>
        /// <returns></returns>
        private int GetHeight(Bitmap sourceFile)
        {
            // This copy only marks the detected bands and is written out, to the temporary folder,
            // only when no header end is found.
            Bitmap src = new Bitmap(sourceFile.Width, sourceFile.Height);
            // Indexed by row, but only band centre rows 5, 14, 23, ... are written; each holds the
            // number of columns whose band has a black pixel.
            int[] sumBlackPix = new int[sourceFile.Height];
            // Row of the last band counted as a separate table line; starts at 0.
            int sumTable = 0;
            // Counts bands taken as separate table lines; the seventh ends the header.
            int counterBigTable = 0;
            int flagStop = 0;
            // The page is read in non-overlapping 9-row bands centred on i, covering rows i-4 to
            // i+4. Row 0 and the last rows are never read. For a 1000-row image the centres run 5,
            // 14, ..., 986.
            for (int i = 5; i < sourceFile.Height - 9; i += 9)
            {

                for (int j = 0; j < sourceFile.Width - 1; j++)
                {
                    // A column counts when any of its nine pixels in the band is exactly opaque
                    // black; continue skips it only when all nine are something else, so grey scan
                    // pixels never count.
                    if (sourceFile.GetPixel(j, i).Name != "ff000000")
                    {
                        if (sourceFile.GetPixel(j, i - 1).Name != "ff000000")
                        {
                            if (sourceFile.GetPixel(j, i - 2).Name != "ff000000")
                            {
                                if (sourceFile.GetPixel(j, i - 3).Name != "ff000000")
                                {
                                    if (sourceFile.GetPixel(j, i - 4).Name != "ff000000")
                                    {
                                        if (sourceFile.GetPixel(j, i + 4).Name != "ff000000")
                                        {
                                            if (sourceFile.GetPixel(j, i + 3).Name != "ff000000")
                                            {
                                                if (sourceFile.GetPixel(j, i + 2).Name != "ff000000")
                                                {
                                                    if (sourceFile.GetPixel(j, i + 1).Name != "ff000000")
                                                        continue;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Marks the band's whole nine-pixel column in the copy.
                    src.SetPixel(j, i, Color.FromArgb(255, 0, 0, 0));
                    src.SetPixel(j, i + 1, Color.FromArgb(255, 0, 0, 0));
                    src.SetPixel(j, i - 1, Color.FromArgb(255, 0, 0, 0));
                    src.SetPixel(j, i + 2, Color.FromArgb(255, 0, 0, 0));
                    src.SetPixel(j, i - 2, Color.FromArgb(255, 0, 0, 0));
                    src.SetPixel(j, i + 3, Color.FromArgb(255, 0, 0, 0));
                    src.SetPixel(j, i - 3, Color.FromArgb(255, 0, 0, 0));
                    src.SetPixel(j, i + 4, Color.FromArgb(255, 0, 0, 0));
                    src.SetPixel(j, i - 4, Color.FromArgb(255, 0, 0, 0));

                    sumBlackPix[i] = sumBlackPix[i] + 1;
                }

                // A band counts as a ruled line when more than 1000 columns hit black. Only Width
                // - 1 columns are scanned, so an image narrower than 1002 pixels can never qualify
                // and gets 0.
                if (sumBlackPix[i] > 1000)
                {
                    // Bands within 90 rows of the last counted one are taken as the same line and
                    // ignored. With sumTable 104, the bands at 113 to 194 are skipped and 203
                    // counts (203 - 104 = 99).
                    if (i - sumTable > 90)
                    {
                        sumTable = i;
                        counterBigTable++;
                        if (counterBigTable == 7)
                            flagStop = 1;
                    }
                    if (flagStop == 1)
                    {
                        src.Dispose();
                        // Returns the centre row of the seventh counted band. CutHeader starts its
                        // copy at this row, so the lower four rows of that band stay in the
                        // output.
                        return i;
                    }

                }
            }
            // The file name is fixed, so each failed search overwrites the previous image; the 0
            // returned makes CutHeader copy the page whole.
            src.Save(Path.Combine(Path.GetTempPath(), "111.bmp"));
            src.Dispose();

            return 0;
        }

        /// <summary>
        /// Обрезать верхний колонтитул.
        /// </summary>
        /// <param name="sourceFile">Исходный файл</param>
        /// <param name="distFile">Путь к результирующему файлу</param>
        /// <param name="isAlboum">Признак альбомности</param>
        /// <param name="isFirst">Первый лист</param>
        /// <returns>
        /// 1 - Файл успешно сохранен.
        /// 0 - Ошибка.
        /// </returns>
        public int CutHeader(string sourceFile, string distFile, bool isAlboum, bool isFirst)
        {
            try
            {
                // Everything runs inside one try block, so a missing or unreadable file or a
                // failing save gives 0.
                Bitmap source = new Bitmap(sourceFile);

                if (isAlboum)
                {
                    // Landscape pages are turned 90 degrees clockwise first, so the header search
                    // and the sizes below use the rotated page.
                    source.RotateFlip(RotateFlipType.Rotate90FlipNone);
                }
                // The output has the same pixel size and DPI as the rotated source, so cutting the
                // header does not shrink it.
                Bitmap newSource = new Bitmap(source.Width, source.Height);
                newSource.SetResolution(source.HorizontalResolution, source.VerticalResolution);
                using (Graphics gr = Graphics.FromImage(newSource))
                {
                    if (isFirst)
                    {
                        // The source rectangle starts at the header height and keeps the full
                        // height, so it runs past the bottom of the image; the content below the
                        // header is drawn at the top. If GetHeight returns 0 the page is copied
                        // whole.
                        Rectangle crop = new Rectangle(0, GetHeight(source), source.Width, source.Height);
                        gr.DrawImage(source, 0, 0, crop, GraphicsUnit.Pixel);
                    }
                    else
                    {
                        // Later pages are copied as they are, apart from the rotation.
                        Rectangle crop = new Rectangle(0, 0, source.Width, source.Height);
                        gr.DrawImage(source, 0, 0, crop, GraphicsUnit.Pixel);
                    }
                }
                newSource.Save(distFile);
                newSource.Dispose();
                source.Dispose();
            }
            catch (System.Exception)
            {
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Метод преобразования растрового изображения в текст на основании распознавания.
        /// Исходный файл грузится библиотекой
        /// </summary>
        /// <param name="sourceFile">Исходный файл</param>
        /// <param name="distFile">Путь к результирующему файлу</param>
        /// <returns>
        /// 1 - Файл успешно сохранен.
        /// 0 - Ошибка.
        /// </returns>
        public int RecognizeToFile(string sourceFile, string distFile)
        {
            if (string.IsNullOrEmpty(distFile))
            {
                // Without a target, the output goes to tmp.html, a relative path that resolves
                // against the current directory.
                distFile = "tmp.html";
            }
            try
            {
                // Any error from loading or recognition is shown in a message box and gives 0.
                PumaPage pump = new PumaPage();
                pump.LoadImage(sourceFile);
                // Output is ANSI HTML; Parse reads its input as code page 1251.
                pump.FileFormat = PumaFileFormat.HtmlAnsi;

                pump.RecognizePictures = false;
                // Tables are recognised, while pictures and the spell checker stay off.
                pump.RecognizeTables = true;
                pump.EnableSpeller = false;
                pump.OneColumnMode = true;
                pump.FontSettings.CourierName = "Courier New";
                pump.FontSettings.SerifName = "Times New Roman";
                pump.FontSettings.SansSerifName = "Arial";
                pump.ScaleImage = 100;

                pump.RecognizeToFile(distFile);
                pump.Dispose();
            }
            catch (System.Exception e)
            {
                MessageBox.Show(e.Message);

                return 0;
            }
            return 1;
        }
        /// <summary>
        /// Метод взаимодействия с Excel.
        /// Запись распознанного документа в EXCEL
        /// </summary>
        /// <param name="sourceFile">Исходный файл</param>
        /// <param name="distFile">Путь к результирующему файлу</param>
        /// <returns></returns>
        public int Parse(string sourceFile, string distFile)
        {
            // Every running process named EXCEL is killed first, including any the user has open.
            Process[] AllProcess = Process.GetProcessesByName("EXCEL");
            foreach (Process p in AllProcess)
            {
                p.Kill();
            }
            // The COM class with this CLSID is created, used through the Excel Application
            // interface and kept hidden.
            Type officeType = Type.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046"));
            _Application excel = (_Application)Activator.CreateInstance(officeType);
            excel.Visible = false;
            _Workbook newWorkbook;
            // Stays 1 unless some step throws.
            int result = 1;

            try
            {
                using (StreamReader sr = new StreamReader(sourceFile, Encoding.GetEncoding(1251)))
                {
                    while (sr.Peek() >= 0)
                    {
                        string line;
                        line = sr.ReadLine();
                        line = line.Replace("<br>", "");
                        // A dot between two digits becomes a comma: "12.50" becomes "12,50", while
                        // "v.1" and a trailing "5." are left as they are. The line keeps its
                        // length, so j stays valid. j starts at 1 because the character before it
                        // is read.
                        for (int j = 1; j < line.Length; j++)
                        {
                            //Проверка является символ цифрой
                            if ((line[j] == '.') && (Char.IsDigit(line[j - 1])) && (j + 1 < line.Length) && (Char.IsDigit(line[j + 1])))
                            {
                                line = line.Substring(0, j) + ',' + line.Substring(j + 1);
                            }
                        }

                        object misValue = System.Reflection.Missing.Value;
                        // The line goes into the new workbook through the clipboard. It is set as
                        // text that stays after exit (second argument true) and pasted at cell A1
                        // of the first sheet.
                        newWorkbook = excel.Workbooks.Add(misValue);
                        Microsoft.Office.Interop.Excel.Worksheet newWorksheet = newWorkbook.Sheets[1];
                        Microsoft.Office.Interop.Excel.Range newHeaderRange = newWorksheet.Cells[1, 1];

                        // Clipboard access needs an STA thread; on any other thread it throws and
                        // Parse returns 0.
                        Clipboard.SetDataObject(line, true);

                        newWorksheet.Paste(newHeaderRange, misValue);
                        // Saved to distFile with exclusive access; every other SaveAs argument
                        // keeps Excel's default.
                        newWorkbook.SaveAs(distFile, misValue, misValue, misValue, misValue,
                            misValue, XlSaveAsAccessMode.xlExclusive, misValue, misValue, misValue, misValue, misValue);
                        newWorkbook.Close(Missing.Value, Missing.Value, Missing.Value);
                        newWorkbook = null;
                        newWorksheet = null;
                        // After the save, Excel is quit and the references are dropped. GC.Collect
                        // then releases the COM objects, and any EXCEL process still running is
                        // killed.
                        excel.Quit();
                        excel = null;
                        newHeaderRange = null;
                        GC.Collect();
                        Process[] AllProcessNew = Process.GetProcessesByName("EXCEL");
                        foreach (Process p in AllProcessNew)
                        {
                            p.Kill();
                        }
                    }
                }


            }

            catch (Exception)
            {
                // Any exception from reading, pasting or saving gives 0.
                result = 0;
            }

            // Quits Excel only if the loop did not already do so, for example when the file is
            // empty.
            if (excel != null)
            {
                excel.Quit();
                excel = null;
            }
            return result;

        }


        public int ToClean(string sourceFile)
        {
            // Creates Excel hidden, in the same way as Parse.
            Type officeType = Type.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046"));
            _Application excel = (_Application)Activator.CreateInstance(officeType);
            excel.Visible = false;
            _Workbook Book;
            object misValue = System.Reflection.Missing.Value;
            // Open runs before the try block, so a file that cannot be opened throws to the caller
            // instead of giving 0. The 5 is passed as Open's Format argument.
            Book = excel.Workbooks.Open(sourceFile, misValue, misValue, 5, misValue, misValue, misValue,
                misValue, misValue, misValue, misValue, misValue, misValue, misValue, misValue);
            try
            {

                Microsoft.Office.Interop.Excel.Worksheet sheet1 = Book.Sheets[1];


                // Rows down to the column-number row go first, then the sparse rows at the bottom,
                // and only then are merged rows joined. The book is saved after each step.
                DeleteHeader(sheet1);
                Book.Save();
                DeleteFooter(sheet1);
                Book.Save();


                JoinRows(sheet1);
                Book.Save();

                // Excel is quit and the EXCEL processes are killed only when all three steps
                // succeed.
                excel.Quit();
                Book = null;
                excel = null;
                Process[] AllProcess = Process.GetProcessesByName("EXCEL");

                foreach (Process p in AllProcess)
                {
                    p.Kill();
                }

            }

            catch (Exception)
            {
                return 0;
            }

            return 1;

        }
        //Функция склеивания строк
        private void JoinRows(Microsoft.Office.Interop.Excel.Worksheet ThisSheet)
        {
            // Holds the joined column B text of one block; it is reset after each row.
            string JoinContent = "";

            // UsedRange.Rows.Count is read again on each pass because rows are deleted inside the
            // loop.
            for (int CurrentRow = 1; CurrentRow <= ThisSheet.UsedRange.Rows.Count; CurrentRow++)
            {
                // MergeArea.Address is "$A$5:$A$7" for a merged block or "$A$5" for a single cell;
                // a block merged across columns, "$A$5:$C$5", has its column letters made A first.
                // Stripping "$A$" leaves the row numbers.
                string range = Regex.Replace(ThisSheet.Cells[CurrentRow, 1].MergeArea.Address, @"\$[A-Z]+\$", "$$A$$");
                var rngs = range.Replace("$A$", "").Split(':');
                for (int rng = int.Parse(rngs[0]); rng <= int.Parse(rngs[rngs.Length - 1]); rng++)
                {
                    // Every row from the first to the last of the address is read, in order. Each
                    // value is preceded by a space, e.g. rows 5 to 7 give " a b c".
                    JoinContent = JoinContent + ' ' + ThisSheet.Cells[rng, 2].Value;
                }
                // The text goes into the current row, which is the first row of its block because
                // the trailing rows of earlier blocks were already deleted. A single row still
                // gets the leading space, so "x" becomes " x".
                ThisSheet.Cells[CurrentRow, 2].Value = JoinContent;
                JoinContent = "";

                // Deletes the block's other rows. RowToDelete stays at start + 1 because each
                // delete moves the next row up: for A5:A7, row 6 is deleted twice, which removes
                // original rows 6 and 7.
                int CurrentRow2 = int.Parse(range.Replace("$A$", "").Split(':')[0]) + 1;
                int RowToDelete = CurrentRow2;
                while (CurrentRow2 <= int.Parse(range.Replace("$A$", "").Split(':')[range.Split(':').Length - 1]))
                {
                    ThisSheet.Rows[RowToDelete, Type.Missing].Delete();
                    CurrentRow2++;
                }
            }
        }
        //Функция отсечения шапки
        private void DeleteHeader(Microsoft.Office.Interop.Excel.Worksheet ThisSheet)
        {
            int[,] LogBook = new int[ThisSheet.UsedRange.Rows.Count, 16];

            // Matched as exact strings against the cell value converted with Convert.ToString.
            string[] checkValues = 
            {
            "1",
            "2",
            "3",
            "4",
            "5",
            "6",
            "7",
            "8",
            "9",
            "10",
            "11",
            "12",
            "13",
            "14",
            "15"
            };
            int recognized = 0;
            // Rows are scanned from the top, comparing columns 1 to 15 of each row with "1" to
            // "15".
            for (int i = 1; i <= ThisSheet.UsedRange.Rows.Count; i++)
            {
                for (int j = 1; j <= 15; j++)
                {
                    for (int crit = 0; crit < 15; crit++)
                    {
                        // Each cell counts at most once, in any order, so the same number in two
                        // cells counts twice.
                        if (Convert.ToString(ThisSheet.Cells[i, j].Value) == checkValues[crit])
                        {
                            recognized++;
                            LogBook[i - 1, j - 1] = 1;
                            break;
                        }
                    }
                }
                // More than half means at least 8 matching cells: 8/15 ≈ 0.53 passes and 7/15 ≈
                // 0.47 does not.
                float recognizedPctge = recognized / (float)15;
                if (recognizedPctge > 0.5)
                {
                    // Deletes row 1 i times, which removes rows 1 to i, including the matching row
                    // itself, and then stops. If no row qualifies, nothing is deleted.
                    for (int j = 1; j <= i; j++)
                    {
                        ThisSheet.Rows[1, Type.Missing].Delete();
                    }
                    return;
                }
                else
                {
                    recognized = 0;
                    recognizedPctge = 0;
                }
            }

        }
        private void DeleteFooter(Microsoft.Office.Interop.Excel.Worksheet ThisSheet)
        {
            int[,] LogBook = new int[ThisSheet.UsedRange.Rows.Count, 16];

            int recognized = 0;
            // Scans upward from the last used row. Deleting row i only shifts rows below it, which
            // are already gone, so the next index up still points at an unchecked row.
            for (int i = ThisSheet.UsedRange.Rows.Count; i >= 1; i--)
            {
                float recognizedPctge;
                for (int j = 1; j <= 15; j++)
                {
                    // A cell counts as empty when its Value is null; only columns 1 to 15 are
                    // checked.
                    if (ThisSheet.Cells[i, j].Value == null)
                    {
                        recognized++;
                        LogBook[i - 1, j - 1] = 1;
                    }
                }
                recognizedPctge = recognized / (float)15;
                // A row with 6 or more empty cells out of 15 (6/15 = 0.4) is deleted. The first row
                // from the bottom with at most 5 empty cells (5/15 ≈ 0.33) stops the scan and is kept.
                if (recognizedPctge >= 0.4)
                {
                    // If every row qualifies, all used rows are deleted.
                    ThisSheet.Rows[i, Type.Missing].Delete();
                }
                else
                {
                    return;
                }
                recognized = 0;
                recognizedPctge = 0;
            }

        }
    }
}
