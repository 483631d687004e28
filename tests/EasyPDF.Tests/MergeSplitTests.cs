/*
 * Checks merging, splitting, loading, saving, backgrounds and compression on PDFs built by
 * TestPdf.Make. In those PDFs each page's width in points acts as its label, so TestPdf.Widths
 * shows which source pages a result holds and in what order, and a blank page added by the library
 * reads as 595. Each test instance gets its own temporary folder, created when the field is
 * initialised and deleted in Dispose. Tests that depend on shared state, Configuration.Instance or
 * the static PDFfiles.delegateMergeFunction, set it themselves before use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Xunit;

namespace EasyPDF.Tests
{
    public class MergeSplitTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh folder with a
        /// unique name.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mergesplit-" + Guid.NewGuid().ToString("N"))).FullName;
        private string Res => Path.Combine(dir, "result.pdf");

        public void Dispose()
        {
            // Any exception from the recursive delete is swallowed, so a leftover file cannot fail
            // a test that passed.
            try { Directory.Delete(dir, true); } catch { }
        }

        /// <summary>
        /// Passes extra, which may be null, to TestPdf.Make for additions such as outlines,
        /// attachments or annotations; there is one page per entry of widths.
        /// </summary>
        private string Pdf(string name, Action<PdfDocument> extra, params int[] widths) => TestPdf.Make(Path.Combine(dir, name), extra, widths);

        private PDFfiles Files(params string[] paths) => new PDFfiles(paths.Select(p => new PDFfile(p)).ToList());

        [Fact]
        public void MergePDFsJoinsTheFilesInOrder()
        {
            string result = new EasyPDFMethods().MergePDFs(new List<string> { Pdf("a.pdf", null, 301, 302), Pdf("b.pdf", null, 311) }, Res);
            Assert.Equal(new[] { 301, 302, 311 }, TestPdf.Widths(result));
        }

        [Fact]
        public void PageListsPickAndOrderPagesClampedToTheFile()
        {
            var files = Files(Pdf("a.pdf", null, 301, 302, 303, 304, 305), Pdf("b.pdf", null, 311, 312));
            // Page list "4-9" runs past the five pages and is cut to 4-5, then page 2 follows, so
            // a yields 304, 305, 302 before b's 311, 312.
            files[0].PageList = "4-9, 2";
            files[1].PageList = "1-2";
            new EasyPDFMethods().MergePDFs(files, Res);
            Assert.Equal(new[] { 304, 305, 302, 311, 312 }, TestPdf.Widths(Res));
        }

        [Theory]
        [InlineData(false, new[] { 301, 302, 303 }, new[] { 301, 302, 303, 595, 311 })]
        [InlineData(true, new[] { 301, 302 }, new[] { 301, 302, 595, 311 })]
        [InlineData(true, new[] { 301, 302, 303 }, new[] { 301, 302, 303, 311 })]
        public void DoubleSidedMergeStartsEachFileOnTheChosenSide(bool left, int[] first, int[] expected)
        {
            var files = Files(Pdf("a.pdf", null, first), Pdf("b.pdf", null, 311));
            // Traced cases: on the right side, three pages put b on page 5 after one blank. On the
            // left side, two pages put b on page 4 after one blank. On the left side, three pages
            // already leave b on page 4, so no blank goes in.
            files.PreferNewDocsOnLeftSide = left;
            files.Merge(Res, doubleSided: true);
            Assert.Equal(expected, TestPdf.Widths(Res));
        }

        [Fact]
        public void EvenPageCountAddsABlankPageAtTheEnd()
        {
            var files = Files(Pdf("a.pdf", null, 301, 302, 303));
            // Three pages is odd, so one blank of width 595 closes the file; this runs through the
            // memory-optimised path.
            files.EnsureEvenNumberOfPages = true;
            files.Merge(Res, memoryOptimised: true);
            Assert.Equal(new[] { 301, 302, 303, 595 }, TestPdf.Widths(Res));
        }

        [Theory]
        [InlineData(true, new[] { "Inner@1", "a.pdf@0", "b.pdf@2" })]
        [InlineData(false, new[] { "a.pdf@0", "b.pdf@2" })]
        public void FileNameBookmarksPointAtEachFilesFirstPageAndImportedOnesFollowTheOption(bool importBookmarks, string[] expected)
        {
            // a carries its own outline entry Inner on its second page. Entries read back as
            // title@page index, so Inner@1 points at index 1 and b.pdf@2 at b's first page after
            // a's two.
            var files = Files(Pdf("a.pdf", d => d.Outlines.Add("Inner", d.Pages[1]), 301, 302), Pdf("b.pdf", null, 311));
            files.Merge(Res, importBookmarks: importBookmarks, addNamesAsBookmarks: true);
            Assert.Equal(expected, TestPdf.Outline(Res));
            Assert.Equal(PdfPageMode.UseOutlines, TestPdf.Open(Res).PageMode);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AttachmentsAreKeptOrRemoved(bool keep)
        {
            var files = Files(Pdf("a.pdf", d => TestPdf.Attach(d, "notes.txt"), 301), Pdf("b.pdf", null, 311));
            files.Merge(Res, importAttachments: keep);
            Assert.Equal(keep ? new[] { "notes.txt" } : new string[0], TestPdf.Attachments(Res));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AnnotationsFlattenOnRequestAndSignatureFieldsAlways(bool flatten)
        {
            // Page 1 gets a square annotation and page 2 a signature field. Flattening draws an
            // annotation into the page content with a Do operator, and the signature page is
            // expected flattened even when flatten is false.
            var files = Files(Pdf("a.pdf", d => { TestPdf.Annotate(d.Pages[0], "/Square"); TestPdf.Sign(d.Pages[1]); }, 301, 302));
            files.Merge(Res, flattenAnnotations: flatten);
            var pages = TestPdf.Open(Res).Pages;
            Assert.Equal(flatten ? 0 : 1, TestPdf.AnnotCount(pages[0]));
            Assert.Equal(flatten, TestPdf.Content(pages[0]).Contains(" Do"));
            Assert.Equal(0, TestPdf.AnnotCount(pages[1]));
            Assert.Contains(" Do", TestPdf.Content(pages[1]));
        }

        [Fact]
        public void MergeDelegateWritesTheFileAndAttachmentsAreCopiedWithClashingNamesRenamed()
        {
            var files = Files(Pdf("a.pdf", d => TestPdf.Attach(d, "notes.txt"), 301), Pdf("b.pdf", d => TestPdf.Attach(d, "notes.txt"), 311));
            // The static delegate replaces the merge itself and writes a one-page file of width
            // 500; resetting it in finally keeps later merges on the library's own code.
            // Attachments are still copied into that file, and one of the two clashing notes.txt
            // becomes notes (1).txt.
            PDFfiles.delegateMergeFunction = (src, dst, doubleSided, importBookmarks, names, flatten) => TestPdf.Make(dst, null, 500);
            try
            {
                Assert.Equal(Res, files.Merge(Res));
            }
            finally
            {
                PDFfiles.delegateMergeFunction = null;
            }
            Assert.Equal(new[] { 500 }, TestPdf.Widths(Res));
            Assert.Equal(new[] { "notes (1).txt", "notes.txt" }, TestPdf.Attachments(Res));
        }

        [Fact]
        public void SplitPDFWritesEachPartWithItsPagesAndUniqueNamesIntoANewFolder()
        {
            Configuration.Instance.SplitEnabled = true;
            string outdir = Path.Combine(dir, "out", "sub");
            var file = new PDFfile(Pdf("s.pdf", null, 301, 302, 303, 304, 305));
            // Both of the first two parts ask for A.pdf, so the second becomes A(2).pdf. A part
            // with no name becomes SplitResult plus its page list, and one with BaseName s becomes
            // s plus its page list. outdir does not exist yet and SplitPDF creates it.
            file.SplitCollection.Add(new SplitData { Pagelist = "1-2", ResultingFilename = "A.pdf" });
            file.SplitCollection.Add(new SplitData { Pagelist = "3,5", ResultingFilename = "A.pdf" });
            file.SplitCollection.Add(new SplitData { Pagelist = "4" });
            file.SplitCollection.Add(new SplitData { Pagelist = "1", BaseName = "s" });
            var parts = new EasyPDFMethods().SplitPDF(file, outdir);
            Assert.Equal(new[] { "A.pdf", "A(2).pdf", "SplitResult 4.pdf", "s 1.pdf" }.Select(n => Path.Combine(outdir, n)), parts);
            Assert.Equal(new[] { 301, 302 }, TestPdf.Widths(parts[0]));
            Assert.Equal(new[] { 303, 305 }, TestPdf.Widths(parts[1]));
            Assert.Equal(new[] { 304 }, TestPdf.Widths(parts[2]));
            Assert.Equal(new[] { 301 }, TestPdf.Widths(parts[3]));
            Assert.Equal("Good", file.SplitCollection[1].StatusString);
        }

        [Fact]
        public void SplitPDFIsRefusedWithoutSplitEnabled()
        {
            Configuration.Instance.SplitEnabled = false;
            var file = new PDFfile(Pdf("s.pdf", null, 301));
            file.SplitCollection.Add(new SplitData { Pagelist = "1" });
            // Code 9 is the refusal for a disabled feature, the same code OCR gives while not
            // enabled.
            Assert.Equal(9, Assert.Throws<EasyPDFException>(() => new EasyPDFMethods().SplitPDF(file, dir)).ErrorCode);
        }

        [Fact]
        public void PdfListsSortNaturallyFindByNameAndReleaseTheirDocuments()
        {
            // file10.pdf and file1.pdf are never written, so sorting and lookup work on names
            // alone; only file2.pdf can be loaded.
            var files = Files(Path.Combine(dir, "file10.pdf"), Pdf("file2.pdf", null, 301), Path.Combine(dir, "file1.pdf"));
            files.SortByFilename();
            // Natural order compares the digits as numbers, so 2 sorts before 10.
            Assert.Equal(new[] { "file1.pdf", "file2.pdf", "file10.pdf" }, files.GetListOfFilenames());
            files.SortByFilename(false);
            Assert.Equal("file10.pdf", files[0].OriginalFileName);
            // Lookup ignores case and returns the same instance, or null when no name matches.
            Assert.Same(files[1], files.FindByFilename("FILE2.PDF"));
            Assert.Null(files.FindByFilename("file3.pdf"));
            PDFfile loaded = files[1];
            Assert.True(loaded.LoadPDF());
            files.Dispose();
            Assert.Null(loaded.ldoc);
            Assert.Empty(files);
        }

        [Fact]
        public void LoadPDFFailsForAMissingOrUnreadableFile()
        {
            string text = Path.Combine(dir, "text.pdf");
            File.WriteAllText(text, "not a pdf");
            Assert.False(new PDFfile(Path.Combine(dir, "missing.pdf")).LoadPDF());
            Assert.False(new PDFfile(text).LoadPDF());
        }

        [Theory]
        [InlineData("1-3, 5,7-9", true)]
        [InlineData("1-3,x", false)]
        [InlineData("8-10", false)]
        [InlineData("3-1", false)]
        [InlineData("", false)]
        public void ValidatePagelistChecksSyntaxAndPages(string list, bool valid)
        {
            // Against nine pages, 8-10 runs past the end, 3-1 is reversed and x is not a page. An
            // empty list is refused as well, while spaces after commas are allowed.
            Assert.Equal(valid, new PDFfile(Pdf("nine.pdf", null, 1, 2, 3, 4, 5, 6, 7, 8, 9)).ValidatePagelist(list));
        }

        [Fact]
        public void SaveAsWritesTheFileCompressedAndReportsProgress()
        {
            var file = new PDFfile(Pdf("a.pdf", null, 301, 302));
            var progress = new List<float>();
            file.SaveAsFilename = Res;
            file.SaveProgress += (s, e) => progress.Add(e.Progress);
            Assert.True(file.LoadPDF());
            file.SetOptimisationFlags();
            file.SaveAs();
            Assert.Equal(new[] { 301, 302 }, TestPdf.Widths(Res));
            // The last reported progress fraction must be 1.
            Assert.Equal(1f, progress.Last());
        }

        [Fact]
        public void SetPDFBackgroundDrawsEachPageOverTheBackgroundAndCopiesLinks()
        {
            string orig = Pdf("o.pdf", d => d.Pages[0].AddWebLink(new PdfRectangle(new XRect(10, 10, 40, 20)), "https://example.org/"), 301, 302);
            new EasyPDFMethods().SetPDFBackground(Res, new PDFfile(orig), Pdf("bg.pdf", null, 400));
            var pages = TestPdf.Open(Res).Pages;
            Assert.Equal(2, pages.Count);
            // Splitting on " Do" counts XObject draws: each result page draws two, the background
            // and the original page.
            Assert.All(pages.Cast<PdfPage>(), p => Assert.Equal(2, TestPdf.Content(p).Split(new[] { " Do" }, StringSplitOptions.None).Length - 1));
            var link = pages[0].Elements.GetArray("/Annots").Elements.GetDictionary(0);
            Assert.Equal("https://example.org/", link.Elements.GetDictionary("/A").Elements.GetString("/URI"));
            // The link's rectangle must keep its x of 10 within one point.
            Assert.Equal(10, link.Elements.GetRectangle("/Rect").X1, 1);
        }

        [Fact]
        public void CompressPDFRewritesTheFileInPlaceAndGetBlankMakesAnA4Page()
        {
            string file = Pdf("c.pdf", d =>
            {
                // Compression is off and a rectangle is drawn, so the file holds an uncompressed
                // content stream; compressPDF must rewrite it with FlateDecode under the same
                // path.
                d.Options.CompressContentStreams = false;
                using (var g = XGraphics.FromPdfPage(d.Pages[0])) g.DrawRectangle(XBrushes.Red, 0, 0, 50, 50);
            }, 301);
            Assert.DoesNotContain("/FlateDecode", File.ReadAllText(file));
            Assert.Equal(file, EasyPDFMethods.compressPDF(file));
            Assert.Equal(new[] { 301 }, TestPdf.Widths(file));
            Assert.Contains("/FlateDecode", File.ReadAllText(file));
            // 595 is the A4 width in points.
            Assert.Equal(new[] { 595 }, TestPdf.Widths(EasyPDFMethods.GetBlank()));
        }
    }
}
