// Stands in for Syncfusion's PDF library (Syncfusion.Pdf.Base): attachments, bookmarks, annotations and form fields, done with PDFsharp.
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using PdfSharp.Drawing;
using Syncfusion.Pdf.Graphics;
using PS = PdfSharp.Pdf;

namespace Syncfusion.Pdf.Graphics
{
    public partial struct PdfColor
    {
        internal double[] Values;
    }
}

namespace Syncfusion.Pdf.Interactive
{
    public partial class PdfAttachment
    {
        /// <summary>
        /// This constructor is internal, whereas the library's PdfAttachment(fileName, data)
        /// constructor is public, so code outside this assembly cannot create an attachment through
        /// it.
        /// </summary>
        internal PdfAttachment(string fileName, byte[] data) { FileName = fileName; Data = data; }
        public string FileName { get; set; }
        internal byte[] Data;
    }

    /// <summary>A document's embedded files (the /EmbeddedFiles name tree), written back when it is saved.</summary>
    public partial class PdfAttachmentCollection : IEnumerable<PdfAttachment>
    {
        readonly List<PdfAttachment> list = new List<PdfAttachment>();
        public int Count => list.Count;
        public void Add(PdfAttachment attachment) => list.Add(attachment);
        public void Clear() => list.Clear();
        public IEnumerator<PdfAttachment> GetEnumerator() => list.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal static PdfAttachmentCollection Read(PS.PdfDocument d)
        {
            var tree = d.Internals.Catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles");
            var c = new PdfAttachmentCollection();
            if (tree != null) c.Read(tree);
            return c.Count > 0 ? c : null;
        }

        void Read(PS.PdfDictionary node)
        {
            var kids = node.Elements.GetArray("/Kids");
            for (int i = 0; kids != null && i < kids.Elements.Count; i++) Read(kids.Elements.GetDictionary(i));
            var names = node.Elements.GetArray("/Names");
            for (int i = 1; names != null && i < names.Elements.Count; i += 2)
            {
                var spec = names.Elements.GetDictionary(i);
                var data = spec?.Elements.GetDictionary("/EF")?.Elements.GetDictionary("/F")?.Stream?.UnfilteredValue;
                string name = spec?.Elements.GetString("/UF");
                if (data != null) list.Add(new PdfAttachment(string.IsNullOrEmpty(name) ? spec.Elements.GetString("/F") : name, data));
            }
        }

        internal void WriteTo(PS.PdfDocument d)
        {
            var catalog = d.Internals.Catalog;
            var names = catalog.Elements.GetDictionary("/Names");
            if (list.Count == 0) { names?.Elements.Remove("/EmbeddedFiles"); return; }
            if (names == null) catalog.Elements["/Names"] = names = new PS.PdfDictionary(d);
            var array = new PS.PdfArray(d);
            foreach (var a in list.OrderBy(a => a.FileName, System.StringComparer.Ordinal))
            {
                var file = new PS.PdfDictionary(d);
                file.Elements["/Type"] = new PS.PdfName("/EmbeddedFile");
                file.CreateStream(a.Data);
                d.Internals.AddObject(file);
                var ef = new PS.PdfDictionary(d);
                ef.Elements["/F"] = file.Reference;
                var spec = new PS.PdfDictionary(d);
                spec.Elements["/Type"] = new PS.PdfName("/Filespec");
                spec.Elements["/F"] = new PS.PdfString(a.FileName);
                spec.Elements["/UF"] = new PS.PdfString(a.FileName, PS.PdfStringEncoding.Unicode);
                spec.Elements["/EF"] = ef;
                d.Internals.AddObject(spec);
                array.Elements.Add(new PS.PdfString(a.FileName, PS.PdfStringEncoding.Unicode));
                array.Elements.Add(spec.Reference);
            }
            var tree = new PS.PdfDictionary(d);
            tree.Elements["/Names"] = array;
            names.Elements["/EmbeddedFiles"] = tree;
        }
    }

