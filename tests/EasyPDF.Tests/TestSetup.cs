using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace EasyPDF.Tests
{
    /// <summary>
    /// Before any test touches the library: its settings live in a folder of the test run whose
    /// config.conf points UrlToApi at the service stand-in's port, so no request leaves this machine.
    /// </summary>
    internal static class TestSetup
    {
        internal static int Port;

        [ModuleInitializer]
        internal static void PointSettingsAtStandIn()
        {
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
