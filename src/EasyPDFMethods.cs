/*
 * Stamps, page-numbers, OCR-scans, merges, splits and underlays PDF files, keeping the working
 * document and its settings in a PDFfile object. ProcessPDF copies that object's settings into a
 * ServiceContract, clamps its page range, runs OCR when asked, stamps pages in parallel from a
 * fetched stamp PDF, adds page numbers, trims the document to the range and saves it. Progress
 * from this class, from the PDFfile and from merges goes through one EasyPDFStatus, which reports
 * either at once or periodically and is re-raised as ProgressUpdate. Every long loop polls
 * delegateCancelPending, and the PDFfile is given the same check. ProcessPDF and the parameterless
 * OCRscanPDF overload both work on the pdfFile field, so the last document passed in is the one
 * they use.
 */
using Newtonsoft.Json;
using Syncfusion.OCRProcessor;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Interactive;
using Syncfusion.Pdf.Parsing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EasyPDF.Reporting;
using static System.Math;
using System.Drawing;
using System.Diagnostics;


namespace EasyPDF
{
    /// <summary>
    /// Reuses its options and status objects across calls; each ProcessPDF call overwrites the
    /// options from the file before using them.
    /// </summary>
    public class EasyPDFMethods
    {
        /// <summary>
        /// Set by every ProcessPDF overload and read by the parameterless OCRscanPDF overload, so
        /// both act on the most recently processed file.
        /// </summary>
        internal PDFfile pdfFile;
        /// <summary>
        /// Request sent to the stamp service; its values are copied from the PDFfile at the start
        /// of each ProcessPDF run.
        /// </summary>
        private ServiceContract options = new ServiceContract();
        private string originalFilename;
        private CommunicationService service = new CommunicationService();
        private Configuration config = Configuration.Instance;
        /// <summary>
        /// Collects progress from this class and from the PDFfile's stamp and page-number events,
        /// and raises ProgressUpdate through ProgressStatus_ProgressUpdate.
        /// </summary>
        internal EasyPDFStatus ProgressStatus { get; } = new EasyPDFStatus();
        private bool performOCR;
        private float stampMarginRight;
        private float stampMarginTop;

        public EasyPDFMethods()
        {
            // Every report from the status object is forwarded to subscribers of this class's
            // ProgressUpdate event.
            ProgressStatus.ProgressUpdate += ProgressStatus_ProgressUpdate;
        }

        /// <summary>
        /// Turns off periodic reporting so the status object stops sending reports once this
        /// instance is collected.
        /// </summary>
        ~EasyPDFMethods()
        {
            if (ProgressStatus != null) ProgressStatus.SubmitPeriodic = false;
        }

        public event EasyProgressEvent ProgressUpdate;
        /// <summary>
        /// Records the status and sends it right away when immediately is set or periodic reporting
        /// is off; otherwise the periodic sender picks it up later.
        /// </summary>
        private void updateProgressInfo(EasyProcessType processType, int completed, int total, EasyPDFStatusMessage statusMessage, string extraMessage = "", bool immediately = false )
        {
            ProgressStatus.UpdateProcesStatus(processType, completed, total, statusMessage, null,  extraMessage);
            if (immediately || !ProgressStatus.SubmitPeriodic) ProgressStatus.SubmitProgressReport();
        }
        private void ProgressStatus_ProgressUpdate(EasyPDF.Reporting.EasyProgressReport progressReport)
        {
            ProgressUpdate?.Invoke(progressReport);
        }
        private void saveProgress_EventHandler(Object sender, ProgressEventArgs arguments)
        {
            // Scales the save fraction to the total, so a Total of 200 with Progress 0.25 is
            // reported as 50 completed.
            updateProgressInfo(EasyProcessType.Save, (int)(arguments.Total * arguments.Progress), arguments.Total, EasyPDFStatusMessage.SavingFile, "", false);
        }

        public delegate bool DelegateCancellationPending();
        /// <summary>
        /// Optional callback polled by every long loop; when it is null no cancellation is ever
        /// seen.
        /// </summary>
        public DelegateCancellationPending delegateCancelPending;
        private bool IsCancellationPending()
        {
            // Returns false when no callback is set, so the work is then never cancelled.
            return (delegateCancelPending != null && delegateCancelPending());
        }

        internal string Licensekey { get => options.Licensekey; set => options.Licensekey = value; }
        internal string Template { get => options.Template; set => options.Template = value; }
        internal string OriginalFilename { get => originalFilename; set => originalFilename = value; }
        /// <summary>
        /// Unset values read as true, so stamping is on by default until a value is set.
        /// </summary>
        internal bool InsertStamp { get => options.ApplyStamp ?? true; set => options.ApplyStamp = value; }
        internal bool InsertPageNumber { get => options.ApplyPageNumber ?? true; set => options.ApplyPageNumber = value; }
        internal bool PerformOCR { get => performOCR; set => performOCR = value; }
        internal string AnnexLine { get => options.AnnexLine; set => options.AnnexLine = value; }
        internal string AnnexNumber { get => options.AnnexNumber; set => options.AnnexNumber = value; }
        internal string SecondLine { get => options.SecondLine; set => options.SecondLine = value; }
        /// <summary>
        /// Shares its backing value with Template, so setting either one changes both.
        /// </summary>
        internal string StampTemplate { get => options.Template; set => options.Template = value; }
        internal int PageNumberStart { get => options.PageNumberStart; set => options.PageNumberStart = value; }
        internal float StampMarginTop { get => stampMarginTop; set => stampMarginTop = value; }
        internal float StampMarginRight { get => stampMarginRight; set => stampMarginRight = value; }

