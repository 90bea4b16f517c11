/*
 * The account jobs through the plug-in's start against the backend stand-in, started on a free
 * loopback port, with the CorelDRAW stand-in's browser; then the API client's own error paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BackendStandIn;
using CorelDrawStandIn;
using CYVERIA.CorelPlugin;
using Xunit;

namespace CYVERIA.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own backend from the
    /// constructor. Dispose then stops every server that test started, including the extra ones
    /// from StartBackend.
    /// </summary>
    public sealed class AccountJobsTests : IDisposable
    {
        private readonly List<BackendServer> _servers = new List<BackendServer>();
        /// <summary>
        /// Shared by SignedIn and by the tests that clear its selection; the plug-in works on this
        /// document's selection.
        /// </summary>
        private readonly Document _document = new Document(new Application());
        private BackendServer _backend;
        private string _origin;

        public AccountJobsTests()
        {
            // The default setup for the tests is a one-hour token lifetime and "1.020" as the
            // latest version. A test that needs other settings calls StartBackend again and
            // overwrites _backend and _origin.
            _backend = StartBackend(3600, "1.020", out _origin);
        }

        public void Dispose()
        {
            foreach (BackendServer server in _servers) server.Stop();
        }

        private BackendServer StartBackend(int tokenLifetimeSeconds, string latestVersion, out string origin)
        {
            origin = TestSupport.FreeOrigin();
            var server = new BackendServer(origin + "/", tokenLifetimeSeconds, latestVersion);
            server.Start();
            // Kept in the list so Dispose stops it even after a test has replaced _backend with a
            // newer server.
            _servers.Add(server);
            return server;
        }

        private PluginController SignedIn()
        {
            // Reads _origin when called, so a test that restarted the backend first signs in
            // against the new server.
            PluginController plugin = TestSupport.Start(_document, TestSupport.PieceAndCurve, _origin);
            plugin.SignIn();
            return plugin;
        }

        private int RefusedStatus(string accessToken)
        {
            // Uses a fresh client with no plug-in state and returns the status code carried by the
            // ApiException. Assert.Throws fails the test if the backend accepts the token.
            return Assert.Throws<ApiException>(() => new ApiClient(_origin).GetAccount(accessToken)).StatusCode;
        }

        [Fact]
        public void SignInGetsATokenThatTheBackendAccepts()
        {
            SignedIn();

            // Assert.Single also checks that sign-in issued exactly one access token.
            Assert.Equal("Stand-in User", new ApiClient(_origin).GetAccount(Assert.Single(_backend.IssuedAccessTokens)).Name);
        }

        [Fact]
        public void AnExpiredGrantIsRefreshedBeforeTheNextCall()
        {
            // With a lifetime of 0 seconds the token has already expired when GetAccount runs. The
            // plug-in must therefore refresh first, which gives two issued tokens, and the first
            // one is now refused with 401.
            _backend = StartBackend(0, "1.020", out _origin);
            PluginController plugin = SignedIn();

            Assert.Equal("free", plugin.GetAccount().Tier);

            Assert.Equal(2, _backend.IssuedAccessTokens.Count);
            Assert.Equal(401, RefusedStatus(_backend.IssuedAccessTokens[0]));
        }

        [Fact]
        public void TheAccountIsReadAsUnpaid()
        {
            AccountSnapshot account = SignedIn().GetAccount();

            // Both tier and state read "free", and the plans link is built on the backend's own
            // origin.
            Assert.Equal(new[] { "Stand-in User", "user@example.test", "free", "free", _origin + "/app/plans" }, new[] { account.Name, account.Email, account.Tier, account.State, account.PlansUrl });
            Assert.False(account.PluginAllowed);
        }

        [Fact]
        public void SendingHandsTheCleanedSvgToTheWebApp()
        {
            PluginController plugin = SignedIn();
            string folder = Path.Combine(Path.GetTempPath(), "CYVERIA");
            // Files already in the folder are noted first, so Single below picks out the one file
            // this export wrote. Single also fails the test if more than one new file appears.
            var before = new HashSet<string>(Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0]);

            PluginImportStart import = plugin.SendToWebApp(ProjectMode.Box);

            Assert.StartsWith(_origin + "/app/imports/", import.ImportUrl);
            byte[] cleaned = File.ReadAllBytes(Directory.GetFiles(folder).Single(file => !before.Contains(file)));
            // Downloads what the backend holds at the import URL. The bytes must equal the cleaned
            // file, carry the host-selection marker, and hash to the reported SHA-256, written as
            // lowercase hex.
            byte[] held = new WebClient().DownloadData(import.ImportUrl);
            Assert.Equal(cleaned, held);
            Assert.Contains("data-cyveria-source=\"host-selection\"", Encoding.UTF8.GetString(held));
            using (SHA256 sha = SHA256.Create())
                Assert.Equal(string.Concat(sha.ComputeHash(held).Select(b => b.ToString("x2"))), import.Sha256);
        }

        [Fact]
        public void TheUpdateCheckComparesWithTheLatestVersion()
        {
            string newerOrigin;
            // A second backend that reports "1.021" as the latest version. The plug-in's own
            // version is "1.020", so only a client pointed at this server sees an update.
            StartBackend(3600, "1.021", out newerOrigin);

            PluginUpdateInfo current = TestSupport.Start(_document, TestSupport.PieceAndCurve, _origin).CheckForUpdate();
            PluginUpdateInfo behind = TestSupport.Start(new Document(new Application()), TestSupport.PieceAndCurve, newerOrigin).CheckForUpdate();

            Assert.False(current.UpdateAvailable);
            Assert.True(behind.UpdateAvailable);
            Assert.Equal(new[] { "1.020", "1.021" }, new[] { behind.CurrentVersion, behind.LatestVersion });
        }

        [Fact]
        public void AFailureIsReportedAndTheErrorReportCarriesTheLog()
        {
            PluginController plugin = SignedIn();
            // With nothing selected the send fails with SELECTION_REQUIRED. Before throwing, the
            // plug-in posts one diagnostic holding the stage, the mode and a selection count of 0.
            // The exception chain is written as "Type: Message".
            _document.Selection.Clear();
            Assert.Throws<InvalidOperationException>(() => plugin.SendToWebApp(ProjectMode.NeonFlex));

            Dictionary<string, object> diagnostic = Assert.Single(_backend.Diagnostics);
            Assert.Equal(new object[] { "send-to-web-app", "neon-flex", 0 }, new[] { diagnostic["stage"], diagnostic["mode"], diagnostic["selection_count"] });
            Assert.Equal("InvalidOperationException: SELECTION_REQUIRED", diagnostic["exception_chain"]);

            // The report repeats the diagnostic's exception chain and adds the log, whose error
            // line reads "ERROR", then the stage, then the chain.
            plugin.SendErrorReport();

            Dictionary<string, object> report = Assert.Single(_backend.ErrorReports);
            Assert.Equal(diagnostic["exception_chain"], report["exception_chain"]);
            Assert.Contains("ERROR send-to-web-app InvalidOperationException: SELECTION_REQUIRED", (string)report["log"]);
        }

        [Fact]
        public void SigningOutRevokesTheToken()
        {
            PluginController plugin = SignedIn();
            string accessToken = _backend.IssuedAccessTokens[0];

            plugin.SignOut();

            Assert.Equal(401, RefusedStatus(accessToken));
            // After sign-out the old token is refused when sent directly, and the plug-in's own
            // next call fails with 401 instead of signing in again.
            Assert.Equal(401, Assert.Throws<ApiException>(() => plugin.GetAccount()).StatusCode);
        }

        [Fact]
        public void ACallbackWithAnotherStateFailsAtTheCallback()
        {
            PluginController plugin = TestSupport.Start(_document, TestSupport.PieceAndCurve, _origin);
            // This browser does not follow the redirect. It reads the Location header, rewrites
            // the state parameter up to the next "&" (for example "…&state=abc&x=1" becomes
            // "…&state=forged&x=1"), and requests the rewritten callback URL.
            plugin.OpenBrowser = url => Task.Run(() =>
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.AllowAutoRedirect = false;
                using (WebResponse response = request.GetResponse())
                    new WebClient().DownloadString(Regex.Replace(response.Headers["Location"], "state=[^&]*", "state=forged"));
            });

            // SignIn waits for the callback and fails at the callback stage. No access token is
            // issued, because the authorization code is never exchanged.
            var error = Assert.Throws<AuthFlowException>(() => plugin.SignIn());

            Assert.Equal("AUTHORIZATION_CALLBACK", error.Stage);
            Assert.Equal("AUTHORIZATION_STATE_MISMATCH", error.Message);
            Assert.Empty(_backend.IssuedAccessTokens);
        }

        [Fact]
        public void AMissingEndpointIsToldApartFromOtherErrors()
        {
            // The "/v0" prefix leads to a path the backend does not serve. The client reports that
            // 404 under its own code rather than as a general error.
            var error = Assert.Throws<ApiException>(() => new ApiClient(_origin + "/v0").GetUpdateInfo("1.020", "es"));

            Assert.Equal(404, error.StatusCode);
            Assert.Equal("PLUGIN_ENDPOINT_NOT_AVAILABLE", error.ErrorCode);
            // Nothing listens on a fresh free origin, so no HTTP status exists. The client reports
            // status 0 with BACKEND_UNAVAILABLE.
            var down = Assert.Throws<ApiException>(() => new ApiClient(TestSupport.FreeOrigin()).Logout("token"));
            Assert.Equal(0, down.StatusCode);
            Assert.Equal("BACKEND_UNAVAILABLE", down.ErrorCode);
        }

        [Fact]
        public void AnAuthorizationUriOnAnotherPortIsRefused()
        {
            string origin = TestSupport.FreeOrigin();
            var listener = new HttpListener();
            listener.Prefixes.Add(origin + "/");
            listener.Start();
            // A one-shot listener answers the single start-authorization request. Its
            // authorization_uri comes from another FreeOrigin, so it differs from the API origin
            // in its port.
            Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                byte[] body = Encoding.UTF8.GetBytes("{\"request_id\":\"r\",\"authorization_uri\":\"" + TestSupport.FreeOrigin() + "/signin\"}");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });

            var error = Assert.Throws<ApiException>(() => new ApiClient(origin).StartAuthorization("challenge", "state", "http://127.0.0.1:9/callback/"));
            listener.Close();

            Assert.Equal("INVALID_AUTHORIZATION_URI", error.ErrorCode);
        }

        [Fact]
        public void AnSvgOverTwoMebibytesIsRefusedBeforeAnyRequest()
        {
            // The file holds 2 × 1024 × 1024 + 1 = 2,097,153 characters, one over the limit.
            string svg = TestSupport.TempFile(new string('a', 2 * 1024 * 1024 + 1), ".svg");

            // The client points at an origin where nothing listens. A request would fail with
            // BACKEND_UNAVAILABLE, so getting SVG_SIZE_LIMIT shows the size check runs before any
            // request.
            var error = Assert.Throws<InvalidDataException>(() => new ApiClient(TestSupport.FreeOrigin()).CreateImport(new PreparedDesign { FilePath = svg }, "token", _origin + "/app"));

            Assert.Equal("SVG_SIZE_LIMIT", error.Message);
        }
    }
}
