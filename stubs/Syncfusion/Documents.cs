// Stands in for Syncfusion's PDF library (Syncfusion.Pdf.Base): documents loaded or new, saving and compression, done with PDFsharp.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using Syncfusion.Pdf.Interactive;
using PS = PdfSharp.Pdf;

namespace Syncfusion
{
    public partial class PdfBaseAssembly { }
}

namespace Syncfusion.Pdf
{
    public partial class ProgressEventArgs : EventArgs
    {
        internal ProgressEventArgs(int total, float progress) { Total = total; Progress = progress; }
        public int Total { get; }
        public float Progress { get; }
    }

    /// <summary>
    /// Holds the PDFsharp document. PDFsharp saves a document only once, so saving serialises it to
    /// bytes and the document is opened again from them when next used; page objects stay the same.
    /// </summary>
    public abstract partial class PdfDocumentBase : IDisposable
    {
        public delegate void ProgressEventHandler(object sender, ProgressEventArgs arguments);
        public event ProgressEventHandler SaveProgress;

        internal readonly object Sync = new object();
        internal readonly List<PdfPageBase> PageList = new List<PdfPageBase>();
        internal PdfAttachmentCollection attachments;
        PS.PdfDocument doc, importCopy;
        XPdfForm form;
        byte[] bytes;
        bool dirty = true;

        /// <summary>
        /// Only stored, and nothing here reads it, whereas Syncfusion uses it to lower memory use
        /// while pages are imported or documents merged.
        /// </summary>
        public bool EnableMemoryOptimization { get; set; }
        public PdfCompressionOptions CompressionOptions { get; set; }
        public PdfCompressionLevel Compression { get; set; }

        internal PS.PdfDocument Doc
        {
            get
            {
                lock (Sync)
                {
                    if (doc == null && bytes != null)
                    {
                        doc = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify);
                        for (int i = 0; i < PageList.Count; i++) PageList[i].page = doc.Pages[i];
                    }
                    return doc;
                }
            }
            set { doc = value; }
        }

        internal void Open(byte[] data)
        {
            bytes = data;
            dirty = false;
            for (int i = 0; i < Doc.PageCount; i++) PageList.Add(new PdfLoadedPage(this, Doc.Pages[i]));
        }

        /// <summary>Every change goes through here: serialised while PdfDocument.EnableThreadSafe is on.</summary>
        internal void Change(Action change)
        {
            if (PdfDocument.EnableThreadSafe) lock (Sync) { change(); dirty = true; }
            else { change(); dirty = true; }
        }

        void Serialise()
        {
            lock (Sync)
            {
                var d = Doc;
                if (attachments != null) attachments.WriteTo(d);
                // Only Best changes the output; Normal or no level leaves PDFsharp's default Flate
                // mode, whereas each Syncfusion level sets its own compression strength.
                if (Compression == PdfCompressionLevel.Best) d.Options.FlateEncodeMode = PS.PdfFlateEncodeMode.BestCompression;
                if (CompressionOptions != null) Compress(d, CompressionOptions);
                var ms = new MemoryStream();
                d.Save(ms, false);
                bytes = ms.ToArray();
                doc = null;
                importCopy = null;
                form = null;
                dirty = false;
            }
        }

        /// <summary>Flate-compresses the page content streams and the images that are stored unfiltered.</summary>
        static void Compress(PS.PdfDocument d, PdfCompressionOptions options)
        {
            foreach (var page in d.Pages)
            {
                if (options.OptimizePageContents)
                    foreach (PS.Advanced.PdfContent c in page.Contents) if (!c.Stream.IsFiltered()) c.Stream.Zip();
                var xobjects = options.CompressImages ? page.Resources.Elements.GetDictionary("/XObject") : null;
                foreach (var key in xobjects?.Elements.Keys ?? new string[0])
                    if (xobjects.Elements.GetDictionary(key) is PS.PdfDictionary x && x.Elements.GetName("/Subtype") == "/Image" && x.Stream != null && !x.Stream.IsFiltered()) x.Stream.Zip();
            }
        }