        /// <summary>
        /// Rotation runs only when it is requested, its page list validates and the angle is not
        /// zero; redaction from annotations follows, and both change the document before the shared
        /// processing starts.
        /// </summary>
        internal string ProcessPDF_new(PDFfile param_pdffile)
        {
            if (param_pdffile.MustRotatePages && param_pdffile.ValidatePagelist(param_pdffile.RotatePageRange) && param_pdffile.RotationAngle != 0)
                param_pdffile.RotatePages(param_pdffile.RotatePageRange, param_pdffile.RotationAngle);

            if (param_pdffile.MustAnalyseForRedaction) param_pdffile.AnnotationsToRedaction();

            pdfFile = param_pdffile;
            return ProcessPDF();
        }

        public string ProcessPDF(ref PDFfile param_pdfFile)
        {
            pdfFile = param_pdfFile;
            return ProcessPDF();
        }
        public string ProcessPDF(PDFfile param_pdfFile)
        {
            pdfFile = param_pdfFile;
            return ProcessPDF();
        }

        /// <summary>
        /// Runs the whole pipeline on pdfFile and returns the saved path, or an empty string when
        /// OCR fails or the stamp cannot be fetched; any exception is rethrown after cleanup.
        /// </summary>
        internal string ProcessPDF()
        {
            string filename = "";
            PdfLoadedDocument ldocStampSource = null;
            try
            {
                // Set before the parallel stamping loop below, which works on one document from
                // several threads.
                PdfDocument.EnableThreadSafe = true;

                if (pdfFile == null || pdfFile.OriginalFullPathName == null)
                    throw new Exception("No PDFfile");

                // Background work on the file must finish before its settings and document are
                // changed here.
                pdfFile.CancelBackgroundTasksAndWait();

                OriginalFilename = pdfFile.OriginalFullPathName;

                options.ApplyStamp = pdfFile.MustApplyStamp;
                options.ApplyPageNumber = pdfFile.MustApplyPageNumbers;
                PerformOCR = pdfFile.MustOCRScan;
                options.AnnexLine = pdfFile.AnnexLine;
                options.AnnexNumber = pdfFile.AnnexNumber;
                options.SecondLine = pdfFile.SecondLine;
                // Stamp margins are given in millimetres on the file and converted to points for
                // the stamp request.
                options.StampMarginRight = Helpers.Converters.ConvertMMToPt(pdfFile.StampMarginRight);
                options.StampMarginTop = Helpers.Converters.ConvertMMToPt(pdfFile.StampMarginTop);
                options.PageNumberStart = pdfFile.PageNumberFirst;
                options.DoublePage = pdfFile.DoublePage;
                options.Bottom = pdfFile.PageNumberVerticalAlignBottom;
                options.PageNumberCentered = pdfFile.PageNumberCentered ?? false;
                options.Font = pdfFile.Font;
                options.FontSize = pdfFile.FontSize;
                // Falls back to the configured default template, and the chosen template must be
                // in the configured list or the run fails with code 8.
                options.Template = pdfFile.Template ?? Configuration.Instance.DefaultTemplate;
                bool forceSegments = pdfFile.PermanentStamps;
                if (!Configuration.Instance.Templates.Contains(options.Template)) throw new EasyPDFException(8, "Template unavailable.");

                // A setting made on the file wins; only when it is null is the configuration value
                // used.
                bool mustrecompress = pdfFile.MustTrytoRecompress ?? Convert.ToBoolean(Configuration.Instance.getConfiguration("recompress"));
                bool mustkeeporientation = pdfFile.AutoPlaceStampsToPrint ?? Convert.ToBoolean(Configuration.Instance.getConfiguration("PrintWiseOrientation"));

                float pageNumberMarginTop = Helpers.Converters.ConvertMMToPt(pdfFile.PageNumberMarginTop);
                float pageNumberMarginRight = Helpers.Converters.ConvertMMToPt(pdfFile.PageNumberMarginRight);

                // Normalizes the range: start is at least 1 and at most PageCount, end is within
                // PageCount, and end is never below start. Example: on a 10-page file, start 0 and
                // end 0 become 1..10, and start 12 becomes 10..10.
                if (pdfFile.PageRangeStart > pdfFile.PageCount) pdfFile.PageRangeStart = pdfFile.PageCount;
                if (pdfFile.PageRangeStart <= 0) pdfFile.PageRangeStart = 1;
                if (pdfFile.PageRangeEnd <= 0 || pdfFile.PageRangeEnd > pdfFile.PageCount) pdfFile.PageRangeEnd = pdfFile.PageCount;
                if (pdfFile.PageRangeStart > pdfFile.PageRangeEnd) pdfFile.PageRangeEnd = pdfFile.PageRangeStart;


                PdfLoadedDocument blankDoc = null;
                string blankFilename = null;
                ProgressStatus.Reset();
                ProgressStatus.SubmitPeriodic = true;
                // Detaching first keeps the handlers from piling up when the file is processed again.
                pdfFile.StampProgressUpdate -= ProgressStatus.UpdateProcesStatus;
                pdfFile.PagenumberProgressUpdate -= ProgressStatus.UpdateProcesStatus;
                pdfFile.StampProgressUpdate += ProgressStatus.UpdateProcesStatus;
                pdfFile.PagenumberProgressUpdate += ProgressStatus.UpdateProcesStatus;
                // Lets the file's own stamping and page-numbering loops see the same cancellation
                // callback as this class.
                pdfFile.delegateCancelPending = new PDFfile.DelegateCancellationPending(IsCancellationPending);

                // Without a target name the output goes to a unique temporary file, whose path is
                // what the method returns.
                if (pdfFile.SaveAsFilename == null) pdfFile.SaveAsFilename = Configuration.GetUniqTempFilename();

                if (pdfFile.SaveAsFilename != null && OriginalFilename != null && pdfFile.LoadPDF())
                {
                    updateProgressInfo(EasyProcessType.ApplyStamp, 0, 0, EasyPDFStatusMessage.ProcesBeingPrepared, "", true);
                    // OCR runs before the range is trimmed and over the same page range. If it
                    // fails, which it has already reported, periodic reporting stops, the error is
                    // shown, the file is disposed and an empty string is returned, as when the stamp
                    // cannot be fetched.
                    if (performOCR && !OCRscanPDF(pdfFile.OCRLanguage))
                    {
                        ProgressStatus.SubmitPeriodic = false;
                        updateProgressInfo(EasyProcessType.PerformOCR, 0, 0, EasyPDFStatusMessage.ErrorOccured);
                        pdfFile.Dispose();
                        return "";
                    }

                    // Page count of the range, e.g. start 3 and end 10 give 10 - 2 = 8 pages.
                    options.NumberOfPages = pdfFile.PageRangeEnd - (pdfFile.PageRangeStart - 1);
                    if (options.ApplyStamp == true || options.ApplyPageNumber == true)
                    {

                        updateProgressInfo(EasyProcessType.ApplyStamp, 0, 0, EasyPDFStatusMessage.ProcesBeingPrepared);

                        int count = 0;
                        int firstpage = pdfFile.PageRangeStart - 1;
                        // With page numbers the loop covers the whole range; with only a stamp it
                        // stops at StampPageRangeEnd but covers at least one page. Example: range
                        // 3..10, stamp end 5 and no page numbers give firstpage 2, lastpage max(3,
                        // 5) = 5 and totalpages 3.
                        int lastpage = options.ApplyPageNumber == true ? pdfFile.PageRangeEnd : Math.Max(firstpage + 1, pdfFile.StampPageRangeEnd);
                        lastpage = Math.Min(lastpage, pdfFile.PageCount);
                        int totalpages = lastpage - firstpage;

                        if (totalpages > 5000) forceSegments = true;
                        if (options.ApplyStamp == true)
                        {
                            // Asks the stamp service for a stamp PDF built from the options and
                            // receives the path of a local file.
                            filename = service.getStamp(options);
                            // If the stamp cannot be fetched, the error is reported, periodic
                            // reporting stops, the file is disposed and an empty string is returned
                            // instead of throwing.
                            if (!File.Exists(filename))
                            {
                                ProgressStatus.SubmitPeriodic = false;
                                updateProgressInfo(EasyProcessType.ApplyStamp, 0, 0, EasyPDFStatusMessage.ErrorOccured);
                                CommunicationService.submitErrorReport(new EasyPDFException(2, "Fejl ved hentning af stempel"), pdfFile);
                                pdfFile.Dispose();
                                return "";
                            }
                            ldocStampSource = new PdfLoadedDocument(filename);



                            // Indexes are claimed through count, not taken from i, so every
                            // started iteration stamps the next unclaimed page from firstpage on.
                            Parallel.For(firstpage, lastpage, new ParallelOptions { MaxDegreeOfParallelism = config.MaxDegreeOfParallelism }, (i, loopState) =>
                            {
                                if (IsCancellationPending())
                                {
                                    loopState.Stop();
                                    // Reports at least 1 as completed so the cancelling report
                                    // never shows zero progress.
                                    updateProgressInfo(EasyProcessType.ApplyStamp, Math.Max(1, count), totalpages, EasyPDFStatusMessage.CancellingProces, "", true);
                                    return;
                                }
                                // Interlocked.Increment gives each thread its own page, so no two
                                // threads stamp the same page.
                                int pageIndex = firstpage + Interlocked.Increment(ref count) - 1;
                                if (ldocStampSource != null && ldocStampSource.Pages.Count > 0)
                                {
                                    // A page is stamped when its offset in the range has a
                                    // matching stamp page, or when it lies in the stamp page
                                    // range. Example: a two-page stamp source with range start 1
                                    // and stamp range 1..5 gives pages 1 and 2 their own stamp
                                    // page, and pages 3 to 5 reuse the last one.
                                    if ((pageIndex - (pdfFile.PageRangeStart - 1) < ldocStampSource.Pages.Count) || (pageIndex >= (pdfFile.StampPageRangeStart - 1) && pageIndex <= (pdfFile.StampPageRangeEnd - 1)))
                                    {
                                        PdfPageBase ppage = null;
                                        if ((pageIndex - (pdfFile.PageRangeStart - 1) < ldocStampSource.Pages.Count))
                                        {
                                            ppage = ldocStampSource.Pages[pageIndex - (pdfFile.PageRangeStart - 1)];
                                        }
                                        else
                                        {
                                            // Pages beyond the stamp source's page count repeat
                                            // its last page.
                                            ppage = ldocStampSource.Pages[ldocStampSource.Pages.Count - 1];
                                        }
                                        PdfTemplate ptemplate = ppage.CreateTemplate();
                                        // The annex line and number make up the stamp's visible
                                        // text and its name, which is prefixed with "Stamp++".
                                        string stampnumber = pdfFile.AnnexLine + " " + pdfFile.AnnexNumber;
                                        // When existing stamps are to be removed the "Stamp++"
                                        // prefix is passed as well; otherwise that argument is
                                        // null.
                                        pdfFile.Stamp(pageIndex + 1, ptemplate, options.StampMarginTop, options.StampMarginRight, true, true, false, "Stamp++" + stampnumber, pdfFile.RemoveExistingStamps ? "Stamp++" : null, stampnumber, true, stampnumber, pdfFile.MoveableStamps);
                                    }
                                }
                            });
                        }




                        // Page numbers are added after all stamping has finished.
                        if (options.ApplyPageNumber == true)
                            pdfFile.ApplyPageNumbers();
                    }

                    // On cancellation the output is not saved and the file is not reported as
                    // completed, but the cleanup below still runs.
                    bool cancelled = IsCancellationPending();
                    if (cancelled)
                    {
                        ProgressStatus.SubmitPeriodic = false;
                        updateProgressInfo(EasyProcessType.ApplyStamp, 0, 0, EasyPDFStatusMessage.Cancelled, "", true);
                    }
                    else
                    {

                        if (mustrecompress)
                            pdfFile.SetOptimisationFlags();

                        updateProgressInfo(EasyProcessType.ApplyStamp, options.NumberOfPages, options.NumberOfPages, EasyPDFStatusMessage.RemovingPages);

                        // Pages after the range are removed from the end backwards, so the indexes
                        // still to be removed do not shift.
                        for (int i = pdfFile.ldoc.Pages.Count - 1; i >= pdfFile.PageRangeEnd; i--) pdfFile.ldoc.Pages.RemoveAt(i);
                        // Removing index 0 start minus one times drops the pages before the range.
                        // Example: 10 pages with range 3..8 lose indexes 9 and 8 first, then index
                        // 0 twice, leaving 6 pages.
                        for (int i = 0; i < pdfFile.PageRangeStart - 1; i++) pdfFile.ldoc.Pages.RemoveAt(0);

                        if (options.ApplyPageNumber == true)
                        {
                            // After trimming, the offset is measured from the new first page; a
                            // page label is written only when numbering would not simply start at
                            // 1 on that page.
                            if (pdfFile.PageNumberOffset - (pdfFile.PageRangeStart - 1) != 1 || pdfFile.PageNumberFirst != 1)
                                pdfFile.SetPageLabel(pdfFile.PageNumberFirst, (pdfFile.PageNumberOffset - (pdfFile.PageRangeStart - 1)));
                        }

                        updateProgressInfo(EasyProcessType.ApplyStamp, options.NumberOfPages, options.NumberOfPages, EasyPDFStatusMessage.SavingFile);

                        // Detached before attaching so a handler is never added twice, and
                        // detached again after the save so it does not outlive this run.
                        pdfFile.SaveProgress -= saveProgress_EventHandler;
                        pdfFile.SaveProgress += saveProgress_EventHandler;
                        pdfFile.SaveAs();
                        pdfFile.SaveProgress -= saveProgress_EventHandler;

                    }

                    // The working document is released before the temporary stamp file is deleted
                    // and the stamp source is closed.
                    pdfFile.Dispose();

                    if (ldocStampSource != null)
                    {
                        ldocStampSource.Close(true);
                        ldocStampSource.Dispose();
                        ldocStampSource = null;
                    }
                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                        filename = null;
                    }
                    if (blankDoc != null)
                    {
                        blankDoc.Close(true);
                        blankDoc.Dispose();
                        blankDoc = null;
                    }
                    if (File.Exists(blankFilename))
                    {
                        File.Delete(blankFilename);
                        blankFilename = null;
                    }

                    if (!cancelled)
                    {
                        // Marks the file as processed and ends with an immediate Completed report
                        // at 100 of 100.
                        pdfFile.StatusString = "Good";
                        ProgressStatus.SubmitPeriodic = false;
                        updateProgressInfo(EasyProcessType.ApplyStamp, 100, 100, EasyPDFStatusMessage.Completed, "", true);
                    }
                }

                // Also stops periodic reporting when the file could not be loaded.
                ProgressStatus.SubmitPeriodic = false;
                return pdfFile.SaveAsFilename;
            }
            catch
            {
                // Periodic reporting is stopped, and the stamp source, its temporary file and the
                // file's document are released, before rethrowing, so that no further reports are
                // sent and nothing is left open for a failed run.
                ProgressStatus.SubmitPeriodic = false;
                ldocStampSource?.Close(true);
                if (File.Exists(filename)) File.Delete(filename);
                pdfFile?.Dispose();
                throw;
            }
        }