    /// <summary>A new document's bookmarks (its outline).</summary>
    public partial class PdfBookmarkBase
    {
        readonly PdfDocument owner;
        internal PdfBookmarkBase(PdfDocument owner) { this.owner = owner; }

        public PdfBookmark Add(string title)
        {
            var outline = new PS.PdfOutline { Title = title };
            owner.Change(() => owner.Doc.Outlines.Add(outline));
            return new PdfBookmark(owner, outline);
        }

        public void Clear() => owner.Change(() => owner.Doc.Outlines.Clear());
    }

    public partial class PdfBookmark
    {
        readonly PdfDocument owner;
        readonly PS.PdfOutline outline;
        internal PdfBookmark(PdfDocument owner, PS.PdfOutline outline) { this.owner = owner; this.outline = outline; }
        /// <summary>
        /// Only a setter: the bookmark's destination cannot be read back here, unlike the library,
        /// whose Destination property also has a getter.
        /// </summary>
        public PdfDestination Destination { set { owner.Change(() => outline.DestinationPage = value.Page.Page); } }
    }

    public partial class PdfDestination
    {
        internal readonly PdfPageBase Page;
        public PdfDestination(PdfPageBase page) { Page = page; }
    }

    public partial class PdfAnnotationBorder
    {
        internal double[] Values;
    }

    public abstract partial class PdfAnnotation
    {
        public PdfAnnotationBorder Border { get; set; }
        public PdfColor Color { get; set; }
        public PdfColor InnerColor { get; set; }
        internal abstract void AddTo(PdfPageBase page);

        internal static PS.PdfArray Array(PS.PdfDocument d, double[] values) => new PS.PdfArray(d, values.Select(v => (PS.PdfItem)new PS.PdfReal(v)).ToArray());

        /// <summary>Bounds in points from the page's top left corner as a rectangle in the page's user space.</summary>
        internal static PS.PdfRectangle Rect(PS.PdfPage p, RectangleF bounds)
        {
            var box = p.MediaBox;
            return new PS.PdfRectangle(new XPoint(box.X1 + bounds.Left, box.Y2 - bounds.Bottom), new XPoint(box.X1 + bounds.Right, box.Y2 - bounds.Top));
        }
    }

    public partial class PdfUriAnnotation : PdfAnnotation
    {
        readonly RectangleF bounds;
        readonly string uri;
        public PdfUriAnnotation(RectangleF bounds, string uri) { this.bounds = bounds; this.uri = uri; }

        internal override void AddTo(PdfPageBase page)
        {
            var p = page.Page;
            var link = p.AddWebLink(Rect(p, bounds), uri);
            if (Border?.Values != null) link.Elements["/Border"] = Array(p.Owner, Border.Values);
            if (Color.Values != null) link.Elements["/C"] = Array(p.Owner, Color.Values);
            if (InnerColor.Values != null) link.Elements["/IC"] = Array(p.Owner, InnerColor.Values);
        }
    }

    /// <summary>An annotation read from a page; bounds in points from the page's top left corner.</summary>
    public partial class PdfLoadedAnnotation
    {
        internal readonly PdfPageBase Page;
        internal readonly PS.PdfDictionary Dict;
        internal PdfLoadedAnnotation(PdfPageBase page, PS.PdfDictionary dict) { Page = page; Dict = dict; }

        internal static PdfLoadedAnnotation From(PdfPageBase page, PS.PdfDictionary dict) =>
            dict.Elements.GetName("/Subtype") == "/Link" && dict.Elements.GetDictionary("/A")?.Elements.GetName("/S") == "/URI"
                ? new PdfLoadedUriAnnotation(page, dict)
                : dict.Elements.GetName("/Subtype") == "/Redact" ? new PdfLoadedRedactionAnnotation(page, dict) : new PdfLoadedAnnotation(page, dict);

