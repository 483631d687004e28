/*
 * Runs OCR over PDFs whose pages are images of rendered text, then checks the text layer the
 * library adds by reading it back with pdftotext through StandIn. Scan builds inputs at an exact
 * resolution, so the low-DPI threshold and the enhancement path can be driven precisely. Ocr runs
 * OCRscanPDF and saves the result to a fresh temporary file. The constructor downloads OCR data
 * whenever Configuration.Instance reports OCR off, since one test here turns it off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Xunit;

namespace EasyPDF.Tests
{
    [Collection("StampService")]
    public class OcrTests
    {
        /// <summary>
        /// Taking StandIn makes xUnit supply the collection's shared fixture, so the service runs
        /// before any test here.
        /// </summary>
        public OcrTests(StandIn standIn)
        {
            // OCR is enabled the way the library does it: the runtime check and the data download.
            if (!Configuration.Instance.OCREnabled) Configuration.Instance.DownloadOcr().Wait();
        }

        /// <summary>A PDF with one page per text, each page's only content an image of the text drawn at dpi, 6 by 1 inches at (72, 72).</summary>
        internal static string Scan(int dpi, params string[] texts) => Scan(dpi, null, texts);

        /// <summary>
        /// The bitmap is 6·dpi by dpi pixels and is drawn 432 by 72 points, which is 6 by 1 inches,
        /// so its effective resolution is exactly dpi. The font is dpi/4 pixels, a quarter inch or
        /// 18 pt at any dpi. The text starts dpi/10 pixels in, 7.2 points right of the image edge
        /// at 72.
        /// </summary>
        internal static string Scan(int dpi, Action<XGraphics> extra, params string[] texts)
        {
            var d = new PdfSharp.Pdf.PdfDocument();
            foreach (string text in texts)
            {
                var bmp = new Bitmap(6 * dpi, dpi, PixelFormat.Format24bppRgb);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.DrawString(text, new Font("DejaVu Sans", dpi / 4f, GraphicsUnit.Pixel), Brushes.Black, dpi / 10f, dpi / 3f);
                }
                var png = new MemoryStream();
                bmp.Save(png, ImageFormat.Png);
                using (var x = XGraphics.FromPdfPage(d.AddPage()))
                {
                    x.DrawImage(XImage.FromStream(png), 72, 72, 432, 72);
                    extra?.Invoke(x);
                }
            }
            string path = Path.GetTempFileName() + ".pdf";
            d.Save(path);
            return path;
        }

        /// <summary>
        /// The test fails if OCRscanPDF returns false; the checks read the copy saved at
        /// SaveAsFilename.
        /// </summary>
        static PDFfile Ocr(PDFfile file, string language = "dan")
        {
            file.SaveAsFilename = Path.GetTempFileName() + ".pdf";
            Assert.True(new EasyPDFMethods().OCRscanPDF(file, language));
            file.SaveAs();
            return file;
        }

        [Fact]
        public void OCRscanPDFMakesScannedTextSearchableWhereItStands()
        {
            var file = Ocr(new PDFfile(Scan(300, "Rødgrød med fløde")));
            var words = StandIn.Words(file.SaveAsFilename, 1);
            Assert.Equal(new[] { "Rødgrød", "med", "fløde" }, words.Select(w => w.Text));
            // 72 + 7.2 is where Scan starts the text, so the first recognised word must sit within
            // 3 points of where it was drawn.
            Assert.InRange(words[0].X, 72 + 7.2 - 3, 72 + 7.2 + 3);
        }

        [Fact]
        public void TheFilesLanguageComesBeforeTheArgument()
        {
            // With OCRLanguage set, the argument xyz is ignored; without it, xyz is used and OCR
            // fails with code 1.
            Ocr(new PDFfile(Scan(300, "Kæmpe hæklenål")) { OCRLanguage = "dan" }, "xyz");
            var e = Assert.Throws<EasyPDFException>(() => Ocr(new PDFfile(Scan(300, "Kæmpe hæklenål")), "xyz"));
            Assert.Equal(1, e.ErrorCode);
        }

        [Fact]
        public void OnlyThePageRangeIsScanned()
        {
            var file = Ocr(new PDFfile(Scan(300, "Første side", "Anden side")) { PageRangeStart = 2, PageRangeEnd = 2 });
            // Page 1 lies outside the range, so it gets no text layer and reads back empty.
            Assert.Equal("", StandIn.Text(file.SaveAsFilename, 1));
            Assert.Equal("Anden side", StandIn.Text(file.SaveAsFilename, 2));
        }

        [Fact]
        public void LowDPIImagesAreFoundByTheThreshold()
        {
            var file = new PDFfile(Scan(200, "Skarp"));
            // 200 dpi does not count as low while 199 does, so the threshold sits at 200.
            file.CheckIfFileContainsLowDPIImages(true);
            Assert.False(file.ContainsLowDPIImages);
            file = new PDFfile(Scan(199, "Sløret"));
            file.CheckIfFileContainsLowDPIImages(true);
            Assert.True(file.ContainsLowDPIImages);
        }

        [Fact]
        public void ALowDPIImageIsEnlargedForRecognitionAndPutBack()
        {
            var file = Ocr(new PDFfile(Scan(100, "Sløret skrift")) { ShouldTryToEnhanceLowQualityImages = true });
            Assert.True(file.ContainsLowDPIImages);
            Assert.Equal("Sløret skrift", StandIn.Text(file.SaveAsFilename, 1));
            var page = TestPdf.Open(file.SaveAsFilename).Pages[0];
            var image = page.Resources.Elements.GetDictionary("/XObject").Elements.Values
                .Select(r => ((PdfSharp.Pdf.Advanced.PdfReference)r).Value as PdfDictionary).Single(d => d.Elements.GetName("/Subtype") == "/Image");
            // 600 is the original 6 × 100 pixels, so the enlarged copy serves recognition only and
            // the page keeps its image at the first size.
            Assert.Equal(600, image.Elements.GetInteger("/Width"));
        }

        [Fact]
        public void APageThatFailsIsScannedAgainWithoutEnhancement()
        {
            // A 2000 x 4 pixel strip drawn 5 inches tall is too large to enlarge, so the first pass fails on the page.
            var strip = new MemoryStream();
            new Bitmap(2000, 4).Save(strip, ImageFormat.Png);
            var file = Ocr(new PDFfile(Scan(300, x => x.DrawImage(XImage.FromStream(strip), 72, 300, 432, 360), "Anden runde")) { ShouldTryToEnhanceLowQualityImages = true });
            Assert.Equal("Anden runde", StandIn.Text(file.SaveAsFilename, 1));
        }

        [Fact]
        public void OCRIsRefusedWhileNotEnabled()
        {
            string url = CommunicationService.UrlToOCRData;
            try
            {
                // No data in the data folder and none to download: the check turns OCR off.
                Configuration.Instance.OCRDataSet = "default";
                Configuration.OcrDataPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName + "/";
                CommunicationService.UrlToOCRData = "http://127.0.0.1:1/";
                Assert.ThrowsAny<Exception>(() => Configuration.Instance.DownloadOcr().Wait());
                var e = Assert.Throws<EasyPDFException>(() => new EasyPDFMethods().OCRscanPDF(new PDFfile(Scan(300, "Nej"))));
                // Code 9 is the refusal while OCR is not enabled.
                Assert.Equal(9, e.ErrorCode);
            }
            finally
            {
                CommunicationService.UrlToOCRData = url;
                Configuration.Instance.OCRDataSet = "default";
            }
        }

        [Fact]
        public void ProcessPDFScansWhenAsked()
        {
            // Processing is refused with code 8 unless Standard is among the templates.
            Configuration.Instance.Templates = new List<string> { "Standard" };
            var file = new PDFfile(Scan(300, "Stempel og tekst")) { MustOCRScan = true, Template = "Standard", SaveAsFilename = Path.GetTempFileName() + ".pdf" };
            string saved = new EasyPDFMethods().ProcessPDF(file);
            Assert.Equal("Stempel og tekst", StandIn.Text(saved, 1));
        }
    }
}