        /// <summary>
        /// Rewrites the file in place with page-content and image compression at the best level,
        /// leaving fonts as they are, and returns the same path. Errors are reported and swallowed,
        /// so the path comes back whether or not compression worked.
        /// </summary>
        internal static string compressPDF(string srcfilename)
        {
            string destFile = srcfilename;
            if (File.Exists(srcfilename))
            {
                PdfLoadedDocument document = null;
                try
                {
                    document = new PdfLoadedDocument(srcfilename);
                    // Turning off incremental update makes the save rewrite the whole file instead
                    // of appending changes to it.
                    document.FileStructure.IncrementalUpdate = false;
                    PdfCompressionOptions options = new PdfCompressionOptions();
                    options.OptimizePageContents = true;
                    options.OptimizeFont = false;
                    options.CompressImages = true;
                    document.CompressionOptions = options;
                    document.Compression = PdfCompressionLevel.Best;
                    document.Save();
                    document.Close(true);
                    document = null;
                }
                catch (Exception ex)
                {
                    // The document is closed so that the file is not left locked.
                    document?.Close(true);
                    try { CommunicationService.submitErrorReport(ex); } catch { }
                }
            }

            return destFile;
        }



        /// <summary>
        /// Scans the pdfFile field, the document of the most recent ProcessPDF call.
        /// </summary>
        internal bool OCRscanPDF(string ocrLang = "dan")
        {
            return OCRscanPDF(pdfFile, ocrLang);
        }