        public RectangleF Bounds
        {
            get
            {
                var r = Dict.Elements.GetRectangle("/Rect");
                var box = Page.Page.MediaBox;
                return new RectangleF((float)(r.X1 - box.X1), (float)(box.Y2 - r.Y2), (float)r.Width, (float)r.Height);
            }
        }

        public PdfAnnotationBorder Border => new PdfAnnotationBorder { Values = Values("/Border") };
        public PdfColor Color => new PdfColor { Values = Values("/C") };
        public PdfColor InnerColor => new PdfColor { Values = Values("/IC") };

        double[] Values(string key)
        {
            var a = Dict.Elements.GetArray(key);
            return a?.Elements.Take(3).Select(e => e is PS.PdfInteger i ? i.Value : e is PS.PdfReal r ? r.Value : 0d).ToArray();
        }
    }

    public partial class PdfLoadedUriAnnotation : PdfLoadedAnnotation
    {
        internal PdfLoadedUriAnnotation(PdfPageBase page, PS.PdfDictionary dict) : base(page, dict) { }
        public string Uri => Dict.Elements.GetDictionary("/A").Elements.GetString("/URI");
    }

    /// <summary>Not made by the stand-in: it reads every URI link as a PdfLoadedUriAnnotation.</summary>
    public partial class PdfLoadedTextWebLinkAnnotation : PdfLoadedUriAnnotation
    {
        internal PdfLoadedTextWebLinkAnnotation(PdfPageBase page, PS.PdfDictionary dict) : base(page, dict) { }
        public string Url => Uri;
    }

    public partial class PdfLoadedAnnotationCollection : PdfCollection
    {
        readonly PdfPageBase page;
        internal PdfLoadedAnnotationCollection(PdfPageBase page) { this.page = page; }

        IEnumerable<PS.PdfDictionary> Dicts()
        {
            var annots = page.Page.Elements.GetArray("/Annots");
            for (int i = 0; annots != null && i < annots.Elements.Count; i++) yield return annots.Elements.GetDictionary(i);
        }

        public override IEnumerator GetEnumerator() => Dicts().Where(d => d != null).Select(d => PdfLoadedAnnotation.From(page, d)).ToList().GetEnumerator();

        public void Add(PdfAnnotation annotation) => page.Owner.Change(() => annotation.AddTo(page));

        /// <summary>Set to true: the annotations other than form fields are drawn into the page and removed.</summary>
        public bool Flatten { set { if (value) page.Owner.Change(() => Flattener.Flatten(page, Dicts().Where(d => d != null && d.Elements.GetName("/Subtype") != "/Widget").ToList())); } }
    }

    internal static class Flattener
    {
        /// <summary>Removes every entry of array that refers to item.</summary>
        internal static void RemoveFrom(PS.PdfArray array, PS.PdfDictionary item)
        {
            for (int i = array.Elements.Count - 1; i >= 0; i--)
                if (array.Elements.GetDictionary(i) == item) array.Elements.RemoveAt(i);
        }

        /// <summary>Draws the annotations' normal appearances into the page's content and removes them from the page.</summary>
        internal static void Flatten(PdfPageBase page, List<PS.PdfDictionary> annots)
        {
            var p = page.Page;
            var array = p.Elements.GetArray("/Annots");
            var resources = p.Resources;
            var xobjects = resources.Elements.GetDictionary("/XObject");
            if (xobjects == null) resources.Elements["/XObject"] = xobjects = new PS.PdfDictionary(p.Owner);
            var content = new StringBuilder();
            foreach (var a in annots)
            {
                RemoveFrom(array, a);
                if ((a.Elements.GetInteger("/F") & 2) != 0) continue;
                var ap = a.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N");
                if (ap != null && ap.Stream == null) ap = ap.Elements.GetDictionary(a.Elements.GetName("/AS"));
                if (ap?.Stream == null || ap.Reference == null) continue;
                var rect = a.Elements.GetRectangle("/Rect");
                var bbox = ap.Elements.GetRectangle("/BBox");
                if (bbox.Width == 0 || bbox.Height == 0) continue;
                ap.Elements["/Type"] = new PS.PdfName("/XObject");
                ap.Elements["/Subtype"] = new PS.PdfName("/Form");
                int n = 0;
                while (xobjects.Elements.ContainsKey("/Flat" + n)) n++;
                xobjects.Elements["/Flat" + n] = ap.Reference;
                double sx = rect.Width / bbox.Width, sy = rect.Height / bbox.Height;
                content.AppendFormat(CultureInfo.InvariantCulture, "q {0:0.####} 0 0 {1:0.####} {2:0.####} {3:0.####} cm /Flat{4} Do Q\n", sx, sy, rect.X1 - bbox.X1 * sx, rect.Y1 - bbox.Y1 * sy, n);
            }
            if (content.Length == 0) return;
            p.Contents.PrependContent().CreateStream(Encoding.ASCII.GetBytes("q\n"));
            p.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes("Q\n" + content));
        }
    }
}

