using System;
using System.IO;
using EasyPDF;

namespace EasyPDF.Example
{
    /// <summary>
    /// Merges the PDFs named on the command line with their file names as bookmarks, stamps and
    /// numbers the first one, and OCR-scans it when OCR is enabled. Prints each result or error.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: mono Example.exe first.pdf [more.pdf ...]");
                return 1;
            }

            using (var files = new PDFfiles())
            {
                foreach (var path in args) files.Add(new PDFfile(Path.GetFullPath(path)));
                Run("merge", () => files.Merge(addNamesAsBookmarks: true));
            }

            var methods = new EasyPDFMethods();
            Run("stamp", () => methods.ProcessPDF(new PDFfile(Path.GetFullPath(args[0]))
            {
                MustApplyStamp = true, MustApplyPageNumbers = true, AnnexLine = "Bilag", AnnexNumber = "1"
            }));

            // The library checks its OCR data in the background after renewing its licence.
            for (int i = 0; i < 20 && !Configuration.Instance.OCREnabled; i++) System.Threading.Thread.Sleep(500);
            if (!Configuration.Instance.OCREnabled)
            {
                Console.WriteLine("ocr: not enabled");
                return 0;
            }
            var scan = new PDFfile(Path.GetFullPath(args[0])) { SaveAsFilename = Configuration.GetUniqTempFilename(".pdf") };
            Run("ocr", () => { methods.OCRscanPDF(scan, "dan"); scan.SaveAs(); scan.Dispose(); return scan.SaveAsFilename; });
            return 0;
        }

        private static void Run(string job, Func<string> action)
        {
            try
            {
                Console.WriteLine(job + ": " + action());
            }
            catch (Exception ex)
            {
                Console.WriteLine(job + ": error " + ((ex as EasyPDFException)?.ErrorCode.ToString() ?? "") + " " + ex.Message);
            }
        }
    }
}
