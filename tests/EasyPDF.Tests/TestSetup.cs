using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestFramework("EasyPDF.Tests.TestSetup", "EasyPDF.Tests")]

namespace EasyPDF.Tests
{
    /// <summary>
    /// Before any test touches the library (xunit creates the test framework first): its settings live
    /// in a folder of the test run whose config.conf points UrlToApi at the service stand-in's port,
    /// so no request leaves this machine.
    /// </summary>
    public class TestSetup : XunitTestFramework
    {
        internal static int Port;

        public TestSetup(IMessageSink messageSink) : base(messageSink)
        {
            if (Port != 0)
                return;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string settings = Path.Combine(Path.GetTempPath(), "easypdf-tests-" + Port);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", settings);
            Directory.CreateDirectory(Path.Combine(settings, "PDFPlusPlus"));
            File.WriteAllText(Path.Combine(settings, "PDFPlusPlus", "config.conf"), $"UrlToApi=http://127.0.0.1:{Port}/enc.php\n");
            CommunicationService.UrlToOCRData = $"http://127.0.0.1:{Port}/files/ocr/";
        }
    }
}
