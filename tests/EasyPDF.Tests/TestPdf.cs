/*
 * Builds small PDF files for the tests and reads saved files back to check them. Make adds one
 * page per requested width and runs an optional callback before saving, so that Attach, Annotate
 * or Sign can change the new document. The readers (Widths, Outline, Attachments) reopen the saved
 * file on each call. AnnotCount and Content look at a page that the caller has already opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace EasyPDF.Tests
{
    /// <summary>
    /// Makes test PDFs with PDFsharp and reads saved files back. Pages are told apart by their
    /// width in points (height 400), so no fonts are needed.
    /// </summary>
    internal static class TestPdf
    {
        /// <summary>
        /// Pages are added in the order of the widths, and extra runs after all of them exist, so
        /// it can reach any page. Make(p, null, 100, 200) gives two pages, 100x400 and 200x400, and
        /// returns p.
        /// </summary>
        internal static string Make(string path, Action<PdfDocument> extra, params int[] widths)
        {
            var d = new PdfDocument();
            foreach (int w in widths)
            {
                var p = d.AddPage();
                p.Width = XUnit.FromPoint(w);
                p.Height = XUnit.FromPoint(400);
            }
            extra?.Invoke(d);
            d.Save(path);
            return path;
        }

        /// <summary>
        /// Import mode opens the file only for reading its objects, which is all these helpers
        /// need.
        /// </summary>
        internal static PdfDocument Open(string path) => PdfReader.Open(path, PdfDocumentOpenMode.Import);

        /// <summary>
        /// Width.Point is a double, so it is rounded back to the whole point value that Make set.
        /// </summary>
        internal static int[] Widths(string path) => Open(path).Pages.Cast<PdfPage>().Select(p => (int)Math.Round(p.Width.Point)).ToArray();

        /// <summary>Top-level bookmarks as "title@page index".</summary>
        internal static string[] Outline(string path)
        {
            var d = Open(path);
            var pages = d.Pages.Cast<PdfPage>().ToList();
            // Each entry is matched to its page through the page list. An outline "Intro" pointing
            // at the first page gives "Intro@0", and a page not in the list gives "@-1", as
            // IndexOf returns -1.
            return d.Outlines.Select(o => o.Title + "@" + pages.IndexOf(o.DestinationPage)).ToArray();
        }

        internal static string[] Attachments(string path)
        {
            // Each step of the Names → EmbeddedFiles → Names chain is null-conditional, so a file
            // with no attachments gives null here and an empty array below.
            var names = Open(path).Internals.Catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles")?.Elements.GetArray("/Names");
            var list = new List<string>();
            // The name-tree array alternates keys and file specs, so stepping by 2 takes only the
            // keys: [a, spec, b, spec] gives a and b.
            for (int i = 0; names != null && i < names.Elements.Count; i += 2) list.Add(names.Elements.GetString(i));
            return list.ToArray();
        }

        internal static void Attach(PdfDocument d, string name) => d.AddEmbeddedFile(name, new MemoryStream(Encoding.ASCII.GetBytes("note")));

        /// <summary>
        /// A page without an /Annots array counts as 0.
        /// </summary>
        internal static int AnnotCount(PdfPage p) => p.Elements.GetArray("/Annots")?.Elements.Count ?? 0;

        internal static string Content(PdfPage p)
        {
            var sb = new StringBuilder();
            // UnfilteredValue gives the decoded bytes of each content stream, which are joined in
            // order so a test can search the drawing operators as text.
            foreach (PdfSharp.Pdf.Advanced.PdfContent c in p.Contents) sb.Append(Encoding.ASCII.GetString(c.Stream.UnfilteredValue));
            return sb.ToString();
        }

        /// <summary>Adds an annotation of the given subtype with a filled square as its appearance.</summary>
        internal static PdfDictionary Annotate(PdfPage page, string subtype)
        {
            var d = page.Owner;
            var ap = new PdfDictionary(d);
            ap.Elements["/Type"] = new PdfName("/XObject");
            ap.Elements["/Subtype"] = new PdfName("/Form");
            ap.Elements["/BBox"] = new PdfRectangle(new XRect(0, 0, 50, 50));
            // The form draws a blue (0 0 1 rg) 50x50 square filling its BBox.
            ap.CreateStream(Encoding.ASCII.GetBytes("0 0 1 rg 0 0 50 50 re f"));
            // The form is registered as an indirect object so that its Reference can be used in
            // /N.
            d.Internals.AddObject(ap);
            var n = new PdfDictionary(d);
            n.Elements["/N"] = ap.Reference;
            var a = new PdfDictionary(d);
            a.Elements["/Type"] = new PdfName("/Annot");
            a.Elements["/Subtype"] = new PdfName(subtype);
            a.Elements["/Rect"] = new PdfRectangle(new XRect(20, 20, 50, 50));
            a.Elements["/AP"] = n;
            d.Internals.AddObject(a);
            // The /Annots array is created only when missing, so repeated calls add to the same
            // page list.
            if (page.Elements.GetArray("/Annots") == null) page.Elements["/Annots"] = new PdfArray(d);
            page.Elements.GetArray("/Annots").Elements.Add(a.Reference);
            return a;
        }

        /// <summary>Adds a signed signature field whose widget is on the page.</summary>
        internal static void Sign(PdfPage page)
        {
            var d = page.Owner;
            // The widget annotation also serves as the field itself. Its /V dictionary gives the
            // signature field a value.
            var sig = Annotate(page, "/Widget");
            sig.Elements["/FT"] = new PdfName("/Sig");
            sig.Elements["/T"] = new PdfString("Signature1");
            sig.Elements["/V"] = new PdfDictionary(d);
            var form = new PdfDictionary(d);
            form.Elements["/Fields"] = new PdfArray(d, sig.Reference);
            // This replaces any existing /AcroForm, so the form lists only this field.
            d.Internals.Catalog.Elements["/AcroForm"] = form;
        }
    }
}