        public bool OCRscanPDF(ref PDFfile param_pdfFile, string ocrLang = "dan")
        {
            return OCRscanPDF(param_pdfFile, ocrLang);
        }
        /// <summary>
        /// Recognises text on the file's page range in parallel, one page per iteration, and
        /// retries failed pages one at a time. Returns false when the file cannot be loaded or an
        /// unexpected error occurs; a missing file throws, and a disabled feature or a Tesseract
        /// start-up failure throws EasyPDFException.
        /// </summary>
        public bool OCRscanPDF(PDFfile param_pdfFile, string ocrLang = "dan")
        {
            bool result = true;
            string binariesPath;
            string _ocrData = Configuration.OcrDataPath;

            if (param_pdfFile == null) throw new Exception("No PDFfile");
            // A load failure returns false before the feature check, so a file that cannot be
            // loaded never reaches the OCR-disabled exception.
            if (!param_pdfFile.LoadPDF()) return false;
            if (!Configuration.Instance.OCREnabled) throw new EasyPDFException(9, "OCR feature not enabled.");

            param_pdfFile.CancelBackgroundTasksAndWait();

            // On 32 bit we actually loose capacity with mulltiple processes
            int maxparallell;
            // The OCR binaries and the parallelism limit depend on the process bitness.
            if (Environment.Is64BitProcess)
            {
                binariesPath = Configuration.OcrBinariesPath64;
                maxparallell = config.MaxDegreeOfParallelism;
            }
            else
            {
                binariesPath = Configuration.OcrBinariesPath32;
                maxparallell = Math.Min(config.MaxDegreeOfParallelism, 3); // On 32 bit more than 3 will actually slow things down
            }

            using (OCRProcessor processor = new OCRProcessor(binariesPath))
            {
                try
                {
                    processor.Settings.TesseractVersion = TesseractVersion.Version4_0;
                    // Any data set other than "default" makes the engine use LSTM mode only.
                    if (Configuration.Instance.OCRDataSet != "default") processor.Settings.OCREngineMode = OCREngineMode.LSTMOnly;

                    _ocrData = Configuration.OcrDataPath;

                    try
                    {
                        // Uses an "ocrtemp" subfolder of the application temp folder; if it cannot
                        // be created, the temp folder itself is used.
                        if (!Directory.Exists(Path.Combine(Configuration.appTempFolder, "ocrtemp")))
                            Directory.CreateDirectory(Path.Combine(Configuration.appTempFolder, "ocrtemp"));
                        processor.Settings.TempFolder = Path.Combine(Configuration.appTempFolder, "ocrtemp");
                    }
                    catch
                    {
                        processor.Settings.TempFolder = Configuration.appTempFolder;
                    }

                    // A language set on the file wins over the ocrLang argument.
                    if (!String.IsNullOrEmpty(param_pdfFile.OCRLanguage))
                    {
                        processor.Settings.Language = param_pdfFile.OCRLanguage;
                    }
                    else
                    {
                        processor.Settings.Language = ocrLang;
                    }
                    processor.Settings.AutoDetectRotation = true;
                    processor.Settings.EnableNativeCall = true;
                    processor.Settings.Performance = Performance.Best;

                    // Only the lower bound of the start and the bounds of the end are clamped
                    // here, which differs from the clamping in ProcessPDF.
                    if (param_pdfFile.PageRangeStart < 1) param_pdfFile.PageRangeStart = 1;
                    if (param_pdfFile.PageRangeEnd < 1 || param_pdfFile.PageRangeEnd > param_pdfFile.PageCount) param_pdfFile.PageRangeEnd = param_pdfFile.PageCount;

                    // Inclusive page count, e.g. range 3..10 gives 8.
                    int totalpages = param_pdfFile.PageRangeEnd - param_pdfFile.PageRangeStart + 1;
                    int pagesPerIteration = 1;

                    // We will loop through all of the pages
                    var iterations = totalpages / pagesPerIteration + totalpages % pagesPerIteration;
                    // Zero-based index of the next page to scan, advanced under the lock by each
                    // iteration.
                    int correctedStartPage = param_pdfFile.PageRangeStart - 1;

                    int numCompleted = 0;
                    object locker = new object();
                    // Progress starts at 1 of totalpages before the first page is done.
                    updateProgressInfo(EasyProcessType.PerformOCR, 1, totalpages, EasyPDFStatusMessage.OCRScanning);

                    List<int> problemPages = new List<int>();
                    bool lowqualityimage = false;

                    if (param_pdfFile.ShouldTryToEnhanceLowQualityImages)
                    {
                        // Finds out whether low-resolution images exist, so each page below can
                        // check ContainsLowDPIImages before upscaling.
                        param_pdfFile.CheckIfFileContainsLowDPIImages(true);
                    }


                    PdfDocument.EnableThreadSafe = true;
                    // Turned off for the parallel scan of this document.
                    param_pdfFile.ldoc.EnableMemoryOptimization = false;
                    Parallel.For(0, iterations, new ParallelOptions { MaxDegreeOfParallelism = maxparallell }, (i, loopState) =>
                    {
                        if (IsCancellationPending())
                        {
                            loopState.Stop();
                            return;
                        }
                        int pageStart;
                        lock (locker)
                        {
                            // Claiming the next page under the lock gives each iteration a
                            // distinct page whatever its i.
                            pageStart = correctedStartPage;
                            correctedStartPage += pagesPerIteration;
                        }

                        // Indexes at or past the page count are skipped without counting as done
                        // or failed.
                        if (pageStart >= param_pdfFile.PageCount) return;
                        int pageEnd = Max(0, pageStart + pagesPerIteration - 1);
                        // pageEnd is kept within the range end and the last page, and never below
                        // 0; with one page per iteration it equals pageStart.
                        pageEnd = Max(0, Min(pageEnd, Min(param_pdfFile.PageRangeEnd - 1, param_pdfFile.PageCount - 1)));

                        try

                        {
                            PdfPageBase pg;
                            // Page lookups are serialised on the page collection, and the page
                            // itself is locked while its images are changed and scanned.
                            lock (param_pdfFile.ldoc.Pages)
                            {
                                pg = param_pdfFile.ldoc.Pages[pageStart];
                            }

                            lock (pg)
                            {

                                List<Tuple<int, System.Drawing.Image>> lowqualityImageList = new List<Tuple<int, Image>>();

                                if (param_pdfFile.ShouldTryToEnhanceLowQualityImages && param_pdfFile.ContainsLowDPIImages)
                                {

                                    lowqualityimage = false;
                                    for (int j = 0; j < pg.ImagesInfo.Length; j++)
                                    {
                                        // Pixel height divided by drawn height in inches, since
                                        // 0.0138888889 is 1/72 and a point is 1/72 inch. Example:
                                        // a 600-pixel image drawn 432 pt tall is 6 inches, about
                                        // 100 DPI.
                                        double DPI = Math.Abs(pg.ImagesInfo[j].Image.Height / (pg.ImagesInfo[j].Bounds.Height * 0.0138888889));
                                        if (DPI < 200)
                                        {
                                            // These individually defined dpi scales may very well need revising in future versions
                                            int scaleBy = Math.Max(2, (int)(Math.Round((300 / DPI), MidpointRounding.AwayFromZero)));
                                            // A copy of the original is kept with its image index
                                            // so it can be put back after recognition.
                                            Image img = (Image)pg.ImagesInfo[j].Image.Clone();
                                            lowqualityImageList.Add(new Tuple<int, Image>(pg.ImagesInfo[j].Index, img));
                                            var enlargedBitmap = new Bitmap(img, img.Width * scaleBy, img.Height * scaleBy);
                                            var enlargedImage = new PdfBitmap(enlargedBitmap);
                                            pg.ReplaceImage(pg.ImagesInfo[j].Index, enlargedImage);
                                            lowqualityimage = true;
                                        }

                                    }

                                }

                                try
                                {
                                    // Scans just this page's index range in the shared document
                                    // with the configured data path.
                                    processor.PerformOCR(param_pdfFile.ldoc, pageStart, pageEnd, _ocrData, true);
                                }
                                finally
                                {
                                    // Original images are restored after recognition, also when it
                                    // fails. A failed restore is only traced, and the enlarged image
                                    // stays in the page.
                                    foreach (Tuple<int, Image> item in lowqualityImageList)
                                    {
                                        try
                                        {
                                            var bitmapReplacement = new PdfBitmap(item.Item2);
                                            pg.ReplaceImage(item.Item1, bitmapReplacement);
                                        }
                                        catch
                                        {
                                            Trace.WriteLine("Cannot restore load image");
                                        }
                                    }
                                }

                                lowqualityImageList.Clear();

                            }
                            // Unsupported images are only traced; the page still counts as
                            // completed.
                            if (processor.HasUnsupportedImages) Trace.WriteLine("Doc has unsupported images");
                            // Adds the pages done to a counter that several threads update.
                            Interlocked.Add(ref numCompleted, pageEnd - pageStart + 1);
                        }
                        catch (Exception)
                        {
                            // A failing page is not fatal; its indexes are kept for the one-by-one
                            // retry after the parallel pass.
                            try
                            {
                                lock (problemPages)
                                {
                                    for (int j = pageStart; j <= pageEnd; j++) problemPages.Add(j);
                                }
                            }
                            catch { }
                        }
                        // Reports after each page, whether it succeeded or failed, with the file
                        // name as extra text.
                        updateProgressInfo(EasyProcessType.PerformOCR, numCompleted, totalpages, EasyPDFStatusMessage.OCRScanning, param_pdfFile.OriginalFileName);

                    });

                    // Lets try the backup solution
                    if (problemPages.Count > 0)
                    {
                        // The count is reset to the pages that succeeded and then raised by one
                        // per retried page. A retry that fails again ends the retry loop through
                        // the outer handler, which makes the method return false.
                        numCompleted = totalpages - problemPages.Count;
                        foreach (int ipg in problemPages)
                        {
                            if (IsCancellationPending()) break;
                            lock (param_pdfFile.ldoc.Pages[ipg])
                                processor.PerformOCR(param_pdfFile.ldoc, ipg, ipg, _ocrData, true);
                            updateProgressInfo(EasyProcessType.PerformOCR, ++numCompleted, totalpages, EasyPDFStatusMessage.OCRScanning, param_pdfFile.OriginalFileName);
                        }
                    }

                    // Belive it or not: We are done
                }

                catch (EasyPDFException) { throw; }

                catch (Exception ex)
                {
                    ProgressStatus.SubmitPeriodic = false;
                    result = false;
                    try { CommunicationService.submitErrorReport(ex, param_pdfFile); } catch { }
                    // An error whose message mentions Tesseract is turned into an EasyPDFException
                    // with code 1 and the original error kept as the inner exception; any other
                    // error only makes the method return false.
                    if (ex.Message.Contains("Tesseract"))
                        throw new EasyPDFException(1, "Tesseract could not initialize. Check paths to binaries and tessdata.", ex);
                }
            }
            // Also true when the scan stopped because of a cancellation.
            return result;
        }


