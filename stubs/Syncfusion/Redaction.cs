// Stands in for Syncfusion's PDF library (Syncfusion.Pdf.Base): page rotation and redaction, done with PDFsharp.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using Syncfusion.Pdf.Graphics;
using static Syncfusion.Pdf.PageImages;
using PS = PdfSharp.Pdf;

namespace Syncfusion.Pdf
{
    public abstract partial class PdfPageBase
    {
        internal readonly List<PdfRedaction> redactions = new List<PdfRedaction>();

        /// <summary>Clockwise, in degrees: 0, 90, 180 or 270.</summary>
        public int Rotation
        {
            get { lock (Owner.Sync) return Page.Rotate; }
            // Any integer is stored as given, with no check. The library's Rotation instead takes
            // a PdfPageRotateAngle enum value, which allows only the four right angles.
            set { Owner.Change(() => Page.Rotate = value); }
        }

        /// <summary>Marks an area for the document's next Redact.</summary>
        public void AddRedaction(PdfRedaction redaction) { lock (redactions) redactions.Add(redaction); }
    }

    /// <summary>An area in points from the page's top left corner, painted with fillColor (black when it has none) once redacted.</summary>
    public partial class PdfRedaction
    {
        internal readonly RectangleF Bounds;
        internal readonly PdfColor FillColor;
        public PdfRedaction(RectangleF bounds, PdfColor fillColor) { Bounds = bounds; FillColor = fillColor; }
    }

    /// <summary>
    /// Removes from a page the glyphs whose middle lies in a marked area and the parts of images under it
    /// (whole images when they lie inside or cannot be decoded), also inside forms, then paints the areas.
    /// </summary>
    internal static class Redactor
    {
        internal static void Redact(PS.PdfPage page, List<PdfRedaction> marks)
        {
            var box = page.MediaBox;
            var rects = marks.Select(m => new XRect(box.X1 + m.Bounds.X, box.Y2 - m.Bounds.Bottom, m.Bounds.Width, m.Bounds.Height)).ToList();
            var seq = ContentReader.ReadContent(page);
            Walk(page.Owner, seq, page.Resources, XMatrix.Identity, rects);
            var paint = new StringBuilder("\nQ\n");
            for (int i = 0; i < rects.Count; i++)
            {
                var c = marks[i].FillColor.Values?.Cast<object>().ToArray() ?? new object[0];
                paint.AppendFormat(CultureInfo.InvariantCulture, c.Length == 3 ? "q {0} {1} {2} rg " : c.Length == 1 ? "q {0} g " : "q 0 g ", c);
                paint.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} {2} {3} re f Q\n", rects[i].X, rects[i].Y, rects[i].Width, rects[i].Height);
            }
            page.Contents.ReplaceContent(new CSequence()).Stream.Value = new[] { (byte)'q', (byte)'\n' }.Concat(seq.ToContent()).Concat(Encoding.ASCII.GetBytes(paint.ToString())).ToArray();
        }

        static COperator Op(string name, params CObject[] operands)
        {
            var o = OpCodes.OperatorFromName(name);
            foreach (var x in operands) o.Operands.Add(x);
            return o;
        }

        /// <summary>Widths of a font's glyphs per unit of font size, by code; bytes is its code length.</summary>
        static Func<int, double> Widths(PS.PdfDictionary font, out int bytes)
        {
            var w = new Dictionary<int, double>();
            double dw = 0.5;
            bytes = font?.Elements.GetName("/Subtype") == "/Type0" ? 2 : 1;
            if (bytes == 2)
            {
                var cid = (PS.PdfDictionary)Deref(font.Elements.GetArray("/DescendantFonts").Elements[0]);
                dw = cid.Elements.ContainsKey("/DW") ? cid.Elements.GetReal("/DW") / 1000 : 1;
                var a = cid.Elements.GetArray("/W");
                for (int i = 0; a != null && i + 1 < a.Elements.Count;)
                {
                    int c = a.Elements.GetInteger(i);
                    if (Deref(a.Elements[i + 1]) is PS.PdfArray l) { for (int k = 0; k < l.Elements.Count; k++) w[c + k] = l.Elements.GetReal(k) / 1000; i += 2; }
                    else { for (int k = c; k <= a.Elements.GetInteger(i + 1); k++) w[k] = a.Elements.GetReal(i + 2) / 1000; i += 3; }
                }
            }
            else if (font?.Elements.GetArray("/Widths") is PS.PdfArray a)
                for (int k = 0, first = font.Elements.GetInteger("/FirstChar"); k < a.Elements.Count; k++) w[first + k] = a.Elements.GetReal(k) / 1000;
            return c => w.TryGetValue(c, out var v) ? v : dw;
        }