namespace Syncfusion.Pdf.Parsing
{
    public partial class PdfLoadedForm
    {
        internal PdfLoadedForm(PdfLoadedDocument doc, PS.PdfDictionary acroForm) { Fields = new PdfLoadedFormFieldCollection(doc, acroForm); }
        public PdfLoadedFormFieldCollection Fields { get; }
    }

    public partial class PdfLoadedFormFieldCollection : IEnumerable<PdfLoadedField>
    {
        readonly List<PdfLoadedField> list = new List<PdfLoadedField>();

        internal PdfLoadedFormFieldCollection(PdfLoadedDocument doc, PS.PdfDictionary acroForm)
        {
            var fields = acroForm.Elements.GetArray("/Fields");
            for (int i = 0; fields != null && i < fields.Elements.Count; i++)
            {
                var f = fields.Elements.GetDictionary(i);
                if (f != null) list.Add(f.Elements.GetName("/FT") == "/Sig" ? new PdfLoadedSignatureField(doc, acroForm, f) : new PdfLoadedField(doc, acroForm, f));
            }
        }

        public int Count => list.Count;
        public IEnumerator<PdfLoadedField> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class PdfLoadedField
    {
        internal readonly PdfLoadedDocument Doc;
        internal readonly PS.PdfDictionary AcroForm, Dict;
        internal PdfLoadedField(PdfLoadedDocument doc, PS.PdfDictionary acroForm, PS.PdfDictionary dict) { Doc = doc; AcroForm = acroForm; Dict = dict; }
    }

    public partial class PdfSignature { }

    public partial class PdfLoadedSignatureField : PdfLoadedField
    {
        internal PdfLoadedSignatureField(PdfLoadedDocument doc, PS.PdfDictionary acroForm, PS.PdfDictionary dict) : base(doc, acroForm, dict) { }

        /// <summary>Set to true: the field's appearance is drawn into its pages and the field removed.</summary>
        public bool Flatten
        {
            set
            {
                if (!value) return;
                Doc.Change(() =>
                {
                    var kids = Dict.Elements.GetArray("/Kids");
                    var widgets = kids == null ? new List<PS.PdfDictionary> { Dict } : Enumerable.Range(0, kids.Elements.Count).Select(i => kids.Elements.GetDictionary(i)).ToList();
                    foreach (var page in Doc.PageList)
                    {
                        var annots = page.Page.Elements.GetArray("/Annots");
                        var onPage = widgets.Where(w => annots != null && Enumerable.Range(0, annots.Elements.Count).Any(i => annots.Elements.GetDictionary(i) == w)).ToList();
                        if (onPage.Count > 0) Interactive.Flattener.Flatten(page, onPage);
                    }
                    Interactive.Flattener.RemoveFrom(AcroForm.Elements.GetArray("/Fields"), Dict);
                });
            }
        }

        /// <summary>Set to null: the signature value is removed from the field.</summary>
        public PdfSignature Signature { set { if (value == null) Doc.Change(() => Dict.Elements.Remove("/V")); } }
    }
}
