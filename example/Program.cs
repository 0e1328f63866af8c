// Does the host's part and no more: loads the add-in and calls its jobs on one scan.
using System;
using System.IO;
using System.Linq;

namespace RecognizeDocument.Example
{
    public static class Program
    {
        /// <summary>
        /// Worksheet.Paste in the Excel classes used here reads the Windows Forms clipboard, which
        /// needs a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Exit code 2 means the scan or workbook path is missing. The optional words landscape
            // and next may follow in any order.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example.exe SCAN WORKBOOK [landscape] [next]");
                return 2;
            }
            Microsoft.Office.Interop.Excel.Application.Register();
            var addIn = new RecognizeTorg12();
            ((IInitDone)addIn).Init(null);
            string workbook = Path.GetFullPath(args[1]);
            // The intermediate files sit beside the workbook: for out/a.xlsx they are out/a.png
            // and out/a.html.
            string image = Path.ChangeExtension(workbook, ".png"), html = Path.ChangeExtension(workbook, ".html");
            // Each step reads the file the step before it wrote, so this order is required. The
            // word landscape and the absence of next become CutHeader's two flags.
            var calls = new (string, Func<int>)[]
            {
                ("CutHeader", () => addIn.CutHeader(Path.GetFullPath(args[0]), image, args.Contains("landscape"), !args.Contains("next"))),
                ("RecognizeToFile", () => addIn.RecognizeToFile(image, html)),
                ("Parse", () => addIn.Parse(html, workbook)),
                ("ToClean", () => addIn.ToClean(workbook))
            };
            foreach (var (name, call) in calls)
            {
                int result = call();
                Console.WriteLine(name + " " + result);
                // A zero result stops the chain with exit code 1, and the later steps never run.
                if (result == 0)
                    return 1;
            }
            return 0;
        }
    }
}
