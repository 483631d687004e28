// Stands in for Syncfusion's PDF library (Syncfusion.Pdf.Base): the images of a page, done with PDFsharp.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using PdfSharp.Drawing;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.Filters;
using Syncfusion.Pdf.Graphics;
using PS = PdfSharp.Pdf;

namespace Syncfusion.Pdf
{
    /// <summary>An image the page content draws (Do); Bounds in points from the page's top left corner, Index its place among them.</summary>
    public partial class PdfImageInfo
    {
        internal PdfPageBase Page;
        internal PS.PdfDictionary Dict;
        internal string Name;
        internal XMatrix Matrix;

        /// <summary>Decoded anew at each call; null when its encoding is not one the stand-in decodes.</summary>
        public Image Image { get { lock (Page.Owner.Sync) return PageImages.Decode(Dict); } }
        public RectangleF Bounds { get; internal set; }
        public int Index { get; internal set; }
    }

    public abstract partial class PdfPageBase
    {
        public PdfImageInfo[] ImagesInfo { get { lock (Owner.Sync) return PageImages.Find(this); } }

        /// <summary>The image drawn as index is drawn from the bitmap instead.</summary>
        public void ReplaceImage(int index, PdfBitmap image)
        {
            Owner.Change(() =>
            {
                var name = ImagesInfo.First(i => i.Index == index).Name;
                Page.Resources.Elements.GetDictionary("/XObject").Elements[name] = PageImages.Encode(Page.Owner, image.Image).Reference;
            });
        }
    }

    internal static class PageImages
    {
        internal static double N(CObject o) => o is CInteger i ? i.Value : ((CReal)o).Value;
        internal static PS.PdfItem Deref(PS.PdfItem i) => i is PS.Advanced.PdfReference r ? r.Value : i;
        internal static XMatrix Matrix(IList<double> v) => new XMatrix(v[0], v[1], v[2], v[3], v[4], v[5]);
        internal static XRect Box(XMatrix m)
        {
            var p = new[] { new XPoint(0, 0), new XPoint(1, 0), new XPoint(0, 1), new XPoint(1, 1) };
            m.TransformPoints(p);
            return new XRect(new XPoint(p.Min(t => t.X), p.Min(t => t.Y)), new XPoint(p.Max(t => t.X), p.Max(t => t.Y)));
        }

        /// <summary>The images drawn by the page content (not inside forms), with the matrix each is drawn with.</summary>
        internal static PdfImageInfo[] Find(PdfPageBase owner)
        {
            var page = owner.Page;
            var list = new List<PdfImageInfo>();
            var xo = page.Resources.Elements.GetDictionary("/XObject");
            var stack = new Stack<XMatrix>();
            var ctm = XMatrix.Identity;
            var media = page.MediaBox;
            foreach (var op in ContentReader.ReadContent(page).OfType<COperator>())
            {
                var a = op.Operands;
                switch (op.OpCode.Name)
                {
                    case "q": stack.Push(ctm); break;
                    case "Q": if (stack.Count > 0) ctm = stack.Pop(); break;
                    case "cm": ctm = Matrix(a.Select(N).ToList()) * ctm; break;
                    case "Do":
                        var name = ((CName)a[0]).Name;
                        var d = xo?.Elements.GetDictionary(name);
                        if (d?.Elements.GetName("/Subtype") != "/Image") break;
                        var b = Box(ctm);
                        list.Add(new PdfImageInfo { Page = owner, Dict = d, Name = name, Matrix = ctm, Index = list.Count,
                            Bounds = new RectangleF((float)(b.X - media.X1), (float)(media.Y2 - b.Bottom), (float)b.Width, (float)b.Height) });
                        break;
                }
            }
            return list.ToArray();
        }