        /// <summary>
        /// Creates one blank A4 page as a PDF in the temp folder, or returns the existing file
        /// there, so it is built only once.
        /// </summary>
        internal static string GetBlank()
        {
            string filename = Configuration.appTempFolder + "\\123blank321.pdf";
            if (File.Exists(filename)) return filename;
            PdfDocument doc = new PdfDocument();
            doc.PageSettings.Size = PdfPageSize.A4;
            doc.Sections.Add();
            doc.Pages.Add();
            doc.Save(filename);
            doc.Close(true);
            return filename;
        }

        /// <summary>
        /// Progress of the merge is forwarded while it runs. The temporary collection is disposed
        /// afterwards, also when the merge fails.
        /// </summary>
        public string MergePDFs(List<String> pdfFilenames, string dstFilename = null)
        {
            // Builds a temporary collection from the names, which this method owns and disposes
            // itself.
            PDFfiles pdfFiles = new PDFfiles();
            pdfFiles.ProgressUpdate += ProgressStatus_ProgressUpdate;
            foreach (String filename in pdfFilenames)
                pdfFiles.Add(new PDFfile() { OriginalFullPathName = filename });
            try
            {
                return pdfFiles.Merge(dstFilename, memoryOptimised: false);
            }
            finally
            {
                pdfFiles.ProgressUpdate -= ProgressStatus_ProgressUpdate;
                pdfFiles.DisposeAll();
                pdfFiles.Clear();
            }
        }

