// Stands in for the system fonts PDFsharp finds on Windows: an IFontResolver reading Debian's DejaVu fonts (fonts-dejavu-core).
using System.IO;
using PdfSharp.Fonts;

namespace Syncfusion.Pdf
{
    internal class FontResolver : IFontResolver
    {
        static readonly object sync = new object();

        internal static void Register()
        {
            lock (sync)
                if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new FontResolver();
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            string f = familyName.ToLowerInvariant();
            // Any other family name is drawn as DejaVu Sans, whereas PDFsharp on Windows loads the
            // installed font of that name.
            string face = f.Contains("mono") || f.Contains("courier") ? "DejaVuSansMono" : f.Contains("times") || (f.Contains("serif") && !f.Contains("sans")) ? "DejaVuSerif" : "DejaVuSans";
            string style = bold ? (italic ? "-BoldOblique" : "-Bold") : italic ? "-Oblique" : "";
            if (face == "DejaVuSerif") style = style.Replace("Oblique", "Italic");
            return new FontResolverInfo(face + style);
        }

        public byte[] GetFont(string faceName) => File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/" + faceName + ".ttf");
    }
}
