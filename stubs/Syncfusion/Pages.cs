// Stands in for Syncfusion's PDF library (Syncfusion.Pdf.Base): pages, their graphics and templates, done with PDFsharp.
using System;
using System.Drawing;
using PdfSharp.Drawing;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Interactive;
using PS = PdfSharp.Pdf;

namespace Syncfusion.Pdf
{
    /// <summary>One page; the object stays the same while its document is saved and reopened.</summary>
    public abstract partial class PdfPageBase
    {
        internal readonly PdfDocumentBase Owner;
        internal PS.PdfPage page;
        /// <summary>Where the page's graphics start (the document's margins for a new page).</summary>
        internal PointF Origin;

        internal PdfPageBase(PdfDocumentBase owner, PS.PdfPage page) { Owner = owner; this.page = page; }

        internal PS.PdfPage Page { get { var d = Owner.Doc; return page; } }

        public PdfGraphics Graphics => new PdfGraphics(this);

        /// <summary>This page as it is now, to be drawn onto other pages.</summary>
        public PdfTemplate CreateTemplate() => new PdfTemplate(Owner, Owner.PageList.IndexOf(this), new SizeF((float)Page.Width.Point, (float)Page.Height.Point));
    }

    public partial class PdfPage : PdfPageBase
    {
        internal PdfPage(PdfDocumentBase owner, PS.PdfPage page) : base(owner, page) { }

        public PdfLoadedAnnotationCollection Annotations => new PdfLoadedAnnotationCollection(this);
    }

    /// <summary>A page of a loaded document; the pages of a new document are plain pages, as in the library.</summary>
    public partial class PdfLoadedPage : PdfPage
    {
        internal PdfLoadedPage(PdfDocumentBase owner, PS.PdfPage page) : base(owner, page) { }
    }
}

namespace Syncfusion.Pdf.Graphics
{
    public partial class PdfTemplate
    {
        internal readonly PdfDocumentBase Source;
        internal readonly int Index;
        internal PdfTemplate(PdfDocumentBase source, int index, SizeF size) { Source = source; Index = index; Size = size; }
        public SizeF Size { get; }
    }

    /// <summary>Draws onto a page with PDFsharp; coordinates in points from the top left corner.</summary>
    public partial class PdfGraphics
    {
        internal readonly PdfPageBase Page;
        internal PdfGraphics(PdfPageBase page) { Page = page; }

        /// <summary>Runs draw on a PDFsharp XGraphics appended to the page, as one change of its document.</summary>
        internal void Draw(Action<XGraphics> draw)
        {
            Page.Owner.Change(() =>
            {
                using (var g = XGraphics.FromPdfPage(Page.Page, XGraphicsPdfPageOptions.Append))
                {
                    g.TranslateTransform(Page.Origin.X, Page.Origin.Y);
                    draw(g);
                }
            });
        }

        public void DrawPdfTemplate(PdfTemplate template, PointF location) => DrawPdfTemplate(template, location, template.Size);

        public void DrawPdfTemplate(PdfTemplate template, PointF location, SizeF size)
        {
            var form = template.Source.AsForm();
            Draw(g =>
            {
                lock (form)
                {
                    form.PageIndex = template.Index;
                    g.DrawImage(form, location.X, location.Y, size.Width, size.Height);
                }
            });
        }
    }
}
