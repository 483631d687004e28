/*
 * Checks page rotation and the turning of red redaction annotations into real redactions, on PDFs
 * built by Make with known text and mark positions. Results are read back through PdfSharp for
 * /Rotate, pdftotext for words, and pdftoppm and pdfimages for pixels and images, so those tools
 * must be on the path. Over turns a word's drawn position into a mark in PDF user space, whose
 * origin is the bottom left of the 842-point-high page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
    public class RotateRedactTests
    {
        public RotateRedactTests(StandIn standIn) { }

        /// <summary>A PDF with one A4 page per text, drawn in 20 pt at (72, 100) from the top left, then draw on page 1, whose red redaction marks are marks (in PDF user space).</summary>
        static string Make(string[] texts, Action<XGraphics> draw = null, params XRect[] marks)
        {
            var d = new PdfSharp.Pdf.PdfDocument();
            foreach (string text in texts)
                using (var g = XGraphics.FromPdfPage(d.AddPage()))
                {
                    g.DrawString(text, new XFont("DejaVu Sans", 20), XBrushes.Black, 72, 100);
                    // PageCount is 1 only while the first page is drawn, so draw runs on page 1
                    // alone.
                    if (d.PageCount == 1) draw?.Invoke(g);
                }
            foreach (var mark in marks)
            {
                // Each mark is a /Redact annotation on page 1 with interior colour red, the fill
                // the redaction must paint.
                var a = TestPdf.Annotate(d.Pages[0], "/Redact");
                a.Elements["/Rect"] = new PdfRectangle(mark);
                a.Elements["/IC"] = new PdfArray(d, new PdfReal(1), new PdfReal(0), new PdfReal(0));
            }
            string path = Path.GetTempFileName() + ".pdf";
            d.Save(path);
            return path;
        }

        /// <summary>The mark over the first word of a text made by Make.</summary>
        static XRect Over(string word) => new XRect(70, 842 - 106, XGraphics.CreateMeasureContext(new XSize(595, 842), XGraphicsUnit.Point, XPageDirection.Downwards).MeasureString(word, new XFont("DejaVu Sans", 20)).Width + 4, 28);

        static PDFfile Save(PDFfile file)
        {
            file.SaveAsFilename = Path.GetTempFileName() + ".pdf";
            file.SaveAs();
            return file;
        }

        static int[] Rotations(string path) => TestPdf.Open(path).Pages.Cast<PdfPage>().Select(p => p.Rotate).ToArray();

        /// <summary>The colour at a point (in points from the top left) of page 1 rendered by pdftoppm.</summary>
        static Color Pixel(string pdf, int x, int y)
        {
            string png = Path.GetTempFileName();
            // At -r 72 one pixel is one point; -singlefile writes to png plus ".png", so the
            // temporary file itself stays empty.
            Process.Start("pdftoppm", $"-r 72 -png -singlefile -f 1 -l 1 \"{pdf}\" \"{png}\"").WaitForExit();
            using (var b = new Bitmap(png + ".png")) return b.GetPixel(x, y);
        }

        [Fact]
        public void RotatePagesTurnsTheListedPages()
        {
            var file = new PDFfile(Make(new[] { "A", "B", "C" }));
            file.RotatePages("1,3", 90);
            Assert.Equal(new[] { 90, 0, 90 }, Rotations(Save(file).SaveAsFilename));
        }

        [Fact]
        public void RotationAddsToThePresentRotation()
        {
            var file = new PDFfile(Make(new[] { "A" }));
            file.RotatePages("1", 270);
            file.RotatePages("1", 180);
            // 270 then 180 adds up to 450, which wraps to 90.
            Assert.Equal(new[] { 90 }, Rotations(Save(file).SaveAsFilename));
        }

        [Fact]
        public void AnInvalidPageListRotatesNothing()
        {
            var file = new PDFfile(Make(new[] { "A", "B" }));
            file.RotatePages("1-3", 90);
            // Page 3 does not exist, so the whole list is refused and page 1 is not turned either.
            Assert.Equal(new[] { 0, 0 }, Rotations(Save(file).SaveAsFilename));
        }

        [Fact]
        public void AnnotationsToRedactionRemovesTheMarkedWordAndPaintsItsArea()
        {
            string source = Make(new[] { "Hemmelig Offentlig" }, null, Over("Hemmelig"));
            var file = new PDFfile(source);
            file.AnnotationsToRedaction();
            string saved = Save(file).SaveAsFilename;
            // Each later word keeps its text and position, so only the marked word is removed.
            Assert.Equal(StandIn.Words(source, 1).Skip(1), StandIn.Words(saved, 1));
            Assert.Equal(0, TestPdf.AnnotCount(TestPdf.Open(saved).Pages[0]));
            // Point (100, 95) from the top lies inside the mark, which spans x 70 to about 170 and
            // y 78 to 106.
            Assert.Equal(Color.FromArgb(255, 0, 0), Pixel(saved, 100, 95));
        }

        [Fact]
        public void APageWithoutMarksKeepsItsContent()
        {
            string source = Make(new[] { "Hemmelig", "Offentlig" }, null, Over("Hemmelig"));
            var file = new PDFfile(source);
            file.AnnotationsToRedaction();
            Assert.Equal(TestPdf.Content(TestPdf.Open(source).Pages[1]), TestPdf.Content(TestPdf.Open(Save(file).SaveAsFilename).Pages[1]));
        }

        [Fact]
        public void ImagesUnderAMarkAreRemovedAndPaintedOutWhereItCoversThemInPart()
        {
            var png = new MemoryStream();
            using (var b = new Bitmap(100, 100, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(b)) g.Clear(Color.White);
                b.Save(png, ImageFormat.Png);
            }
            var white = XImage.FromStream(png);
            // The image is drawn at x 100 and 300, 500 pt from the top; one mark covers the first, the other the left half of the second.
            var file = new PDFfile(Make(new[] { "Billeder" }, g => { g.DrawImage(white, 100, 500, 100, 100); g.DrawImage(white, 300, 500, 100, 100); },
                new XRect(90, 232, 120, 120), new XRect(290, 232, 60, 120)));
            file.AnnotationsToRedaction();
            string prefix = Path.GetTempFileName();
            Process.Start("pdfimages", $"-png \"{Save(file).SaveAsFilename}\" \"{prefix}\"").WaitForExit();
            // Only one image file is written, so the fully covered image was removed rather than
            // painted.
            Assert.False(File.Exists(prefix + "-001.png"));
            using (var b = new Bitmap(prefix + "-000.png"))
            {
                // 100 pixels span 100 points, so the covered x 300 to 350 is pixels 0 to 50: pixel
                // 25 is painted black and pixel 75 stays white.
                Assert.Equal(Color.FromArgb(0, 0, 0), b.GetPixel(25, 50));
                Assert.Equal(Color.FromArgb(255, 255, 255), b.GetPixel(75, 50));
            }
        }

        [Fact]
        public void ProcessPDF_newRotatesAndRedactsBeforeProcessing()
        {
            Configuration.Instance.Templates = new List<string> { "Standard" };
            var file = new PDFfile(Make(new[] { "Hemmelig Offentlig", "B" }, null, Over("Hemmelig")))
            {
                MustRotatePages = true, RotatePageRange = "2", RotationAngle = 90, MustAnalyseForRedaction = true, Template = "Standard", SaveAsFilename = Path.GetTempFileName() + ".pdf"
            };
            // Only page 2 turns, and the marked word is gone from page 1 in the processed output.
            string saved = new EasyPDFMethods().ProcessPDF_new(file);
            Assert.Equal(new[] { 0, 90 }, Rotations(saved));
            Assert.Equal("Offentlig", StandIn.Text(saved, 1));
        }
    }
}
