/*
 * Runs ProcessPDF on generated annexes and checks stamps, page numbers, page ranges and page
 * labels in the saved file. Stamp annotations are read with PdfSharp, and visible text and word
 * positions with pdftotext. Annex builds a fresh file whose stamp and number margins are 10 mm,
 * and each test switches the parts it checks on or off. One test empties the shared template list,
 * so the constructor restores Standard before every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EasyPDF.Reporting;
using PdfSharp.Pdf;
using Xunit;

namespace EasyPDF.Tests
{
    [Collection("StampService")]
    public class ProcessPdfTests
    {
        public ProcessPdfTests(StandIn standIn) => Configuration.Instance.Templates = new List<string> { "Standard" };

        /// <summary>An annex of A4-wide pages (595 x 400 points) to be stamped "Bilag 7" 10 mm from the top right.</summary>
        static PDFfile Annex(int pages) => new PDFfile(TestPdf.Make(Path.GetTempFileName(), null, Enumerable.Repeat(595, pages).ToArray()))
        {
            SaveAsFilename = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pdf"),
            MustApplyStamp = true, AnnexLine = "Bilag", AnnexNumber = "7", SecondLine = "Sag 12/2024", StampMarginTop = 10, StampMarginRight = 10,
            PageNumberMarginTop = 10, PageNumberMarginRight = 10
        };

        /// <summary>
        /// Takes a 0-based page index; a page without /Annots yields an empty array.
        /// </summary>
        static PdfDictionary[] Stamps(string pdf, int index)
        {
            var annots = TestPdf.Open(pdf).Pages[index].Elements.GetArray("/Annots");
            return Enumerable.Range(0, annots?.Elements.Count ?? 0).Select(i => annots.Elements.GetDictionary(i)).Where(a => a.Elements.GetName("/Subtype") == "/Stamp").ToArray();
        }

        [Fact]
        public void StampsEveryPageAndNumbersFromPage2AtTheBottomRight()
        {
            var file = Annex(3);
            file.MustApplyPageNumbers = true;
            file.PageNumberOffset = 2;
            file.PageNumberVerticalAlignBottom = true;
            var reports = new List<EasyProgressReport>();
            var methods = new EasyPDFMethods();
            methods.ProgressUpdate += r => { lock (reports) reports.Add(r); };

            string saved = methods.ProcessPDF(file);

            for (int i = 0; i < 3; i++)
            {
                var stamp = Stamps(saved, i).Single();
                Assert.Equal("Stamp++Bilag 7", stamp.Elements.GetString("/NM"));
                Assert.Equal("Bilag 7", stamp.Elements.GetString("/Contents"));
                Assert.Equal(4 | 128, stamp.Elements.GetInteger("/F")); // printed, fixed
                var rect = stamp.Elements.GetRectangle("/Rect");
                // 10 mm is 10 / 25.4 × 72 ≈ 28.346 points, so the stamp's top right corner sits
                // that far in from the top right of the 595 by 400 page.
                Assert.Equal(595 - 28.346, rect.X2, 2);
                Assert.Equal(400 - 28.346, rect.Y2, 2);
            }
            Assert.Equal("Bilag 7 Sag 12/2024", StandIn.Text(saved, 1));
            // pdftotext measures y from the top, so Y above 340 on a 400-point page is near the
            // bottom. With offset 2, numbering starts on page 2, so page 3 shows 2.
            var number = StandIn.Words(saved, 3).Last();
            Assert.Equal("2", number.Text);
            Assert.True(number.X > 540 && number.Y > 340, $"{number.X},{number.Y}");
            Assert.Contains(reports, r => r.StatusMessage == EasyPDFStatusMessage.Completed);
        }

        [Fact]
        public void TheRangeIsTrimmedAndNumberedCentredWithoutPageLabels()
        {
            var file = Annex(5);
            file.MustApplyStamp = false;
            file.MustApplyPageNumbers = true;
            file.MustTrytoRecompress = true;
            file.PageNumberCentered = true;
            file.PageRangeStart = 2;
            file.PageRangeEnd = 4;
            file.PageNumberOffset = 2;

            string saved = new EasyPDFMethods().ProcessPDF(file);

            Assert.Equal(3, TestPdf.Open(saved).PageCount);
            Assert.Equal(new[] { "1", "2", "3" }, Enumerable.Range(1, 3).Select(p => StandIn.Text(saved, p)));
            // Only pages 2 to 4 remain, numbered 1 to 3. A centred number on a 595-point page
            // starts just left of 297.5, hence the range 285 to 300.
            Assert.InRange(StandIn.Words(saved, 1)[0].X, 285, 300);
            Assert.Empty(Stamps(saved, 0));
            Assert.Null(TestPdf.Open(saved).Internals.Catalog.Elements["/PageLabels"]);
        }

        [Fact]
        public void NumbersFromAnOffsetPageGetPageLabelsAndMirrorOnEvenPages()
        {
            var file = Annex(4);
            file.MustApplyStamp = false;
            file.MustApplyPageNumbers = true;
            file.DoublePage = true;
            file.PageNumberOffset = 3;
            // Numbering starts on page 3 with the value 5, so pages 3 and 4 show 5 and 6 and pages
            // 1 and 2 stay bare. DoublePage puts odd page 3's number at the right and even page
            // 4's at the left.
            file.PageNumberFirst = 5;

            string saved = new EasyPDFMethods().ProcessPDF(file);

            Assert.Equal(new[] { "", "", "5", "6" }, Enumerable.Range(1, 4).Select(p => StandIn.Text(saved, p)));
            Assert.True(StandIn.Words(saved, 3)[0].X > 540);
            Assert.True(StandIn.Words(saved, 4)[0].X < 40);
            var nums = TestPdf.Open(saved).Internals.Catalog.Elements.GetDictionary("/PageLabels").Elements.GetArray("/Nums");
            // From page index 0 labels are decimal from 1, and from index 2 decimal from 5, so a
            // viewer names pages 3 and 4 as 5 and 6.
            Assert.Equal("[0<</S/D/St1>>2<</S/D/St5>>]", nums.ToString().Replace(" ", ""));
        }

        [Fact]
        public void WithoutPageNumbersStampsStopAtTheStampRangesEnd()
        {
            var file = Annex(4);
            file.StampPageRangeStart = 2;
            file.StampPageRangeEnd = 3;

            string saved = new EasyPDFMethods().ProcessPDF(file);

            // Page 1, before StampPageRangeStart, is still stamped; only page 4, past the range
            // end, is left out.
            Assert.Equal(new[] { 1, 1, 1, 0 }, Enumerable.Range(0, 4).Select(i => Stamps(saved, i).Length));
        }

        [Fact]
        public void RestampingRemovesTheEarlierStampAndCanLeaveItMoveable()
        {
            // The first run's output is the second run's input, so it already carries a stamp
            // named Stamp++Bilag 7.
            string first = new EasyPDFMethods().ProcessPDF(Annex(1));
            var file = Annex(1);
            file.OriginalFullPathName = first;
            file.AnnexNumber = "8";
            file.RemoveExistingStamps = true;
            file.MoveableStamps = true;

            string saved = new EasyPDFMethods().ProcessPDF(file);

            var stamp = Stamps(saved, 0).Single();
            Assert.Equal("Stamp++Bilag 8", stamp.Elements.GetString("/NM"));
            // Moveable stamps keep flag 4 but lack the 128 bit seen in the first test.
            Assert.Equal(4, stamp.Elements.GetInteger("/F"));
        }

        [Fact]
        public void WithoutTheTemplateInTheLicenceItIsRefusedWithCode8()
        {
            Configuration.Instance.Templates = new List<string>();
            var ex = Assert.Throws<EasyPDFException>(() => new EasyPDFMethods().ProcessPDF(Annex(1)));
            Assert.Equal(8, ex.ErrorCode);
        }

        [Fact]
        public void CancellationLeavesNoSavedFileAndReportsNoCompletion()
        {
            // The cancel delegate always answers true, so cancellation is pending from the start;
            // ProcessPDF still returns the intended path, but no file exists there.
            var methods = new EasyPDFMethods { delegateCancelPending = () => true };
            var reports = new List<EasyProgressReport>();
            methods.ProgressUpdate += r => { lock (reports) reports.Add(r); };
            var file = Annex(2);
            file.MustApplyPageNumbers = true;

            string saved = methods.ProcessPDF(file);

            Assert.False(File.Exists(saved));
            Assert.NotEqual("Good", file.StatusString);
            Assert.Contains(reports, r => r.StatusMessage == EasyPDFStatusMessage.Cancelled);
            Assert.DoesNotContain(reports, r => r.StatusMessage == EasyPDFStatusMessage.Completed);
        }
    }
}
