/*
 * Setup shared by the tests: temporary files, a free loopback port, and the plug-in started on a
 * drawing in the CorelDRAW stand-in, as the stand-in's program starts it. Tests run one at a time,
 * since they share the locale file, the export folder and loopback ports.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using CorelDrawStandIn;
using CYVERIA.CorelPlugin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CYVERIA.Tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// A 0.5 x 20 mm piece, then an open curve from (20,20) to (60,40), in millimetres.
        /// </summary>
        public const string PieceAndCurve = "unit mm\nrect 100 0 0.5 20\ncurve 20 20 60 40\n";

        public static string TempFile(string content, string extension)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + extension);
            File.WriteAllText(path, content);
            return path;
        }

        public static string FreeOrigin()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Loads the drawing into the document, makes it active and starts the plug-in on its
        /// application, with the stand-in's browser and the backend at the given origin.
        /// </summary>
        public static PluginController Start(Document document, string drawing, string origin)
        {
            DrawingFile.Load(document, TempFile(drawing, ".drawing"));
            document.Activate();
            return new PluginController(document.Application, origin, origin + "/app") { OpenBrowser = Program.OpenInBrowser };
        }

        public static PluginController Start(string drawing)
        {
            return Start(new Document(new Application()), drawing, FreeOrigin());
        }
    }
}