        /// <summary>The document as it is now, opened for importing its pages elsewhere.</summary>
        internal PS.PdfDocument ImportCopy()
        {
            lock (Sync)
            {
                if (dirty) Serialise();
                return importCopy ?? (importCopy = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import));
            }
        }

        /// <summary>The document as it is now, as a form for drawing its pages onto other pages.</summary>
        internal XPdfForm AsForm()
        {
            lock (Sync)
            {
                if (dirty) Serialise();
                return form ?? (form = XPdfForm.FromStream(new MemoryStream(bytes)));
            }
        }

        public void Save(string file)
        {
            lock (Sync)
            {
                // Progress is reported only twice, at 0 and at 1, whereas Syncfusion raises this
                // event repeatedly while the pages are written.
                SaveProgress?.Invoke(this, new ProgressEventArgs(PageList.Count, 0f));
                Serialise();
                File.WriteAllBytes(file, bytes);
                SaveProgress?.Invoke(this, new ProgressEventArgs(PageList.Count, 1f));
            }
        }

        /// <summary>
        /// completely is ignored and both values drop the same state, unlike Syncfusion, where only
        /// Close(true) disposes the document completely.
        /// </summary>
        public void Close(bool completely)
        {
            lock (Sync)
            {
                doc = importCopy = null;
                form = null;
                bytes = null;
                PageList.Clear();
                attachments = null;
            }
        }

        public void Dispose() => Close(true);
    }

    public partial class PdfDocument : PdfDocumentBase
    {
        public PdfDocument()
        {
            Doc = new PS.PdfDocument();
            Pages = new PdfDocumentPageCollection(this);
            Bookmarks = new PdfBookmarkBase(this);
            ViewerPreferences = new PdfViewerPreferences(this);
            attachments = new PdfAttachmentCollection();
        }

        public static bool EnableThreadSafe { get; set; }
        public PdfPageSettings PageSettings { get; } = new PdfPageSettings();
        public PdfSectionCollection Sections { get; } = new PdfSectionCollection();
        public PdfDocumentPageCollection Pages { get; }
        public PdfBookmarkBase Bookmarks { get; }
        public PdfViewerPreferences ViewerPreferences { get; }
        public PdfAttachmentCollection Attachments => attachments;
        readonly HashSet<PdfDocumentBase> attachmentsFrom = new HashSet<PdfDocumentBase>();

        public void ImportPageRange(Parsing.PdfLoadedDocument ldoc, int startIndex, int endIndex) => ImportPageRange(ldoc, startIndex, endIndex, true);

        /// <summary>
        /// Imports the pages and, when asked, the source's bookmarks that point into them. The
        /// source's attachments come along once per source document.
        /// </summary>
        public void ImportPageRange(Parsing.PdfLoadedDocument ldoc, int startIndex, int endIndex, bool importBookmarks)
        {
            Change(() =>
            {
                var src = ldoc.ImportCopy();
                var map = new Dictionary<PS.PdfPage, PS.PdfPage>();
                for (int i = startIndex; i <= endIndex; i++)
                {
                    var p = Doc.AddPage(src.Pages[i]);
                    map[src.Pages[i]] = p;
                    PageList.Add(new PdfPage(this, p));
                }
                if (importBookmarks) CopyOutlines(src.Outlines, Doc.Outlines, map);
                if (ldoc.attachments != null && attachmentsFrom.Add(ldoc))
                    foreach (PdfAttachment a in ldoc.attachments) attachments.Add(new PdfAttachment(a.FileName, a.Data));
            });
        }

        static void CopyOutlines(PS.PdfOutlineCollection from, PS.PdfOutlineCollection to, Dictionary<PS.PdfPage, PS.PdfPage> map)
        {
            foreach (var o in from)
            {
                if (o.DestinationPage != null && map.TryGetValue(o.DestinationPage, out var page))
                    CopyOutlines(o.Outlines, to.Add(o.Title, page).Outlines, map);
                else
                    CopyOutlines(o.Outlines, to, map);
            }
        }

        public void Append(Parsing.PdfLoadedDocument ldoc) => ImportPageRange(ldoc, 0, ldoc.Pages.Count - 1, true);
    }

    public partial class PdfDocumentPageCollection : IEnumerable<PdfPage>
    {
        readonly PdfDocument owner;
        internal PdfDocumentPageCollection(PdfDocument owner) { this.owner = owner; }
        public int Count => owner.PageList.Count;
        public PdfPage this[int index] => (PdfPage)owner.PageList[index];

        /// <summary>A blank page of PageSettings.Size; its graphics start inside the margins.</summary>
        public PdfPage Add()
        {
            PdfPage page = null;
            owner.Change(() =>
            {
                var p = owner.Doc.AddPage();
                p.Width = XUnit.FromPoint(owner.PageSettings.Size.Width);
                p.Height = XUnit.FromPoint(owner.PageSettings.Size.Height);
                page = new PdfPage(owner, p) { Origin = new PointF(owner.PageSettings.Margins.Left, owner.PageSettings.Margins.Top) };
                owner.PageList.Add(page);
            });
            return page;
        }

        public IEnumerator<PdfPage> GetEnumerator() { foreach (var p in owner.PageList.ToArray()) yield return (PdfPage)p; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class PdfPageSettings
    {
        public SizeF Size { get; set; } = PdfPageSize.A4;
        public PdfMargins Margins { get; } = new PdfMargins();
    }

    public partial class PdfMargins
    {
        public float Left { get; set; }
        public float Top { get; set; }
        /// <summary>
        /// Sets only Left and Top, the only margins this stub has, whereas Syncfusion's All sets
        /// all four sides.
        /// </summary>
        public float All { set { Left = Top = value; } }
    }

    public sealed partial class PdfPageSize
    {
        public static readonly SizeF A4 = new SizeF(595f, 842f);
    }

    public partial class PdfSection { }

    public partial class PdfSectionCollection
    {
        /// <summary>
        /// The new section is neither kept in the collection nor tied to the document, unlike
        /// Syncfusion, where an added section belongs to the document and holds its own pages.
        /// </summary>
        public PdfSection Add() => new PdfSection();
    }

    public partial class PdfViewerPreferences
    {
        readonly PdfDocument owner;
        internal PdfViewerPreferences(PdfDocument owner) { this.owner = owner; }
        public PdfPageMode PageMode { set { owner.Change(() => owner.Doc.PageMode = (PS.PdfPageMode)Enum.Parse(typeof(PS.PdfPageMode), value.ToString())); } }
        public PdfPageLayout PageLayout { set { owner.Change(() => owner.Doc.PageLayout = (PS.PdfPageLayout)Enum.Parse(typeof(PS.PdfPageLayout), value.ToString())); } }
        public bool FitWindow { set { owner.Change(() => owner.Doc.ViewerPreferences.FitWindow = value); } }
    }

    /// <summary>
    /// These enums have only the values used here, fewer than Syncfusion's, and the setters above
    /// map them by name onto PDFsharp's enums.
    /// </summary>
    public enum PdfPageMode { UseOutlines }
    public enum PdfPageLayout { SinglePage }

    public partial class PdfCompressionOptions
    {
        public bool OptimizePageContents { get; set; }
        /// <summary>
        /// Compress never reads this, so fonts are written unchanged, whereas Syncfusion's
        /// OptimizeFont optimises the embedded fonts.
        /// </summary>
        public bool OptimizeFont { get; set; }
        public bool CompressImages { get; set; }
    }

    public enum PdfCompressionLevel { Normal, Best }

    public abstract partial class PdfCollection : System.Collections.IEnumerable
    {
        public abstract System.Collections.IEnumerator GetEnumerator();
    }
}

namespace Syncfusion.Pdf.Parsing
{
    public partial class PdfLoadedDocument : PdfDocumentBase
    {
        readonly string path;

        /// <summary>Throws when the file is missing or is not a PDF that PDFsharp can open.</summary>
        public PdfLoadedDocument(string file)
        {
            path = file;
            Open(File.ReadAllBytes(file));
            Pages = new PdfLoadedPageCollection(this);
            attachments = PdfAttachmentCollection.Read(Doc);
        }

        public PdfLoadedPageCollection Pages { get; }
        public PdfFileStructure FileStructure { get; } = new PdfFileStructure();
        /// <summary>Null when the file has no attachments and CreateAttachment was not called.</summary>
        public PdfAttachmentCollection Attachments => attachments;
        public void CreateAttachment() { if (attachments == null) attachments = new PdfAttachmentCollection(); }
        public PdfLoadedForm Form => Doc.Internals.Catalog.Elements.GetDictionary("/AcroForm") is PS.PdfDictionary f ? new PdfLoadedForm(this, f) : null;
        public void Save() => Save(path);
    }

    public partial class PdfLoadedPageCollection : IEnumerable<PdfPageBase>
    {
        readonly PdfLoadedDocument owner;
        internal PdfLoadedPageCollection(PdfLoadedDocument owner) { this.owner = owner; }
        public int Count => owner.PageList.Count;
        public PdfPageBase this[int index] => owner.PageList[index];
        public void RemoveAt(int index) => owner.Change(() => { owner.Doc.Pages.RemoveAt(index); owner.PageList.RemoveAt(index); });
        public IEnumerator<PdfPageBase> GetEnumerator() => ((IEnumerable<PdfPageBase>)owner.PageList.ToArray()).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>PDFsharp always writes the whole file, so an incremental update is never made.</summary>
    public partial class PdfFileStructure
    {
        public bool IncrementalUpdate { get; set; }
    }
}
