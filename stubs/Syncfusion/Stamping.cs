// Stands in for Syncfusion's PDF library (Syncfusion.Pdf.Base): page size, rubber stamp annotations and page labels, done with PDFsharp.
using System;
using System.Drawing;
using PSA = PdfSharp.Pdf.Annotations;
using Syncfusion.Pdf.Graphics;
using PS = PdfSharp.Pdf;

namespace Syncfusion.Pdf
{
    public abstract partial class PdfPageBase
    {
        /// <summary>Width and height in points.</summary>
        public SizeF Size => new SizeF((float)Page.Width.Point, (float)Page.Height.Point);
    }

    /// <summary>Pages from StartPageIndex (0-based) on are labelled StartNumber, StartNumber + 1, ...</summary>
    public partial class PdfPageLabel
    {
        public int StartNumber { get; set; } = 1;
        public int StartPageIndex { get; set; }
    }
}

namespace Syncfusion.Pdf.Parsing
{
    public partial class PdfLoadedDocument
    {
        /// <summary>Set: writes /PageLabels; the pages before StartPageIndex count from 1.</summary>
        public PdfPageLabel LoadedPageLabel
        {
            set
            {
                Change(() =>
                {
                    var d = Doc;
                    var nums = new PS.PdfArray(d);
                    if (value.StartPageIndex > 0) { nums.Elements.Add(new PS.PdfInteger(0)); nums.Elements.Add(Decimal(d, 1)); }
                    nums.Elements.Add(new PS.PdfInteger(value.StartPageIndex));
                    nums.Elements.Add(Decimal(d, value.StartNumber));
                    var labels = new PS.PdfDictionary(d);
                    labels.Elements["/Nums"] = nums;
                    d.Internals.Catalog.Elements["/PageLabels"] = labels;
                });
            }
        }

        static PS.PdfDictionary Decimal(PS.PdfDocument d, int start)
        {
            var style = new PS.PdfDictionary(d);
            style.Elements["/S"] = new PS.PdfName("/D");
            style.Elements["/St"] = new PS.PdfInteger(start);
            return style;
        }
    }
}

namespace Syncfusion.Pdf.Interactive
{
    /// <summary>
    /// Only Print (4) and Locked (128) are defined here; Syncfusion's enum also names the other PDF
    /// annotation flags, such as Hidden and ReadOnly, at the same bit values.
    /// </summary>
    [Flags]
    public enum PdfAnnotationFlags { Print = 4, Locked = 128 }

    public partial class PdfAppearance
    {
        public PdfTemplate Normal { get; set; }
    }

    /// <summary>A /Stamp annotation whose appearance is the template's page; bounds in points from the page's top left corner.</summary>
    public partial class PdfRubberStampAnnotation : PdfAnnotation
    {
        readonly RectangleF bounds;
        public PdfRubberStampAnnotation(RectangleF bounds, string text) { this.bounds = bounds; Text = text; }
        public string Text { get; set; }
        public string Name { get; set; }
        public string Subject { get; set; }
        public PdfAnnotationFlags AnnotationFlags { get; set; }
        public PdfAppearance Appearance { get; } = new PdfAppearance();

        internal override void AddTo(PdfPageBase page)
        {
            var p = page.Page;
            var d = p.Owner;
            // The template's page imported into this document, then taken out of its page tree and kept as a form XObject.
            var copy = d.Pages.Add(Appearance.Normal.Source.ImportCopy().Pages[Appearance.Normal.Index]);
            d.Pages.Remove(copy);
            var form = new PS.PdfDictionary(d);
            form.Elements["/Type"] = new PS.PdfName("/XObject");
            form.Elements["/Subtype"] = new PS.PdfName("/Form");
            form.Elements["/BBox"] = copy.MediaBox;
            form.Elements["/Resources"] = copy.Elements["/Resources"];
            form.CreateStream(copy.Contents.CreateSingleContent().Stream.UnfilteredValue);
            d.Internals.AddObject(form);
            var ap = new PS.PdfDictionary(d);
            ap.Elements["/N"] = form.Reference;
            var a = new PSA.PdfRubberStampAnnotation(d)
            {
                Rectangle = Rect(p, bounds),
                Contents = Text,
                Subject = Subject,
                Flags = (PSA.PdfAnnotationFlags)AnnotationFlags
            };
            a.Elements["/NM"] = new PS.PdfString(Name, PS.PdfStringEncoding.Unicode);
            a.Elements["/AP"] = ap;
            p.Annotations.Add(a);
        }
    }

    public partial class PdfLoadedAnnotation
    {
        public string Name => Dict.Elements.GetString("/NM");
    }

    public partial class PdfLoadedAnnotationCollection
    {
        public void Remove(PdfLoadedAnnotation annotation) => page.Owner.Change(() => Flattener.RemoveFrom(page.Page.Elements.GetArray("/Annots"), annotation.Dict));
    }
}
