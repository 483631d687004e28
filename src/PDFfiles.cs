/*
 * Holds a WPF-bindable, observable list of PDFfile items and merges them into one PDF file. Merge
 * hands the work to the static delegateMergeFunction when one is set, and then only copies
 * attachments into its output. Otherwise it builds a Syncfusion PdfDocument itself: it appends
 * whole files or imports page ranges, pads with blank pages for double-sided printing, adds
 * filename bookmarks and saves. Progress is recorded in a private EasyPDFStatus whose reports are
 * relayed out through this class's ProgressUpdate event. Cancellation is polled through
 * delegateCancelPending. Each constructor registers the collection lock with WPF binding, and
 * Dispose releases it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;

namespace EasyPDF
{
    public class PDFfiles : ObservableCollection<PDFfile>, IDisposable
    {
        /// <summary>
        /// Used only by the built-in double-sided merge. When false, a blank page is added whenever
        /// the merged page count is odd, so each file starts on an odd (right-hand) page. When
        /// true, the page is added when the count is even.
        /// </summary>
        public bool PreferNewDocsOnLeftSide { get; set; } = false;

        /// <summary>
        /// Checked only by the built-in merge path, after all files are added. A blank page is
        /// appended when the total page count is odd.
        /// </summary>
        public bool EnsureEvenNumberOfPages { get; set; } = false;

        /// <summary>
        /// Lock object registered with BindingOperations so WPF views can read the collection from
        /// other threads. SortByFilename holds it while it rebuilds the list.
        /// </summary>
        private object _bindinglock;

        // Delegates for cooperation with other processes
        public delegate bool DelegateCancellationPending();
        /// <summary>
        /// Polled through cancelPending. When it is null, the merge is never treated as cancelled.
        /// </summary>
        public DelegateCancellationPending delegateCancelPending;
        public delegate void DelegateMergeFunction(PDFfiles srcFiles, string dstFilePath, bool doubleSided = false, bool importBookmarks = true, bool insertFilenamesAsNewBookmarks = false, bool flattenAnnotations = false);
        /// <summary>
        /// Static, so one function serves every instance. When it is set, Merge uses it in place of
        /// the built-in Syncfusion merge and afterwards only adds the source attachments to the
        /// file it wrote.
        /// </summary>
        public static DelegateMergeFunction delegateMergeFunction;

        /// <summary>
        /// Collects progress for all merge steps. Its reports reach listeners only through the
        /// relay wired in _initialiseEventHandlers.
        /// </summary>
        private EasyPDFStatus ProgressStatus = new EasyPDFStatus();

         
        public PDFfiles() : base()
        {
            _initialisebindinglock();
            _initialiseEventHandlers();
        }

        

        public PDFfiles(IEnumerable<PDFfile> collection) : base(collection)
        { 
            _initialisebindinglock();
            _initialiseEventHandlers();
        }

        public PDFfiles(List<PDFfile> list) : base(list)
        {
            _initialisebindinglock();
            _initialiseEventHandlers();
        }

        /// <summary>
        /// Forwards every report from the private status object to this collection's public
        /// ProgressUpdate event.
        /// </summary>
        private void _initialiseEventHandlers()
        { 
            ProgressStatus.ProgressUpdate += ProgressStatus_ProgressUpdate;
        }

        private void _initialisebindinglock()
        {
            if (_bindinglock is null)
                _bindinglock = new object();
            BindingOperations.EnableCollectionSynchronization(this, _bindinglock);
        }

        // Event handler for delegating
        public event Reporting.EasyProgressEvent ProgressUpdate;

        private void ProgressStatus_ProgressUpdate(Reporting.EasyProgressReport progressReport)
        {
            ProgressUpdate?.Invoke(progressReport);
        }

        /// <summary>
        /// Stores the new status on ProgressStatus and submits a report right away only if asked
        /// to, or if the status object isn't in periodic mode. Merge's calls all pass immediately
        /// as false, so SubmitPeriodic decides when their reports go out.
        /// </summary>
        private void updateProgressInfo(Reporting.EasyProcessType processType, int completed, int total, EasyPDFStatusMessage statusMessage, string extraMessage = "", bool immediately = false)
        {
            ProgressStatus.UpdateProcesStatus(processType, completed, total, statusMessage, extraMessage: extraMessage);
            if (immediately || !ProgressStatus.SubmitPeriodic)
                ProgressStatus.SubmitProgressReport();
        }


        private bool cancelPending()
        {
            if (delegateCancelPending != null && delegateCancelPending())
                return true;
            else
                return false;
        }

        /// <summary>
        /// Turns Syncfusion's fractional save progress into a count. For example, Total 200 with
        /// Progress 0.25 is reported as 50 of 200.
        /// </summary>
        private void SaveProgress(object sender, Syncfusion.Pdf.ProgressEventArgs arguments)
        {
            updateProgressInfo(Reporting.EasyProcessType.MergeFiles, (int)(arguments.Total * arguments.Progress), arguments.Total, EasyPDFStatusMessage.SavingFile);
        }

        

        /// <summary>
        /// Returns the path written. It returns an empty string when the collection is empty, and a
        /// unique temp .pdf path is used when no destination is given. Errors are reported through
        /// CommunicationService and then rethrown.
        /// </summary>
        public string Merge(string dstfilename = null, bool doubleSided = false, bool importBookmarks = true, bool addNamesAsBookmarks = false, bool memoryOptimised = false, bool importAttachments = true, bool flattenAnnotations = false)
        {
            if (Count < 1) return "";
            if (dstfilename is null) dstfilename = Configuration.GetUniqTempFilename(".pdf");

            try
            {

                if(!(delegateMergeFunction is null))
                {
                    // Merge
                    delegateMergeFunction(this, dstfilename, doubleSided, importBookmarks, addNamesAsBookmarks, flattenAnnotations);

                    // copy attachments
                    try
                    {
                        // The delegate has already written the merged file, so it is reopened and
                        // each source's attachments are added to it.
                        if(importAttachments && !string.IsNullOrWhiteSpace(dstfilename) && System.IO.File.Exists(dstfilename))
                        {
                            using (Syncfusion.Pdf.Parsing.PdfLoadedDocument ldoc = new Syncfusion.Pdf.Parsing.PdfLoadedDocument(dstfilename))
                            {
                                bool updatePDF = false;
                                foreach (PDFfile file in this)
                                {
                                    file.LoadPDF();
                                    if(file.HasAttachments)
                                    {
                                        // Creates the attachment collection before the first add
                                        // when the merged file has none.
                                        if (ldoc.Attachments is null)
                                            ldoc.CreateAttachment();
                                        foreach (Syncfusion.Pdf.Interactive.PdfAttachment attachment in file.ldoc.Attachments)
                                        {
                                            bool FilenameInUse = false;
                                            foreach (Syncfusion.Pdf.Interactive.PdfAttachment destAttachment in ldoc.Attachments)
                                                if (destAttachment.FileName == attachment.FileName)
                                                {
                                                    FilenameInUse = true;
                                                    break;
                                                }
                                            // Finds a free name by numbering. For example, if
                                            // "data.csv" is taken, "data (1).csv" is tried, then
                                            // "data (2).csv", until no existing attachment has
                                            // that name. The source attachment object itself is
                                            // renamed before it is added.
                                            if (FilenameInUse)
                                            {
                                                // rename the attachment
                                                string origFilename = attachment.FileName;
                                                string ext = System.IO.Path.GetExtension(origFilename);
                                                string filenameNoExt = System.IO.Path.GetFileNameWithoutExtension(origFilename);
                                                int i = 1;
                                                while (true)
                                                {
                                                    string newFilename = filenameNoExt + " (" + i.ToString() + ")" + ext;
                                                    bool BeingUsed = false;
                                                    foreach (Syncfusion.Pdf.Interactive.PdfAttachment destAttachment in ldoc.Attachments)
                                                        if (destAttachment.FileName == newFilename)
                                                        {
                                                            BeingUsed = true;
                                                            break;
                                                        }
                                                    if (!BeingUsed)
                                                    {
                                                        attachment.FileName = newFilename;
                                                        break;
                                                    }
                                                    i++;
                                                }
                                            }
                                            ldoc.Attachments.Add(attachment);
                                            updatePDF = true;
                                        }
                                    }
                                }
                                // Saves the merged file only when at least one attachment was
                                // added.
                                if(updatePDF)
                                {
                                    ldoc.Save();
                                }
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        // A failure while copying attachments is reported but not thrown, so the
                        // merged file path is still returned.
                        CommunicationService.submitErrorReport(ex);
                    }

                    return dstfilename;
                }
            }
            catch (Exception ex)
            {
                CommunicationService.submitErrorReport(ex);
                throw;
            }

            // Files this method loads itself are disposed after saving (or after a failure) when
            // optimisation is off, or right after being added when it is on. Files the caller had
            // already loaded stay open.
            List<PDFfile> clearUpPDF = new List<PDFfile>();
            // Built-in merge, reached only when no merge delegate is set.
            try { 
                using (Syncfusion.Pdf.PdfDocument doc = new Syncfusion.Pdf.PdfDocument())
                {
                    // Memory optimization is forced in 32-bit processes even when memoryOptimised
                    // is false. The same rule is applied to each source document further down.
                    if (memoryOptimised || !Environment.Is64BitProcess)
                        doc.EnableMemoryOptimization = true;

                    EasyBookmarks FilenameBookmarks = null;
 
                    for (int i = 0; i < this.Count; i++)
                    {
                        PDFfile file = this[i];
                        if (!(file is null))
                        {
                            // OwnFile marks a file that this method loaded itself, as opposed to
                            // one the caller had already opened.
                            bool OwnFile = false;
                            // Cancellation is checked before each file. Breaking out keeps the
                            // pages added so far, but the save further down also checks
                            // cancelPending and is skipped while it still returns true.
                            if (cancelPending())
                            {
                                updateProgressInfo(Reporting.EasyProcessType.MergeFiles, i, Count, EasyPDFStatusMessage.Cancelled, "", false);
                                break;
                            }
                            if(file.ldoc is null)
                            {
                                file.LoadPDF();
                                OwnFile = true;
                                if(!doc.EnableMemoryOptimization)
                                    clearUpPDF.Add(file);
                            }
                            if (memoryOptimised || !Environment.Is64BitProcess)
                                file.ldoc.EnableMemoryOptimization = true;
                            updateProgressInfo(Reporting.EasyProcessType.MergeFiles, i, Count, EasyPDFStatusMessage.Merging, file.OriginalFileName, false);

                            // Signature fields in the source are flattened and their signatures
                            // removed before its pages are copied into the merged document.
                            if (file.ldoc.Form != null && file.ldoc.Form.Fields != null && file.ldoc.Form.Fields.Count > 0)
                            {
                                foreach (var objField in file.ldoc.Form.Fields)
                                {
                                    if (objField is Syncfusion.Pdf.Parsing.PdfLoadedSignatureField)
                                    {
                                        var field = objField as Syncfusion.Pdf.Parsing.PdfLoadedSignatureField;
                                        field.Flatten = true;
                                        field.Signature = null;
                                    }
                                }
                            }

                            int m_origPageCount, m_newPageCount;

                            // Check if we should add a blank page
                            m_origPageCount = doc.Pages.Count;
                            // Example with PreferNewDocsOnLeftSide false: the merged document has
                            // 3 pages, 3 % 2 is 1, so a blank page 4 is added and this file starts
                            // on page 5. m_origPageCount is raised to match, so the filename
                            // bookmark points past the blank page.
                            if (doubleSided &&  m_origPageCount > 0) // we do not check for word doc here, since it is always converted, thus having more than 1 page
                                if (m_origPageCount % 2 == (PreferNewDocsOnLeftSide == false ? 1 :0))
                                {
                                    doc.Pages.Add(); // add blank page...
                                    m_origPageCount++;
                                }

                            // Append uses more memory, but preserves more Acroforms
                            if (file.PageList is null || $"1-{ file.PageCount }" == file.PageList || file.PageCount == 1 || file.PageList.Trim().Length == 0)
                            {
                                doc.Append(file.ldoc);
                                file.StatusString = "Good";
                            }
                            else
                            {
                                int importedPages = 0;
                                // Each range is converted from 1-based to zero-based, with the
                                // start clamped at 0 and the end clamped to the last page. For
                                // example, "3-7" on a 5-page file gives 2..4, which imports pages
                                // 3 to 5.
                                foreach(Range pageRange in file.PagelistToList(file.PageList))
                                {
                                    int startPage = pageRange.Start - 1;
                                    int endPage = pageRange.End - 1;
                                    if (startPage < 1) startPage = 0;
                                    if (endPage > pageRange.End - 1) endPage = pageRange.End - 1;
                                    if (endPage >= file.PageCount)
                                        endPage = file.PageCount - 1; // seems page numbering starts at zero
                                    doc.ImportPageRange(file.ldoc, startPage, endPage, importBookmarks); // note page numbering starts at zero
                                    importedPages += endPage - startPage + 1;
                                    file.StatusString = "Good";
                                }
                            }


                            // A filename bookmark is recorded only if this file added pages. It
                            // points to the first page the file added: if the merged document had
                            // 4 pages before this file, Page is 5.
                            m_newPageCount = doc.Pages.Count;
                            if(addNamesAsBookmarks && m_origPageCount < m_newPageCount && file.OriginalFileName.Trim().Length > 0)
                            {
                                if (FilenameBookmarks is null)
                                    FilenameBookmarks = new EasyBookmarks();
                                EasyBookmark easyBookmark = new EasyBookmark
                                {
                                    BookmarkType = EasyBookmarkType.Document,
                                    Title = file.OriginalFileName.Trim(),
                                    Page = m_origPageCount + 1
                                };
                                FilenameBookmarks.Add(easyBookmark);
                            }

                            // With memory optimization on, files loaded here are disposed as soon
                            // as their pages are added and are never put in clearUpPDF.
                            if(OwnFile && doc.EnableMemoryOptimization)
                            {
                                file.Dispose();
                            }
                        }
                    }

                    // Eensure number of pages is an even number - since doublesided has issues
                    if (EnsureEvenNumberOfPages)
                        if (doc.Pages.Count % 2 == 1)
                            doc.Pages.Add(); // add blank page...



                    // Count is at least 1 here because Merge returned early on an empty
                    // collection. The final merge report names the last item.
                    updateProgressInfo(Reporting.EasyProcessType.MergeFiles, Count, Count, EasyPDFStatusMessage.Merging, Items[Count - 1].OriginalFileName, false);

                    // Forces a collection only when managed memory use is above about 1.2 GB.
                    if (GC.GetTotalMemory(false) > 1200000000)  // 1.2 GB
                        GC.Collect();

                    // Write the output PDF
                    if (doc.Pages.Count > 0 && !cancelPending())
                    {
                        if (dstfilename is null)
                            dstfilename = Configuration.GetUniqTempFilename(".pdf");

                        // Removes any bookmarks that came in with the copied pages. Filename
                        // bookmarks are added afterwards, so they can still appear when
                        // importBookmarks is false.
                        if (!importBookmarks)
                            doc.Bookmarks.Clear();

                        // Add filename bookmarks
                        if (addNamesAsBookmarks && !(FilenameBookmarks is null) && FilenameBookmarks.Count > 0)
                        {
                            for (int index = 0; index < FilenameBookmarks.Count; index++)
                            {
                                // Only bookmarks whose 1-based page lies within the merged
                                // document are added. Page - 1 gives the zero-based page index.
                                if (FilenameBookmarks[index]?.Page > 0 && FilenameBookmarks[index]?.Page <= doc.Pages.Count)
                                {
                                    Syncfusion.Pdf.Interactive.PdfBookmark newBookmark = doc.Bookmarks.Add(FilenameBookmarks[index].Title);
                                    newBookmark.Destination = new Syncfusion.Pdf.Interactive.PdfDestination(doc.Pages[FilenameBookmarks[index].Page-1]);
                                }
                            }
                            // UseOutlines makes viewers open with the bookmark panel showing.
                            doc.ViewerPreferences.PageMode = Syncfusion.Pdf.PdfPageMode.UseOutlines;
                        }

                        // Remove attachments
                        try
                        {
                            // Errors while removing attachments or flattening annotations are
                            // ignored, so the save still goes ahead.
                            if (!importAttachments)
                                doc.Attachments?.Clear();
                        }
                        catch (Exception)
                        {
                        }

                        // Flatten annotations
                        try
                        {
                            if (flattenAnnotations)
                                foreach (Syncfusion.Pdf.PdfPage page in doc.Pages)
                                    page.Annotations.Flatten = true;
                        }
                        catch (Exception)
                        {
                        }

                        updateProgressInfo(Reporting.EasyProcessType.MergeFiles, Count, Count, EasyPDFStatusMessage.SavingFile, immediately: false);

                        // Save the merged PDF to the destination file
                        doc.ViewerPreferences.FitWindow = true;
                        doc.ViewerPreferences.PageLayout = Syncfusion.Pdf.PdfPageLayout.SinglePage;
                        // Connects Syncfusion save progress to SaveProgress just before saving, so
                        // the save itself is reported.
                        doc.SaveProgress += new Syncfusion.Pdf.PdfDocumentBase.ProgressEventHandler(SaveProgress);
                        doc.Save(dstfilename);

                        updateProgressInfo(Reporting.EasyProcessType.MergeFiles, Count, Count, EasyPDFStatusMessage.Completed, immediately: false);
                    }
                    // Runs whether or not the file was saved. Files this method loaded while
                    // optimization was off are disposed after it.
                    doc.Close(true);

                    foreach (PDFfile file in clearUpPDF)
                        file.Dispose();
                    clearUpPDF.Clear();
                    FilenameBookmarks?.Clear();
                }
            }
            catch (Exception ex)
            {
                // On failure the files loaded here are disposed first. Any error from the
                // reporting call is swallowed so that the original exception is the one rethrown.
                foreach (PDFfile file in clearUpPDF)
                    file.Dispose();
                try
                {
                    CommunicationService.submitErrorReport(ex);
                }
                catch { }
                throw;
            }
            // Runs only after a successful built-in merge, because the delegate path returned
            // earlier.
            GC.Collect();
            return dstfilename;
        }

        // NOTE: This would normally not be what I would do, but in order for large sets of PDFs not to call multiple times to the UI, I update the underlying collection first, and update the observablecollection afterwards
        public void SortByFilename(bool asc = true)
        {
            // The sorted order is copied into a separate collection before Clear, because OrderBy
            // is lazy and would otherwise read the collection after it has been emptied. Names are
            // compared with NaturalSortStringComparer, ascending when asc is true.
            if (Count < 1) return;

            IComparer<string> comparer = new Helpers.NaturalSortStringComparer(asc);

            var list = new ObservableCollection<PDFfile>(this.OrderBy(file => file.OriginalFileName, comparer));

            // Clear and the Adds run under the same lock registered for WPF binding, so bound
            // views on other threads don't read the list while it is half rebuilt.
            lock (_bindinglock)
            {
                Clear();
                for (int i = 0; i < list.Count; i++)
                    Add(list[i]);
            }

            list.Clear();
        }

        /// <summary>
        /// Returns the first file whose name or full path matches, ignoring case through ToLower on
        /// both sides. It returns null for a null needle, an empty collection or no match.
        /// </summary>
        public PDFfile FindByFilename(string needleFilename)
        {
            if (needleFilename is null) return null;
            needleFilename = needleFilename.ToLower();
            if (Count < 1 || needleFilename is null)
                return null;
            foreach (PDFfile file in this)
            {
                if (file.OriginalFileName.ToLower() == needleFilename || file.OriginalFullPathName.ToLower() == needleFilename)
                    return file;
            }
            return null;
        }

        public List<String> GetListOfFilenames()
        {
            List<string> filenames = new List<string>();
            foreach (PDFfile file in this)
            {
                // A file whose name can't be read is left out instead of stopping the list.
                try { 
                    filenames.Add(file.OriginalFileName);
                }
                catch{}
            }
            return filenames;
        }

        /// <summary>
        /// Disposes every file but leaves them in the collection. Dispose clears the collection
        /// afterwards.
        /// </summary>
        public void DisposeAll()
        {
            foreach (PDFfile file in this)
                file.Dispose();
        }

        /// <summary>
        /// Calls Close on each file and keeps them in the collection.
        /// </summary>
        public void CloseAll()
        {
            foreach (PDFfile file in this)
                file.Close();
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// When disposing is false nothing is done. Otherwise every file is disposed, the
        /// collection emptied and WPF synchronization turned off, and an error from that last step
        /// is ignored.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeAll();

                this.Clear();
                
                // unbind
                try
                {
                    BindingOperations.DisableCollectionSynchronization(this);
                }
                catch { }

                GC.SuppressFinalize(this);
            }
        }
        #endregion
    }

}