        /// <summary>A 24 bit bitmap of a JPEG image or of 1-8 bit gray, RGB, CMYK or indexed samples; null for other encodings.</summary>
        internal static Image Decode(PS.PdfDictionary d)
        {
            var f = Deref(d.Elements["/Filter"]);
            var filter = (f is PS.PdfArray fa ? fa.Elements[fa.Elements.Count - 1] : f)?.ToString();
            if (filter == "/DCTDecode") using (var jpeg = Image.FromStream(new MemoryStream(d.Stream.Value))) return new Bitmap(jpeg);
            if (filter != null && filter != "/FlateDecode" && filter != "/LZWDecode") return null;
            byte[] data = filter == null ? d.Stream.Value : d.Stream.UnfilteredValue;
            int w = d.Elements.GetInteger("/Width"), h = d.Elements.GetInteger("/Height");
            bool mask = d.Elements.GetBoolean("/ImageMask");
            int bpc = mask ? 1 : d.Elements.GetInteger("/BitsPerComponent");
            var cs = Deref(d.Elements["/ColorSpace"]);
            byte[] lookup = null;
            int n = 1, cn = 1;
            if (cs is PS.PdfArray ca && ca.Elements.GetName(0) == "/Indexed")
            {
                cn = Components(Deref(ca.Elements[1]));
                var l = Deref(ca.Elements[3]);
                lookup = l is PS.PdfDictionary ld ? ld.Stream.UnfilteredValue : ((PS.PdfString)l).Value.Select(ch => (byte)ch).ToArray();
            }
            else if (!mask) n = cn = Components(cs);
            int rowBytes = (w * n * bpc + 7) / 8, max = (1 << bpc) - 1;
            if (cn == 0 || bpc > 8 || data.Length < rowBytes * h) return null;
            bool invert = d.Elements.GetArray("/Decode")?.Elements.GetInteger(0) == 1;
            var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            var bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, bmp.PixelFormat);
            var px = new byte[bd.Stride * h];
            var c = new int[4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    for (int k = 0; k < n; k++)
                    {
                        int bit = (x * n + k) * bpc, v = (data[y * rowBytes + bit / 8] >> (8 - bpc - bit % 8)) & max;
                        c[k] = lookup != null ? v : (invert ? max - v : v) * 255 / max;
                    }
                    if (lookup != null)
                        for (int k = cn - 1, i = c[0] * cn; k >= 0; k--) c[k] = i + k < lookup.Length ? lookup[i + k] : 0;
                    int o = y * bd.Stride + x * 3;
                    if (cn == 4) for (int k = 0; k < 3; k++) px[o + 2 - k] = (byte)(255 - Math.Min(255, c[k] + c[3]));
                    else for (int k = 0; k < 3; k++) px[o + 2 - k] = (byte)c[cn == 3 ? k : 0];
                }
            Marshal.Copy(px, 0, bd.Scan0, px.Length);
            bmp.UnlockBits(bd);
            return bmp;
        }

        static int Components(PS.PdfItem cs)
        {
            switch (cs is PS.PdfArray a ? a.Elements.GetName(0) : cs?.ToString())
            {
                case "/DeviceGray": case "/CalGray": case "/G": return 1;
                case "/DeviceRGB": case "/CalRGB": case "/RGB": return 3;
                case "/DeviceCMYK": case "/CMYK": return 4;
                case "/ICCBased": return ((PS.PdfDictionary)Deref(((PS.PdfArray)cs).Elements[1])).Elements.GetInteger("/N");
                default: return 0;
            }
        }

        /// <summary>A new image object in doc: the bitmap as 8 bit gray when it has no colour, else as 8 bit RGB.</summary>
        internal static PS.PdfDictionary Encode(PS.PdfDocument doc, Image img)
        {
            int w = img.Width, h = img.Height;
            byte[] px;
            int stride;
            using (var bmp = new Bitmap(img))
            {
                var bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                stride = bd.Stride;
                px = new byte[stride * h];
                Marshal.Copy(bd.Scan0, px, 0, px.Length);
                bmp.UnlockBits(bd);
            }
            bool gray = true;
            for (int y = 0; y < h && gray; y++)
                for (int x = 0, o = y * stride; x < w && gray; x++, o += 3) gray = px[o] == px[o + 1] && px[o] == px[o + 2];
            int n = gray ? 1 : 3;
            var raw = new byte[w * h * n];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    for (int k = 0; k < n; k++) raw[(y * w + x) * n + k] = px[y * stride + x * 3 + 2 - k];
            var d = new PS.PdfDictionary(doc);
            d.Elements.SetName("/Type", "/XObject");
            d.Elements.SetName("/Subtype", "/Image");
            d.Elements.SetInteger("/Width", w);
            d.Elements.SetInteger("/Height", h);
            d.Elements.SetName("/ColorSpace", gray ? "/DeviceGray" : "/DeviceRGB");
            d.Elements.SetInteger("/BitsPerComponent", 8);
            d.Elements.SetName("/Filter", "/FlateDecode");
            d.CreateStream(Filtering.FlateDecode.Encode(raw));
            doc.Internals.AddObject(d);
            return d;
        }
    }
}

namespace Syncfusion.Pdf.Graphics
{
    public partial class PdfBitmap
    {
        internal readonly Image Image;
        public PdfBitmap(Image image) { Image = image; }
    }
}
