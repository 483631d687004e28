using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EasyPDF.Reporting;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Interactive;
using Syncfusion.Pdf.Parsing;

namespace EasyPDF
{
    /// <summary>
    /// One source PDF with the options for processing it. The document (ldoc) is loaded on demand.
    /// </summary>
    public class PDFfile : IDisposable
    {
        private readonly object _loadlock = new object();
        internal Task backgroundTask;
        internal CancellationTokenSource backgroundCancel = new CancellationTokenSource();

        public PDFfile() { }

        public PDFfile(string path)
        {
            OriginalFullPathName = path;
        }

        public string OriginalFullPathName { get; set; }
        public string OriginalFileName => Path.GetFileName(OriginalFullPathName);
        public PdfLoadedDocument ldoc { get; private set; }
        public string StatusString { get; set; }

        /// <summary>
        /// Loads the document once; false when the file is missing or cannot be read as a PDF.
        /// </summary>
        public bool LoadPDF()
        {
            lock (_loadlock)
            {
                if (ldoc != null) return true;
                try
                {
                    ldoc = new PdfLoadedDocument(OriginalFullPathName);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Loads the document when needed; 0 when it cannot be loaded.
        /// </summary>
        public int PageCount => LoadPDF() ? ldoc.Pages.Count : 0;

        public bool HasAttachments => ldoc?.Attachments != null && ldoc.Attachments.Count > 0;

        public void Close()
        {
            lock (_loadlock)
            {
                ldoc?.Close(true);
                ldoc = null;
            }
        }

        /// <summary>
        /// Releases the document; the options stay, and LoadPDF loads it again.
        /// </summary>
        public void Dispose()
        {
            CancelBackgroundTasksAndWait();
            Close();
        }

        public void CancelBackgroundTasksAndWait()
        {
            backgroundCancel.Cancel();
            try { backgroundTask?.Wait(); } catch (AggregateException) { }
            backgroundTask = null;
            backgroundCancel = new CancellationTokenSource();
        }

        #region Page lists
        public string PageList { get; set; }
        public int PageRangeStart { get; set; }
        public int PageRangeEnd { get; set; }
        public int StampPageRangeStart { get; set; }
        public int StampPageRangeEnd { get; set; }
        public ObservableCollection<SplitData> SplitCollection { get; set; } = new ObservableCollection<SplitData>();

        /// <summary>
        /// Pages and ranges separated by commas, e.g. "1-3,5,7-9". Blank parts are skipped; a list
        /// with a part that does not parse gives an empty list. Pages are not checked against the file.
        /// </summary>
        public List<Range> PagelistToList(string pagelist)
        {
            List<Range> ranges = new List<Range>();
            foreach (string part in (pagelist ?? "").Split(','))
            {
                if (part.Trim().Length == 0) continue;
                string[] ends = part.Split('-');
                if (ends.Length > 2 || !int.TryParse(ends[0].Trim(), out int start) || !int.TryParse(ends[ends.Length - 1].Trim(), out int end))
                    return new List<Range>();
                ranges.Add(new Range { Start = start, End = end });
            }
            return ranges;
        }

        /// <summary>
        /// Valid when the list parses, names at least one page and every range lies inside the file
        /// with its start not after its end.
        /// </summary>
        public bool ValidatePagelist(string pagelist)
        {
            List<Range> ranges = PagelistToList(pagelist);
            if (ranges.Count == 0) return false;
            foreach (Range range in ranges)
                if (range.Start < 1 || range.Start > range.End || range.End > PageCount) return false;
            return true;
        }
        #endregion

        #region Options
        public bool MustApplyStamp { get; set; }
        public bool MustApplyPageNumbers { get; set; }
        public bool MustOCRScan { get; set; }
        public bool MustRotatePages { get; set; }
        public bool MustAnalyseForRedaction { get; set; }
        public bool? MustTrytoRecompress { get; set; }
        public bool? AutoPlaceStampsToPrint { get; set; }
        public bool? PageNumberCentered { get; set; }
        public bool DoublePage { get; set; }
        public bool PageNumberVerticalAlignBottom { get; set; }
        public string AnnexLine { get; set; }
        public string AnnexNumber { get; set; }
        public string SecondLine { get; set; }
        public string Template { get; set; }
        public string Font { get; set; }
        public int? FontSize { get; set; }
        public string OCRLanguage { get; set; }
        /// <summary>Margins in millimetres.</summary>
        public float StampMarginRight { get; set; }
        public float StampMarginTop { get; set; }
        public float PageNumberMarginTop { get; set; }
        public float PageNumberMarginRight { get; set; }
        public int PageNumberFirst { get; set; } = 1;
        public int PageNumberOffset { get; set; } = 1;
        public bool PermanentStamps { get; set; }
        public bool RemoveExistingStamps { get; set; }
        public bool MoveableStamps { get; set; }
        public string RotatePageRange { get; set; }
        public int RotationAngle { get; set; }
        public bool ShouldTryToEnhanceLowQualityImages { get; set; }
        public bool ContainsLowDPIImages { get; set; }
        #endregion

        public event EasyProgressEvent StampProgressUpdate;
        public event EasyProgressEvent PagenumberProgressUpdate;

        public delegate bool DelegateCancellationPending();
        public DelegateCancellationPending delegateCancelPending;

        #region Saving
        public string SaveAsFilename { get; set; }
        public event PdfDocumentBase.ProgressEventHandler SaveProgress;

        private void OnSaveProgress(object sender, ProgressEventArgs arguments)
        {
            SaveProgress?.Invoke(this, arguments);
        }

        /// <summary>
        /// Saves the loaded document to SaveAsFilename, passing on its save progress.
        /// </summary>
        public void SaveAs()
        {
            ldoc.SaveProgress += OnSaveProgress;
            try { ldoc.Save(SaveAsFilename); }
            finally { ldoc.SaveProgress -= OnSaveProgress; }
        }

        /// <summary>
        /// The next save rewrites the whole file with page contents and images compressed.
        /// </summary>
        public void SetOptimisationFlags()
        {
            if (!LoadPDF()) return;
            ldoc.FileStructure.IncrementalUpdate = false;
            ldoc.CompressionOptions = new PdfCompressionOptions { OptimizePageContents = true, OptimizeFont = false, CompressImages = true };
            ldoc.Compression = PdfCompressionLevel.Best;
        }
        #endregion

        #region Stamps and page numbers
        /// <summary>
        /// Puts template on page pageNumber (1-based) as a stamp annotation named stampName, marginTop
        /// points from the top (else bottom) and marginRight from the right (else left) edge, or centred;
        /// stamps whose names start with removePrefix go first. A stamp that is not moveable is locked.
        /// </summary>
        public void Stamp(int pageNumber, PdfTemplate template, float marginTop, float marginRight, bool fromTop, bool fromRight, bool centered, string stampName, string removePrefix, string text, bool printable, string subject, bool moveable)
        {
            var page = ldoc.Pages[pageNumber - 1] as PdfLoadedPage;
            if (removePrefix != null)
                foreach (PdfLoadedAnnotation annotation in page.Annotations)
                    if (annotation.Name != null && annotation.Name.StartsWith(removePrefix)) page.Annotations.Remove(annotation);
            float x = centered ? (page.Size.Width - template.Size.Width) / 2 : fromRight ? page.Size.Width - marginRight - template.Size.Width : marginRight;
            float y = fromTop ? marginTop : page.Size.Height - marginTop - template.Size.Height;
            var stamp = new PdfRubberStampAnnotation(new RectangleF(new PointF(x, y), template.Size), text) { Name = stampName, Subject = subject };
            stamp.Appearance.Normal = template;
            stamp.AnnotationFlags = (printable ? PdfAnnotationFlags.Print : 0) | (moveable ? 0 : PdfAnnotationFlags.Locked);
            page.Annotations.Add(stamp);
            StampProgressUpdate?.Invoke(new EasyProgressReport { ProcessType = EasyProcessType.ApplyStamp, CurrentProgressAmount = pageNumber, TotalProgressAmount = PageCount, StatusMessage = EasyPDFStatusMessage.StampingPage });
        }

        /// <summary>
        /// Draws the numbers from the service on the pages from PageNumberOffset (showing PageNumberFirst)
        /// to PageRangeEnd, at the page number margins; mirrored on the even pages of the range when DoublePage.
        /// </summary>
        public void ApplyPageNumbers()
        {
            int first = Math.Max(PageNumberOffset, PageRangeStart), last = PageRangeEnd, shift = PageNumberFirst - PageNumberOffset;
            float top = Helpers.Converters.ConvertMMToPt(PageNumberMarginTop), right = Helpers.Converters.ConvertMMToPt(PageNumberMarginRight);
            using (var numbers = new TemplateService(first + shift, last + shift) { templateName = Template })
            {
                for (int p = first; p <= last && !(delegateCancelPending?.Invoke() ?? false); p++)
                {
                    PdfTemplate template = numbers.GetTemplate(p + shift);
                    if (template == null) continue;
                    PdfPageBase page = ldoc.Pages[p - 1];
                    bool mirrored = DoublePage && (p - PageRangeStart) % 2 == 1;
                    float x = PageNumberCentered == true ? (page.Size.Width - template.Size.Width) / 2 : mirrored ? right : page.Size.Width - right - template.Size.Width;
                    float y = PageNumberVerticalAlignBottom ? page.Size.Height - top - template.Size.Height : top;
                    page.Graphics.DrawPdfTemplate(template, new PointF(x, y));
                    PagenumberProgressUpdate?.Invoke(new EasyProgressReport { ProcessType = EasyProcessType.ApplyPagenumber, CurrentProgressAmount = p - first + 1, TotalProgressAmount = last - first + 1, StatusMessage = EasyPDFStatusMessage.StampingPage });
                }
            }
        }

        /// <summary>
        /// Labels the page at fromPage (1-based) number and the pages after it counting on; a fromPage
        /// before the first page moves the first page's label on by as many pages.
        /// </summary>
        public void SetPageLabel(int number, int fromPage)
        {
            if (fromPage < 1) { number += 1 - fromPage; fromPage = 1; }
            ldoc.LoadedPageLabel = new PdfPageLabel { StartNumber = number, StartPageIndex = fromPage - 1 };
        }
        #endregion

        #region OCR, rotation and redaction
        /// <summary>
        /// Sets ContainsLowDPIImages: whether an image is drawn at fewer dots per inch (its height in
        /// pixels over its drawn height) than the LowDPIThreshold setting. Runs in the background unless wait.
        /// </summary>
        public void CheckIfFileContainsLowDPIImages(bool wait)
        {
            if (!LoadPDF()) return;
            double threshold = Convert.ToDouble(Configuration.Instance.getConfiguration("LowDPIThreshold"));
            CancellationToken token = backgroundCancel.Token;
            Task check = Task.Run(() =>
            {
                ContainsLowDPIImages = false;
                foreach (PdfPageBase page in ldoc.Pages)
                    foreach (PdfImageInfo info in page.ImagesInfo)
                    {
                        if (token.IsCancellationRequested || ContainsLowDPIImages) return;
                        using (Image image = info.Image)
                            ContainsLowDPIImages = image != null && image.Height / (info.Bounds.Height / 72) < threshold;
                    }
            });
            if (wait) check.Wait(); else backgroundTask = check;
        }

        /// <summary>
        /// Turns each listed page by angle (a multiple of 90) on top of its present rotation; an
        /// invalid list turns nothing.
        /// </summary>
        public void RotatePages(string pagelist, int angle)
        {
            if (!ValidatePagelist(pagelist)) return;
            foreach (Range range in PagelistToList(pagelist))
                for (int i = range.Start - 1; i < range.End; i++)
                    ldoc.Pages[i].Rotation = ((ldoc.Pages[i].Rotation + angle) % 360 + 360) % 360;
        }

        /// <summary>
        /// The redaction marks on the pages become redactions: what lies under them is removed and
        /// their areas painted with their inner colour; the marks go.
        /// </summary>
        public void AnnotationsToRedaction()
        {
            if (!LoadPDF()) return;
            foreach (PdfLoadedPage page in ldoc.Pages)
                foreach (PdfLoadedAnnotation annotation in page.Annotations)
                    if (annotation is PdfLoadedRedactionAnnotation mark)
                    {
                        page.AddRedaction(new PdfRedaction(mark.Bounds, mark.InnerColor));
                        page.Annotations.Remove(mark);
                    }
            ldoc.Redact();
        }
        #endregion
    }
}
