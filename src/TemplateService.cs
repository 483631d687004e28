/*
 * Fetches the template pages firstpage to lastpage from CommunicationService in chunks and serves
 * single pages from them. The constructor splits the range into chunks of nbOfPagesPerFile pages
 * and queues one download job per chunk on a four-thread queue. Each job loads its file as a
 * PdfLoadedDocument, stores it by chunk index under _additemlock, and then sets that chunk's
 * ManualResetEventSlim. GetPage maps a page number to a chunk and an offset, and it waits on that
 * chunk's event until the document is there or the wait times out. Dispose closes the loaded
 * documents and deletes the downloaded files.
 */
using EasyPDF.Helpers;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Parsing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace EasyPDF
{
    internal class TemplateService : IDisposable
    {
        /// <summary>
        /// Pages per chunk, taken from the MaxPagesPerRequest setting.
        /// </summary>
        int nbOfPagesPerFile;
        /// <summary>
        /// Maps a chunk index to its loaded document. The download jobs write it and GetPage reads
        /// it, each under _additemlock.
        /// </summary>
        private Dictionary<int, PdfLoadedDocument> TemplateSourceFiles;
        private Dictionary<int, string> filePaths;
        private List<Task> downloadTasks;
        /// <summary>
        /// Holds one event per chunk, at the same index as the chunk, and the event is set when
        /// that chunk's job finishes.
        /// </summary>
        private List<System.Threading.ManualResetEventSlim> manualResetEventSlims;
        private MultiThreadQueue multiThreadQueue;


        object _additemlock = new object();

        int firstpage;
        int lastpage;
        internal string templateName;
        CommunicationService service;

        internal TemplateService(int first, int last)
        {
            TemplateSourceFiles = new Dictionary<int, PdfLoadedDocument>();
            filePaths = new Dictionary<int, string>();
            downloadTasks = new List<Task>();
            manualResetEventSlims = new List<System.Threading.ManualResetEventSlim>();

            if (int.TryParse(Configuration.Instance.getConfiguration("MaxPagesPerRequest"), out nbOfPagesPerFile))
            {
                // Sets a floor of 10 pages per chunk, so a configured 3 becomes 10. A missing or
                // non-numeric setting gives 700.
                nbOfPagesPerFile = Math.Max(10, nbOfPagesPerFile);
            }
            else
            {
                nbOfPagesPerFile = 700;
            }
            firstpage = first;
            lastpage = last;
            service = new CommunicationService();


            multiThreadQueue = new MultiThreadQueue(4, System.Threading.ThreadPriority.Normal);

            // The number of chunks comes from integer division. With first 1, last 1500 and 700
            // pages per chunk, i runs over 0, 1 and 2, so the chunks start at pages 1, 701 and
            // 1401 and hold 700, 700 and 100 pages.
            for (int i = 0; (i) <= (last - first + 1) / nbOfPagesPerFile; i++)
            {
                int numberOfPages;
                int pageNumberStart = nbOfPagesPerFile * (i) + firstpage;
                if (pageNumberStart + nbOfPagesPerFile > last)
                {
                    numberOfPages = (last - pageNumberStart + 1);
                }
                else
                {
                    numberOfPages = nbOfPagesPerFile;
                }
                manualResetEventSlims.Add(new System.Threading.ManualResetEventSlim(false));
                // Copies i into a local so that each lambda uses its own chunk index and not the
                // loop variable's final value.
                var jobi = i;
                Action job = new Action(() =>
                {
                    manualResetEventSlims[jobi].Reset();
                    // Waits at most 200 seconds for the download. The event below is set whether
                    // the download finished or not, so waiting readers are released either way.
                    DownloadTask(jobi, pageNumberStart, numberOfPages).Wait(200000);
                    manualResetEventSlims[jobi].Set();
                });
                multiThreadQueue.Enqueue(job);
            }
            multiThreadQueue.Stop();

        }

        internal PdfTemplate GetTemplate(int pagenumber)
        {
            if ((TemplateSourceFiles == null || pagenumber < firstpage) || pagenumber > lastpage)
            {
                return null;
            }
            else
            {
                return GetPage(pagenumber)?.CreateTemplate();
            }
        }

        internal PdfPageBase GetPage(int pagenumber)
        {
            if ((TemplateSourceFiles == null || pagenumber < firstpage) || pagenumber > lastpage)
            {
                return null;
            }
            // With firstpage 1 and 700 pages per chunk, page 702 gives chunk 1 and offset 1, which
            // is the second page of the second file.
            int fileindex = (pagenumber - firstpage) / nbOfPagesPerFile;
            int indexInFile = ((pagenumber - firstpage) % nbOfPagesPerFile);
            // The dictionary is read under the lock the download jobs fill it under, but the wait
            // is outside it, so that the job can add its document.
            bool loaded;
            lock (_additemlock)
                loaded = TemplateSourceFiles.ContainsKey(fileindex) && TemplateSourceFiles[fileindex] != null;
            if (!loaded)
            {
                // Waits at most 120 seconds. After a timeout, the check below finds no document
                // and the method returns null.
                manualResetEventSlims[fileindex].Wait(120000);
            }
            lock (_additemlock)
            {
                if (TemplateSourceFiles.ContainsKey(fileindex) && TemplateSourceFiles[fileindex] != null && TemplateSourceFiles[fileindex].Pages.Count > indexInFile)
                {
                    return TemplateSourceFiles[fileindex].Pages[indexInFile];
                }
            }
            return null;
        }

        private async Task DownloadTask(int whichListItem, int pagenumberstart, int numberofpages)
        {
            ServiceContract tempscontent = new ServiceContract();
            tempscontent.PageNumberStart = pagenumberstart;
            tempscontent.NumberOfPages = numberofpages;
            tempscontent.Template = templateName;
            string downloadedfilename = null;
            PdfLoadedDocument ldoctmp=null;
            // Makes up to three attempts and stops at the first file that exists and loads. If an
            // attempt throws, its file is deleted so that the next attempt starts again.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    downloadedfilename = await service.GetNumbersAsync(tempscontent).ConfigureAwait(false);
                    if (downloadedfilename != null && File.Exists(downloadedfilename))
                    {
                        ldoctmp = new PdfLoadedDocument(downloadedfilename);
                        break;
                    }
                }
                catch
                {
                    if (downloadedfilename != null && File.Exists(downloadedfilename))
                    {
                        File.Delete(downloadedfilename);
                        downloadedfilename = null;
                    }
                    ldoctmp = null;
                }
            }
            if (downloadedfilename != null && ldoctmp != null)
            {
                lock (_additemlock)
                {
                    // Only the first path stored for a chunk is kept.
                    if (!filePaths.ContainsKey(whichListItem))
                    {
                        filePaths.Add(whichListItem, downloadedfilename);
                    }

                    // The document is added only if its file is still on disk, so GetPage never
                    // gets a document whose file is missing.
                    if (!TemplateSourceFiles.ContainsKey(whichListItem) && File.Exists(filePaths[whichListItem]))
                    {
                        TemplateSourceFiles.Add(whichListItem, ldoctmp);
                    }
                }
            }
        }



        #region IDisposable Support
          /// <summary>
          /// Set after the first Dispose, so later calls do nothing.
          /// </summary>
          private bool disposedValue;
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    try
                    {
                        multiThreadQueue.EmptyAndStop();
                        foreach (var item in TemplateSourceFiles)
                        {
                            if (item.Value != null)
                            {
                                // Closes each document before the files are deleted below.
                                item.Value.Close(true);
                            }
                        }
                        TemplateSourceFiles.Clear();
                        foreach (var item in filePaths)
                        {
                            // Each deletion has its own try block, so a file that cannot be
                            // removed does not stop the others.
                            try
                            {
                                if (File.Exists(item.Value))
                                {
                                    File.Delete(item.Value);
                                }
                            }
                            catch
                            { }
                        }
                        filePaths.Clear();
                        foreach (var t in downloadTasks)
                        {
                            t.Dispose();
                        }
                        downloadTasks.Clear();
                    }
                    catch
                    { }
                }

                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
