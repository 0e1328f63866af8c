// Stand-in for Puma.Net, the OCR library: only the members that RecognizeDocument calls. The
// page layout is found here; the reading of the words is handed to Debian's tesseract command.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Puma.Net
{
    public enum PumaFileFormat
    {
        HtmlAnsi
    }

    public class PumaFontSettings
    {
        public string CourierName { get; set; }
        public string SerifName { get; set; }
        public string SansSerifName { get; set; }
    }

    public class PumaPage : IDisposable
    {
        // A run of dark pixels this long is a ruling line: far longer than any glyph stroke.
        private const int RuleLength = 100;

        private Bitmap image;

        public PumaFileFormat FileFormat { get; set; }
        public bool RecognizePictures { get; set; }
        public bool RecognizeTables { get; set; }
        public bool EnableSpeller { get; set; }
        public bool OneColumnMode { get; set; }
        public PumaFontSettings FontSettings { get; } = new PumaFontSettings();
        public int ScaleImage { get; set; }

        public void LoadImage(string fileName)
        {
            image = new Bitmap(fileName);
        }

        /// <summary>
        /// Writes the page as one line of HTML in code page 1251: the area that the vertical rules
        /// span as a table, with a cell for each band between the rules, and the text lines
        /// outside it as paragraphs, in page order.
        /// </summary>
        public void RecognizeToFile(string fileName)
        {
            int width = image.Width, height = image.Height;
            int[] pixels = Pixels(image, ImageLockMode.ReadOnly, null);
            // Transparent pixels are white paper.
            bool[] dark = pixels.Select(Color.FromArgb).Select(c => c.A >= 128 && c.GetBrightness() < 0.5f).ToArray();
            bool[] rule = new bool[dark.Length];
            var horizontal = new SortedSet<int>();
            var vertical = new SortedSet<int>();
            int top = height, bottom = 0;
            FindRules(dark, rule, height, width, (y, x) => y * width + x, (y, start, end) => horizontal.Add(y));
            FindRules(dark, rule, width, height, (x, y) => y * width + x, (x, start, end) =>
            {
                vertical.Add(x);
                top = Math.Min(top, start);
                bottom = Math.Max(bottom, end);
            });

            var page = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            page.SetResolution(image.HorizontalResolution, image.VerticalResolution);
            Pixels(page, ImageLockMode.WriteOnly, dark.Select((d, i) => d && !rule[i] ? Color.Black.ToArgb() : Color.White.ToArgb()).ToArray());
            string words = ReadWords(page);
            page.Dispose();

            List<int> columns = Starts(vertical);
            List<int> rows = Starts(new SortedSet<int>(horizontal.Where(y => y >= top && y <= bottom)) { top, bottom });
            var cells = new string[rows.Count - 1, Math.Max(columns.Count - 1, 0)];
            var lines = new Dictionary<string, Tuple<int, List<string>>>();
            foreach (string[] word in words.Split('\n').Select(l => l.Split('\t')).Where(w => w.Length == 12 && w[0] == "5" && w[11].Trim() != ""))
            {
                int x = int.Parse(word[6]) + int.Parse(word[8]) / 2, y = int.Parse(word[7]) + int.Parse(word[9]) / 2;
                int row = rows.Count(r => r <= y) - 1, column = columns.Count(c => c <= x) - 1;
                string text = word[11].Trim().Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"), line = word[2] + " " + word[3] + " " + word[4];
                if (row >= 0 && row < cells.GetLength(0) && column >= 0 && column < cells.GetLength(1))
                    cells[row, column] = (cells[row, column] + " " + text).TrimStart();
                else if (lines.ContainsKey(line))
                    lines[line].Item2.Add(text);
                else
                    lines[line] = Tuple.Create(y, new List<string> { text });
            }

            var blocks = lines.Values.Select(l => Tuple.Create(l.Item1, "<p>" + string.Join(" ", l.Item2) + "</p>")).ToList();
            if (cells.Length > 0)
                blocks.Add(Tuple.Create(top, "<table>" + string.Concat(Enumerable.Range(0, cells.GetLength(0)).Select(r => "<tr>"
                    + string.Concat(Enumerable.Range(0, cells.GetLength(1)).Select(c => "<td>" + cells[r, c] + "</td>")) + "</tr>")) + "</table>"));
            string html = "<html><body>" + string.Concat(blocks.OrderBy(b => b.Item1).Select(b => b.Item2)) + "</body></html>";
            File.WriteAllText(fileName, html, Encoding.GetEncoding(1251));
        }

        public void Dispose()
        {
            image?.Dispose();
        }

        // Reads the pixels of a bitmap as 32-bit ARGB, or writes them where they are given.
        private static int[] Pixels(Bitmap bitmap, ImageLockMode mode, int[] pixels)
        {
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), mode, PixelFormat.Format32bppArgb);
            if (pixels == null)
            {
                pixels = new int[bitmap.Width * bitmap.Height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            }
            else
                Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            bitmap.UnlockBits(data);
            return pixels;
        }

        // Marks each run of dark pixels along a line that is at least RuleLength long as a rule.
        private static void FindRules(bool[] dark, bool[] rule, int lines, int length, Func<int, int, int> index, Action<int, int, int> found)
        {
            for (int line = 0; line < lines; line++)
            {
                for (int i = 0, run = 0; i <= length; i++)
                {
                    if (i < length && dark[index(line, i)])
                    {
                        run++;
                        continue;
                    }
                    if (run >= RuleLength)
                    {
                        for (int k = i - run; k < i; k++)
                            rule[index(line, k)] = true;
                        found(line, i - run, i - 1);
                    }
                    run = 0;
                }
            }
        }

        // The first line of each thick rule is where its band starts.
        private static List<int> Starts(SortedSet<int> lines)
        {
            return lines.Where(l => !lines.Contains(l - 1)).ToList();
        }

        // Tesseract's TSV: a row for each word with its box and text.
        private static string ReadWords(Bitmap page)
        {
            string file = Path.GetTempFileName();
            page.Save(file, ImageFormat.Png);
            var start = new ProcessStartInfo("tesseract", "\"" + file + "\" stdout -l rus+eng --psm 6 tsv")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (Process process = Process.Start(start))
            {
                string words = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                File.Delete(file);
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(error);
                return words;
            }
        }
    }
}