        /// <summary>Redacts one content stream drawn with ctm and res; true when it changed.</summary>
        static bool Walk(PS.PdfDocument doc, CSequence seq, PS.PdfDictionary res, XMatrix ctm, List<XRect> rects)
        {
            bool changed = false;
            var stack = new Stack<XMatrix>();
            XMatrix tm = XMatrix.Identity, tlm = XMatrix.Identity;
            double fs = 1, th = 1, rise = 0, tc = 0, tw = 0, tl = 0;
            Func<int, double> widths = c => 0.5;
            int nb = 1;
            var xo = res?.Elements.GetDictionary("/XObject");
            for (int i = 0; i < seq.Count; i++)
            {
                if (!(seq[i] is COperator op)) continue;
                var a = op.Operands;
                string name = op.OpCode.Name;
                if (name == "'" || name == "\"" || name == "T*")
                {
                    if (name == "\"") { tw = N(a[0]); tc = N(a[1]); }
                    tm = tlm = new XMatrix(1, 0, 0, 1, 0, -tl) * tlm;
                }
                switch (name)
                {
                    case "q": stack.Push(ctm); break;
                    case "Q": if (stack.Count > 0) ctm = stack.Pop(); break;
                    case "cm": ctm = Matrix(a.Select(N).ToList()) * ctm; break;
                    case "BT": tm = tlm = XMatrix.Identity; break;
                    case "Tf": fs = N(a[1]); widths = Widths(res?.Elements.GetDictionary("/Font")?.Elements.GetDictionary(((CName)a[0]).Name), out nb); break;
                    case "Tz": th = N(a[0]) / 100; break;
                    case "Ts": rise = N(a[0]); break;
                    case "Tc": tc = N(a[0]); break;
                    case "Tw": tw = N(a[0]); break;
                    case "TL": tl = N(a[0]); break;
                    case "TD": tl = -N(a[1]); goto case "Td";
                    case "Td": tm = tlm = new XMatrix(1, 0, 0, 1, N(a[0]), N(a[1])) * tlm; break;
                    case "Tm": tm = tlm = Matrix(a.Select(N).ToList()); break;
                    case "Tj": case "TJ": case "'": case "\"":
                        var kept = new CArray();
                        bool cut = false;
                        double x = 0;
                        foreach (var part in a[a.Count - 1] is CArray arr ? arr.ToList() : new List<CObject> { a[a.Count - 1] })
                        {
                            if (!(part is CString s)) { x -= N(part) / 1000 * fs * th; kept.Add(part); continue; }
                            var run = new StringBuilder();
                            for (int k = 0; k + nb <= s.Value.Length; k += nb)
                            {
                                int code = nb == 2 ? s.Value[k] << 8 | s.Value[k + 1] : s.Value[k];
                                double adv = (widths(code) * fs + tc + (nb == 1 && code == 32 ? tw : 0)) * th;
                                var mid = (tm * ctm).Transform(new XPoint(x + adv / 2, rise + fs * 0.3));
                                x += adv;
                                if (!rects.Any(r => r.Contains(mid))) { run.Append(s.Value, k, nb); continue; }
                                if (run.Length > 0) kept.Add(new CString { Value = run.ToString(), CStringType = s.CStringType });
                                run.Clear();
                                kept.Add(new CReal { Value = -adv * 1000 / (fs * th) });
                                cut = true;
                            }
                            if (run.Length > 0) kept.Add(new CString { Value = run.ToString(), CStringType = s.CStringType });
                        }
                        tm = new XMatrix(1, 0, 0, 1, x, 0) * tm;
                        if (!cut) break;
                        changed = true;
                        seq[i] = Op("TJ", kept);
                        if (name == "Tj" || name == "TJ") break;
                        seq.Insert(i++, Op("T*"));
                        if (name == "\"") { seq.Insert(i - 1, Op("Tc", a[1])); seq.Insert(i - 1, Op("Tw", a[0])); i += 2; }
                        break;
                    case "Do":
                        var d = xo?.Elements.GetDictionary(((CName)a[0]).Name);
                        if (d?.Elements.GetName("/Subtype") == "/Form")
                        {
                            var m = d.Elements.GetArray("/Matrix");
                            var form = ContentReader.ReadContent(d.Stream.UnfilteredValue);
                            if (!Walk(doc, form, d.Elements.GetDictionary("/Resources") ?? res, m == null ? ctm : Matrix(Enumerable.Range(0, 6).Select(m.Elements.GetReal).ToList()) * ctm, rects)) break;
                            d.Elements.Remove("/Filter");
                            d.Elements.Remove("/DecodeParms");
                            d.Stream.Value = form.ToContent();
                            changed = true;
                        }
                        else if (d?.Elements.GetName("/Subtype") == "/Image")
                        {
                            var b = Box(ctm);
                            var hit = rects.Where(r => { var o = XRect.Intersect(r, b); return !o.IsEmpty && o.Width > 0 && o.Height > 0; }).ToList();
                            if (hit.Count == 0) break;
                            changed = true;
                            var img = hit.Any(r => r.Contains(b)) ? null : Decode(d) as Bitmap;
                            if (img == null) { seq.RemoveAt(i--); break; }
                            var inv = ctm;
                            inv.Invert();
                            using (var g = System.Drawing.Graphics.FromImage(img))
                                foreach (var r in hit)
                                    g.FillPolygon(Brushes.Black, new[] { r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft }
                                        .Select(p => inv.Transform(p)).Select(p => new PointF((float)(p.X * img.Width), (float)((1 - p.Y) * img.Height))).ToArray());
                            string nn = "/R" + Guid.NewGuid().ToString("N");
                            xo.Elements[nn] = Encode(doc, img).Reference;
                            seq[i] = Op("Do", new CName(nn));
                        }
                        break;
                }
            }
            return changed;
        }
    }
}

namespace Syncfusion.Pdf.Parsing
{
    public partial class PdfLoadedDocument
    {
        /// <summary>Applies the redactions added to the pages.</summary>
        public void Redact()
        {
            Change(() =>
            {
                foreach (var page in PageList)
                    lock (page.redactions)
                        if (page.redactions.Count > 0)
                        {
                            Redactor.Redact(page.Page, page.redactions);
                            page.redactions.Clear();
                        }
            });
        }
    }
}

namespace Syncfusion.Pdf.Interactive
{
    /// <summary>A redaction mark (/Redact); InnerColor is the colour its area is to be painted with.</summary>
    public partial class PdfLoadedRedactionAnnotation : PdfLoadedAnnotation
    {
        internal PdfLoadedRedactionAnnotation(PdfPageBase page, PS.PdfDictionary dict) : base(page, dict) { }
    }
}
