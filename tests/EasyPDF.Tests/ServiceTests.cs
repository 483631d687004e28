/*
 * Starts StampServer in process as a shared xUnit collection fixture, then checks the library's
 * calls to it. Those calls cover contents and binder pages, binder defaults, error reports, error
 * replies, capability renewal and the OCR data download. StandIn also lets the other test classes
 * read a saved PDF's words and positions with pdftotext. Every class in the StampService
 * collection shares one StandIn, and xUnit runs one collection's tests one after another, which
 * matters because they change static settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StampService;
using Xunit;

namespace EasyPDF.Tests
{
    /// <summary>
    /// xUnit creates StandIn once before the collection's first test and disposes it after the
    /// last.
    /// </summary>
    [CollectionDefinition("StampService")]
    public class StampServiceCollection : ICollectionFixture<StandIn> { }

    /// <summary>The service stand-in, started in process on a free port, and the library pointed at it.</summary>
    public class StandIn : IDisposable
    {
        readonly StampServer server;
        internal readonly string Log = Path.GetTempFileName();

        public StandIn()
        {
            // Tests read Log to see which calls reached the server.
            server = new StampServer(TestSetup.Port) { LogFile = Log };
            server.Start();
        }

        public void Dispose() => server.Stop();

        /// <summary>The words of a saved file's page (1-based) with their top left corners, read by pdftotext.</summary>
        internal static List<(string Text, double X, double Y)> Words(string pdf, int page)
        {
            // -bbox prints each word as an HTML element with its box, and "-" sends that to
            // standard output. The output is read to the end before waiting, so a full pipe cannot
            // stall the process.
            var p = Process.Start(new ProcessStartInfo("pdftotext", $"-bbox -f {page} -l {page} \"{pdf}\" -") { RedirectStandardOutput = true, UseShellExecute = false });
            string html = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // Captures xMin, yMin and each word's text, with HTML entities decoded; coordinates
            // are points from the page's top left.
            return Regex.Matches(html, "xMin=\"([\\d.]+)\" yMin=\"([\\d.]+)\"[^>]*>([^<]*)<").Cast<Match>()
                .Select(m => (WebUtility.HtmlDecode(m.Groups[3].Value), double.Parse(m.Groups[1].Value), double.Parse(m.Groups[2].Value))).ToList();
        }

        /// <summary>
        /// A page without text yields "".
        /// </summary>
        internal static string Text(string pdf, int page) => string.Join(" ", Words(pdf, page).Select(w => w.Text));
    }

    [Collection("StampService")]
    public class ServiceTests
    {
        readonly StandIn standIn;
        public ServiceTests(StandIn standIn) { this.standIn = standIn; }

        [Fact]
        public void GetTOCListsTheBindersEntries()
        {
            string pdf = new CommunicationService().GetTOC("{\"Title\":\"Bilagsoversigt\",\"Entries\":[{\"Title\":\"Stævning\",\"Page\":1},{\"Title\":\"Svarskrift\",\"Page\":4}]}");
            Assert.Equal("Bilagsoversigt Stævning ..... 1 Svarskrift ..... 4", StandIn.Text(pdf, 1));
        }

        [Fact]
        public void GetLegalBinderProjectPageShowsTheBindersValues()
        {
            string pdf = new CommunicationService().GetLegalBinderProjectPage("{\"Title\":\"Retssag\",\"Sagsnr\":\"BS-12/2024\"}");
            Assert.Equal("Retssag Sagsnr: BS-12/2024", StandIn.Text(pdf, 1));
        }

        [Fact]
        public void GetLegalBinderDefaultsLaysTheParamsOverTheDefaults()
        {
            // The requested FontSize overrides the default while Title keeps its default value.
            var j = JObject.Parse(new CommunicationService().GetLegalBinderDefaults("{\"FontSize\":14}"));
            Assert.Equal(14, (int)j["FontSize"]);
            Assert.Equal("Indholdsfortegnelse", (string)j["Title"]);
        }

        [Fact]
        public void SubmitErrorReportRaisesTheEventAndIsAcknowledged()
        {
            var report = new EasyPDFException(5, "report " + Guid.NewGuid());
            var seen = new List<Exception>();
            EventHandler<Exception> handler = (s, e) => seen.Add(e);
            // The event is static, so removing the handler in finally keeps later tests from
            // adding to this list.
            CommunicationService.ErrorReportEvent += handler;
            try { Assert.Equal("OK", CommunicationService.submitErrorReport(report)); }
            finally { CommunicationService.ErrorReportEvent -= handler; }
            Assert.Contains(report, seen);
            // The log line names the method that called submitErrorReport.
            Assert.Contains("submitErrorReport Callername: SubmitErrorReportRaisesTheEventAndIsAcknowledged", File.ReadAllText(standIn.Log));
            Assert.Contains(report.Message, File.ReadAllText(standIn.Log));
        }

        [Fact]
        public void AnErrorReplyFromTheServiceThrowsCode1()
        {
            var ex = Assert.Throws<AggregateException>(() => new CommunicationService().getNumbers(1, 0));
            Assert.Equal(1, Assert.IsType<EasyPDFException>(ex.InnerException).ErrorCode);
        }

        [Fact]
        public async Task RenewCapabilitiesIsRefusedLeavesTheTemplatesOffAndStillRefreshes()
        {
            var config = Configuration.Instance;
            config.EnsureRenewed(); // the renew the constructor queued runs first, as the library's callers wait for it
            config.Templates = new List<string>();
            bool refreshed = false;
            EventHandler handler = (s, e) => refreshed = true;
            config.ConfigurationRefreshed += handler;
            // After the refused renewal, Templates stay empty, yet ConfigurationRefreshed is still
            // raised.
            try { await config.RenewCapabilities(true); }
            finally { config.ConfigurationRefreshed -= handler; }
            Assert.True(refreshed);
            Assert.Empty(config.Templates);
            Assert.Contains(" getCapabilities ", File.ReadAllText(standIn.Log));
        }

        [Fact]
        public async Task RenewWithAReplyThatIsNotJsonThrowsAndClearsItsInProgressFlag()
        {
            var config = Configuration.Instance;
            config.EnsureRenewed();
            // Port 0 lets the system pick a free port, released at once so HttpListener can bind
            // it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Serves one request, encrypting a reply that is not JSON with a slice of the request
            // body as IV, so the library fails when it parses the reply.
            _ = Task.Run(() =>
            {
                var ctx = listener.GetContext();
                string iv = new StreamReader(ctx.Request.InputStream).ReadToEnd().Substring(3, 24);
                byte[] body = Encoding.UTF8.GetBytes(Encryption.Encrypt_aes("not json", iv));
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            });
            string url = CommunicationService.UrlToApi;
            CommunicationService.UrlToApi = $"http://127.0.0.1:{port}/enc.php";
            // UrlToApi is static, so it is restored and the listener stopped even when the
            // assertion fails.
            try { await Assert.ThrowsAnyAsync<JsonException>(() => config.RenewCapabilities()); }
            finally { CommunicationService.UrlToApi = url; listener.Stop(); }
            // EnsureRenewed waits while this flag is set
            Assert.False((bool)typeof(Configuration).GetField("_isRenewInProgress", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        }

        [Fact]
        public async Task OcrDataDownloadFetchesOutdatedAndMissingFilesAndSkipsCurrentOnes()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string dan = Path.Combine(dir, "dan.traineddata"), deu = Path.Combine(dir, "deu.traineddata");
            File.WriteAllText(dan, "current");
            File.WriteAllText(deu, "outdated");
            // deu gets an old timestamp and counts as outdated, while dan, written now, counts as
            // current.
            File.SetLastWriteTime(deu, new DateTime(2000, 1, 1));
            await CommunicationService.downloadTrainedDataAsync(dir);
            Assert.Equal("current", File.ReadAllText(dan));
            // The fetched deu must equal the system Tesseract copy, and eng, absent at first, must
            // be fetched.
            string tessdata = Directory.GetDirectories("/usr/share/tesseract-ocr")[0] + "/tessdata";
            Assert.Equal(File.ReadAllBytes(Path.Combine(tessdata, "deu.traineddata")), File.ReadAllBytes(deu));
            Assert.True(File.Exists(Path.Combine(dir, "eng.traineddata")));
            Directory.Delete(dir, true);
        }
    }
}