        /// <summary>
        /// The caller's collection is merged and left undisposed; only the progress handler is
        /// removed afterwards.
        /// </summary>
        public string MergePDFs(PDFfiles pdfFiles, string dstFilename = null)
        {
            pdfFiles.ProgressUpdate += ProgressStatus_ProgressUpdate;
            try
            {
                return pdfFiles.Merge(dstFilename, memoryOptimised: false);
            }
            finally
            {
                pdfFiles.ProgressUpdate -= ProgressStatus_ProgressUpdate;
            }
        }

        /// <summary>
        /// Splits a PDF in several documents based the SplitCollection property
        /// </summary>
        public List<String> SplitPDF(PDFfile pdfFile, string dstDirectoryPath, bool overwriteExisting = true)
        {
            // Forwards to the ref overload, so any reload there is not seen in the caller's
            // variable.
            return SplitPDF(ref pdfFile, dstDirectoryPath, overwriteExisting);
        }

        /// <summary>
        /// Splits a PDF in several documents based the SplitCollection property
        /// </summary>
        public List<String> SplitPDF(ref PDFfile pdfFile, string dstDirectoryPath, bool overwriteExisting = true)
        {

            if (!Configuration.Instance.SplitEnabled) throw new EasyPDFException(9, "Feature unavailable");
            // Returns null, not an empty list, when the file cannot be loaded or there is nothing
            // to split.
            if (!pdfFile.LoadPDF() || pdfFile.SplitCollection == null || pdfFile.SplitCollection.Count == 0) return null;

            List<String> rv = new List<string>();

            long memuseage = System.GC.GetTotalMemory(false);
            for (int k = 0; k < pdfFile.SplitCollection.Count; k++)
            {
                SplitData splitData = pdfFile.SplitCollection[k];
                // Reports which split entry is being built, as k of the total, before checking for
                // cancellation.
                updateProgressInfo(EasyProcessType.SplitByList, k, pdfFile.SplitCollection.Count, EasyPDFStatusMessage.Splitting, splitData.ResultingFilename );
                if (IsCancellationPending())
                {
                    updateProgressInfo(EasyProcessType.SplitByList, k, pdfFile.SplitCollection.Count, EasyPDFStatusMessage.Cancelled);
                    break;
                }
                try
                {
                    // One new document per split entry, with memory optimisation turned on in
                    // 32-bit processes.
                    using (PdfDocument newdoc = new PdfDocument())
                    {
                        if (!Environment.Is64BitProcess) newdoc.EnableMemoryOptimization = true;
                        // Each range from the page list is 1-based and is copied in order as
                        // zero-based pages, with the end kept below the page count.
                        foreach (Range range in pdfFile.PagelistToList(splitData.Pagelist))
                        {
                            int start = range.Start - 1;
                            int end = range.End - 1;

                            if (start < 1) start = 0;
                            if (end > range.End - 1) end = range.End - 1;
                            if (end >= pdfFile.PageCount) end = pdfFile.PageCount - 1;
                            newdoc.ImportPageRange(pdfFile.ldoc, start, end);
                        }

                        string destfilename;

                        // Picks a name that does not exist yet. Example: if report.pdf exists the
                        // next try is report(2).pdf, because s is already 2 when the suffix is
                        // added, then report(3).pdf and so on.
                        int s = 0;
                        do
                        {
                            destfilename = Path.Combine(dstDirectoryPath, splitData.ResultingFilename);
                            if (s++ > 0) { destfilename = (Path.GetExtension(destfilename).ToLower() == ".pdf" ? destfilename.Substring(0, destfilename.Length - 4) : destfilename) + "(" + s.ToString() + ")"; };
                            // Adds a .pdf extension when the name has none, also after a numeric
                            // suffix.
                            if (Path.GetExtension(destfilename).ToLower() != ".pdf") destfilename = destfilename + ".pdf";
                        } while (File.Exists(destfilename));

                        // Creates the target directory, including any subfolder in the resulting
                        // name.
                        if (!Directory.Exists(Path.GetDirectoryName(destfilename)))
                            Directory.CreateDirectory(Path.GetDirectoryName(destfilename));
                        updateProgressInfo(EasyProcessType.SplitByList, k, pdfFile.SplitCollection.Count, EasyPDFStatusMessage.SavingFile, splitData.ResultingFilename);
                        newdoc.Save(destfilename);
                        rv.Add(destfilename);
                        newdoc.Close(true);
                        destfilename = null;
                        splitData.StatusString = "Good";
                    }
                    memuseage = System.GC.GetTotalMemory(false);
                    // When the managed heap grows past about one gigabyte, the source is released,
                    // collected and loaded again before the next entry.
                    if (memuseage > 1000000000)
                    {
                        pdfFile.Dispose();
                        System.GC.Collect();
                        pdfFile.LoadPDF();
                    }
                }
                catch (Exception ex)
                {
                    // Periodic reporting stops and the entry is marked as an error before
                    // rethrowing, so the files already written are not returned.
                    ProgressStatus.SubmitPeriodic = false;
                    try
                    {
                        CommunicationService.submitErrorReport(ex, pdfFile);
                        splitData.StatusString = "Error";
                        updateProgressInfo(EasyProcessType.SplitByList, k, pdfFile.SplitCollection.Count, EasyPDFStatusMessage.ErrorOccured);
                    }
                    catch { }
                    throw;
                }
            }

            // Also reached after a cancellation break, so a Completed report follows the Cancelled
            // one.
            updateProgressInfo(EasyProcessType.SplitByList, pdfFile.SplitCollection.Count, pdfFile.SplitCollection.Count, EasyPDFStatusMessage.Completed);
            return rv;
        }


