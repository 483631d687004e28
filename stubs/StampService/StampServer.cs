// Stands in for the EasyPDF++ web service at CommunicationService.UrlToApi (and UrlToOCRData), which can't be had.
// Listens on http://127.0.0.1:PORT/. POST body: "++2" + IV + Encryption.Encrypt_aes(json, IV); JSON fields read per "Action":
//   getStamp: Firstline, Number, Secondline, Font, FontSize, Pagecount -> PDF of Pagecount stamp pages
//   getPagenumbers: Pagenumbering, Pagecount, Font, FontSize -> PDF, page k shows Pagenumbering + k (Pagecount < 1: HTTP 400)
//   getTOC: Legalbinder.Title, Legalbinder.Entries[].Title/.Page -> PDF table of contents
//   getLegalBinderProjectPage: Legalbinder.Title and every other plain value of Legalbinder -> PDF front page
//   getlegalbinderdefaults: LegalBinderParams laid over the defaults -> plain JSON
//   submitErrorReport: Errorreport -> Encrypt_aes("OK", IV)
//   getCapabilities: the licence server, always refusing (HTTP 403, no body)
// Each request's Action (and Errorreport) is appended to LogFile.
// GET /files/ocr/[subdir/]: JSON {name: last-modified} of Debian's *.traineddata; GET /files/ocr/[subdir/]NAME: that file.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EasyPDF;
using Newtonsoft.Json.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace StampService
{
    public class StampServer
    {
        readonly HttpListener listener = new HttpListener();
        public string LogFile = Path.Combine(Path.GetTempPath(), "StampService.log");
        public string TessdataFolder = Directory.GetDirectories("/usr/share/tesseract-ocr").Select(d => Path.Combine(d, "tessdata")).FirstOrDefault(Directory.Exists);

        public StampServer(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            Syncfusion.Pdf.FontResolver.Register();
        }

        static void Main(string[] args)
        {
            var server = new StampServer(int.Parse(args[0]));
            server.Start();
            Console.WriteLine("StampService: UrlToApi=http://127.0.0.1:" + args[0] + "/enc.php");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try { var ctx = listener.GetContext(); Task.Run(() => Handle(ctx)); }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Close();

        void Handle(HttpListenerContext ctx)
        {
            var res = ctx.Response;
            try
            {
                if (ctx.Request.HttpMethod == "GET")
                    OcrData(ctx.Request.Url.AbsolutePath, res);
                else
                {
                    string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    string iv = body.Substring(3, 24);
                    var j = JObject.Parse(Encryption.Decrypt_aes(body.Substring(27), iv));
                    lock (this) File.AppendAllText(LogFile, DateTime.Now.ToString("s") + " " + j["Action"] + " " + j["Errorreport"] + Environment.NewLine);
                    Answer((string)j["Action"], j, iv, res);
                }
            }
            catch (Exception ex)
            {
                res.StatusCode = 400;
                Console.Error.WriteLine(ex.Message);
            }
            res.Close();
        }

        void Answer(string action, JObject j, string iv, HttpListenerResponse res)
        {
            string font = (string)j["Font"] ?? "DejaVu Sans";
            double size = (int?)j["FontSize"] ?? 12;
            switch (action)
            {
                case "getStamp":
                    var lines = new[] { ((string)j["Firstline"] + " " + (string)j["Number"]).Trim(), (string)j["Secondline"] }.Where(s => !string.IsNullOrEmpty(s)).ToArray();
                    Send(res, Pdf((int)j["Pagecount"], k => lines, font, size, true));
                    break;
                case "getPagenumbers":
                    int first = (int)j["Pagenumbering"], count = (int)j["Pagecount"];
                    if (count < 1) { res.StatusCode = 400; return; }
                    Send(res, Pdf(count, k => new[] { (first + k).ToString() }, font, size, false));
                    break;
                case "getTOC":
                    var lb = (JObject)j["Legalbinder"];
                    var toc = new[] { (string)lb["Title"] ?? "Indholdsfortegnelse" }.Concat(((JArray)lb["Entries"] ?? new JArray()).Select(e => e["Title"] + " ..... " + e["Page"])).ToArray();
                    Send(res, Pdf(1, k => toc, font, size, false, 595, 842));
                    break;
                case "getLegalBinderProjectPage":
                    var pb = (JObject)j["Legalbinder"];
                    var front = new[] { (string)pb["Title"] }.Concat(pb.Properties().Where(p => p.Name != "Title" && p.Value is JValue).Select(p => p.Name + ": " + p.Value)).ToArray();
                    Send(res, Pdf(1, k => front, font, size, false, 595, 842));
                    break;
                case "getlegalbinderdefaults":
                    var defaults = new JObject { ["Title"] = "Indholdsfortegnelse", ["Font"] = "DejaVu Sans", ["FontSize"] = 12, ["Entries"] = new JArray() };
                    defaults.Merge(j["LegalBinderParams"]);
                    Send(res, Encoding.UTF8.GetBytes(defaults.ToString()));
                    break;
                case "submitErrorReport":
                    Send(res, Encoding.ASCII.GetBytes(Encryption.Encrypt_aes("OK", iv)));
                    break;
                case "getCapabilities":
                    res.StatusCode = 403;
                    break;
                default:
                    res.StatusCode = 400;
                    break;
            }
        }

        // Pages of text lines; w/h 0 sizes each page to its text (stamps, numbers), framed stamps in red.
        static byte[] Pdf(int pages, Func<int, string[]> text, string fontName, double size, bool stamp, double w = 0, double h = 0)
        {
            var doc = new PdfDocument();
            var regular = new XFont(fontName, size);
            var bold = new XFont(fontName, size, stamp ? XFontStyleEx.Bold : XFontStyleEx.Regular);
            var brush = stamp ? XBrushes.DarkRed : XBrushes.Black;
            double pad = stamp ? size / 2 : 1, lh = size * 1.25;
            for (int k = 0; k < pages; k++)
            {
                var lines = text(k);
                var page = doc.AddPage();
                using (var g = XGraphics.CreateMeasureContext(new XSize(1, 1), XGraphicsUnit.Point, XPageDirection.Downwards))
                {
                    page.Width = XUnit.FromPoint(w > 0 ? w : lines.Max(l => g.MeasureString(l, bold).Width) + 2 * pad);
                    page.Height = XUnit.FromPoint(h > 0 ? h : lines.Length * lh + 2 * pad);
                }
                using (var g = XGraphics.FromPdfPage(page))
                {
                    double x = w > 0 ? 70 : pad, y = h > 0 ? 70 : pad;
                    if (stamp) g.DrawRoundedRectangle(new XPen(XColors.DarkRed, 1.5), 0.75, 0.75, page.Width.Point - 1.5, page.Height.Point - 1.5, size, size);
                    for (int i = 0; i < lines.Length; i++)
                        g.DrawString(lines[i], i == 0 ? bold : regular, brush, new XRect(x, y + i * lh, page.Width.Point - 2 * x, lh), stamp ? XStringFormats.Center : XStringFormats.CenterLeft);
                }
            }
            using (var ms = new MemoryStream()) { doc.Save(ms); return ms.ToArray(); }
        }

        static void Send(HttpListenerResponse res, byte[] data)
        {
            res.ContentLength64 = data.Length;
            res.OutputStream.Write(data, 0, data.Length);
        }

        void OcrData(string path, HttpListenerResponse res)
        {
            if (!path.StartsWith("/files/ocr/")) { res.StatusCode = 404; return; }
            var files = Directory.GetFiles(TessdataFolder, "*.traineddata");
            string name = path.Substring(path.LastIndexOf('/') + 1);
            if (name == "")
                Send(res, Encoding.UTF8.GetBytes(new JObject(files.Select(f => new JProperty(Path.GetFileName(f), File.GetLastWriteTime(f).ToString("s")))).ToString()));
            else if (files.Any(f => Path.GetFileName(f) == name))
                Send(res, File.ReadAllBytes(Path.Combine(TessdataFolder, name)));
            else
                res.StatusCode = 404;
        }
    }
}
