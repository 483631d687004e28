// Stands in for Syncfusion's OCR processor (Syncfusion.OCRProcessor), done with Debian's tesseract.
using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PdfSharp.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Parsing;

namespace Syncfusion.OCRProcessor
{
    /// <summary>Runs the `tesseract` program found on the PATH (the binaries path is not used), in tesseract's own language when Settings.Language is empty.</summary>
    public partial class OCRProcessor : IDisposable
    {
        public OCRProcessor(string tesseractBinariesPath) { }
        public OCRSettings Settings { get; } = new OCRSettings();
        public bool HasUnsupportedImages { get; private set; }

        /// <summary>
        /// Recognises each image of the pages from startPageIndex to endPageIndex and lays the words
        /// over it as invisible text; returns the recognised text.
        /// </summary>
        public string PerformOCR(PdfLoadedDocument document, int startPageIndex, int endPageIndex, string tessdataPath, bool processRegions)
        {
            var text = new StringBuilder();
            string folder = Settings.TempFolder ?? Path.GetTempPath();
            for (int i = startPageIndex; i <= endPageIndex; i++)
            {
                PdfPageBase page = document.Pages[i];
                foreach (PdfImageInfo info in page.ImagesInfo)
                {
                    using (var image = info.Image)
                    {
                        if (image == null) { HasUnsupportedImages = true; continue; }
                        string file = Path.Combine(folder, Guid.NewGuid().ToString("N")).Replace('\\', '/');
                        try
                        {
                            image.Save(file + ".png", ImageFormat.Png);
                            string args = string.Format(CultureInfo.InvariantCulture, "\"{0}.png\" \"{0}\" {1}--tessdata-dir \"{2}\" --dpi {3} -c textonly_pdf=1 -c tessedit_create_pdf=1 -c tessedit_create_txt=1",
                                file, string.IsNullOrEmpty(Settings.Language) ? "" : "-l " + Settings.Language + " ", tessdataPath.Replace('\\', '/'), (int)Math.Round(image.Height / (info.Bounds.Height / 72)));
                            var start = new ProcessStartInfo("tesseract", args) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
                            start.EnvironmentVariables["OMP_THREAD_LIMIT"] = "1";
                            using (var p = Process.Start(start))
                            {
                                p.StandardOutput.ReadToEndAsync();
                                string errors = p.StandardError.ReadToEnd();
                                p.WaitForExit();
                                if (p.ExitCode != 0) throw new Exception("Tesseract failed: " + errors);
                            }
                            text.Append(File.ReadAllText(file + ".txt"));
                            page.Owner.Change(() => Overlay(page.Page, info.Matrix, file + ".pdf"));
                        }
                        finally
                        {
                            foreach (var ext in new[] { ".png", ".pdf", ".txt" }) File.Delete(file + ext);
                        }
                    }
                }
            }
            return text.ToString();
        }

        /// <summary>Draws the page of textPdf as a form stretched over the image drawn with matrix.</summary>
        static void Overlay(PdfSharp.Pdf.PdfPage page, XMatrix matrix, string textPdf)
        {
            var before = page.Resources.Elements.GetDictionary("/XObject")?.Elements.Keys ?? new string[0];
            using (var form = XPdfForm.FromFile(textPdf))
            {
                using (var g = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append)) g.DrawImage(form, 0, 0, 1, 1);
                // PDFsharp placed the form in a content stream of its own: draw it with the image's matrix instead.
                var name = page.Resources.Elements.GetDictionary("/XObject").Elements.Keys.First(k => !before.Contains(k));
                var m = new XMatrix(1 / form.PointWidth, 0, 0, 1 / form.PointHeight, 0, 0) * matrix;
                var content = page.Contents.Elements.GetDictionary(page.Contents.Elements.Count - 1);
                content.Elements.Remove("/Filter");
                content.Stream.Value = Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "Q q {0} {1} {2} {3} {4} {5} cm {6} Do Q",
                    m.M11, m.M12, m.M21, m.M22, m.OffsetX, m.OffsetY, name));
                page.Contents.PrependContent().CreateStream(new[] { (byte)'q' });
            }
        }

        public void Dispose() { }
    }

    public partial class OCRSettings
    {
        /// <summary>
        /// PerformOCR reads only TempFolder and Language. This stub stores the version, engine
        /// mode, rotation detection, native call and performance settings but never uses them,
        /// whereas the library uses settings such as OCREngineMode and AutoDetectRotation to choose
        /// how Tesseract runs.
        /// </summary>
        public TesseractVersion TesseractVersion { get; set; }
        public OCREngineMode OCREngineMode { get; set; }
        public string TempFolder { get; set; }
        public string Language { get; set; }
        public bool AutoDetectRotation { get; set; }
        public bool EnableNativeCall { get; set; }
        public Performance Performance { get; set; }
    }

    public enum TesseractVersion { Version4_0 }
    public enum OCREngineMode { LSTMOnly }
    public enum Performance { Best }
}