        /// <summary>
        /// Writes a copy of the file in which each page is drawn on top of the first page of the
        /// background PDF, both at the given offset, with link annotations copied over. Returns
        /// without writing anything when the file cannot be loaded or the background file is
        /// missing.
        /// </summary>
        internal void SetPDFBackground(string destPath, PDFfile origPDF, string backgroundPDFPath, float margintop = 0, float marginleft = 0)
        {
            if (!origPDF.LoadPDF() || backgroundPDFPath == null || !File.Exists(backgroundPDFPath)) return;

            PdfDocument tmpDoc = new PdfDocument();
            // Zero margins place the templates at the page origin plus only the given offset.
            tmpDoc.PageSettings.Margins.All = 0;

            PDFfile bPDF = new PDFfile(backgroundPDFPath);
            bPDF.LoadPDF();
            PdfTemplate template = bPDF.ldoc.Pages[0].CreateTemplate();
            PointF p1 = new PointF(marginleft, margintop);
            for (int i = 0; i < origPDF.PageCount; i++)
            {
                PdfTemplate pageTemplate = origPDF.ldoc.Pages[i].CreateTemplate();
                PdfPage pg1 = tmpDoc.Pages.Add();
                // The background is drawn first so the page content lies above it.
                pg1.Graphics.DrawPdfTemplate(template, p1);
                pg1.Graphics.DrawPdfTemplate(pageTemplate, p1);
                // Drawing a template copies content only, so links are rebuilt on the new page
                // separately.
                copyAnnotations(origPDF.ldoc.Pages[i] as PdfLoadedPage, pg1);


            }

            tmpDoc.Save(destPath);
            tmpDoc.Close(true);
            origPDF.Close();
            bPDF.Close();
        }

        /// <summary>
        /// Recreates web-link and URI annotations of the source page as URI annotations with the
        /// same bounds, border and colours. Other annotation types are skipped, and any error ends
        /// copying quietly, keeping the links added so far.
        /// </summary>
        internal void copyAnnotations(PdfLoadedPage srcPage, PdfPage destPage)
        {
            if (srcPage == null || destPage == null) return;
            try
            {
                foreach (PdfLoadedAnnotation la in srcPage.Annotations)
                {
                    if (la is PdfLoadedTextWebLinkAnnotation)
                    {

                        var tweb = la as PdfLoadedTextWebLinkAnnotation;
                        PdfUriAnnotation annotation = new PdfUriAnnotation(tweb.Bounds, tweb.Url);
                        annotation.Border = tweb.Border;
                        annotation.Color = tweb.Color;
                        annotation.InnerColor = tweb.InnerColor;
                        destPage.Annotations.Add(annotation);
                    }
                    else if (la is PdfLoadedUriAnnotation)
                    {
                        var tweb = la as PdfLoadedUriAnnotation;
                        PdfUriAnnotation annotation = new PdfUriAnnotation(tweb.Bounds, tweb.Uri);
                        annotation.Border = tweb.Border;
                        annotation.Color = tweb.Color;
                        annotation.InnerColor = tweb.InnerColor;
                        destPage.Annotations.Add(annotation);
                    }
                }
            }
            catch
            {

            }
        }
    }
}
