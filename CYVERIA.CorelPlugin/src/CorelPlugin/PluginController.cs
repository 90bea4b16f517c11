/*
 * The plug-in's start: the host creates it with its application object, as it creates a docker's
 * hosted class. It reads PluginSettings.json beside the plug-in assembly, creates the logger, the
 * bridge to the host, the preflight coordinator and the API client, and joins them; each public
 * method is one button of the docker. Tokens stay in memory only. A failing preflight or send is
 * logged and, when signed in, sent as a diagnostic before it is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using CYVERIA.Shared;

namespace CYVERIA.CorelPlugin
{
    public sealed class PluginController
    {
        private readonly PluginLogger _logger = new PluginLogger();
        private readonly CorelBridge _bridge;
        private readonly PreflightCoordinator _coordinator;
        private readonly ApiClient _api;
        private readonly string _webAppUrl;
        private AccessGrant _grant;
        private PluginDiagnostic _lastDiagnostic;
        private PreflightResult _lastResult;
        private SelectionSnapshot _lastSelection;

        public PluginController(object application)
            : this(application, Setting("apiBaseUrl"), Setting("webAppUrl"))
        {
        }

        public PluginController(object application, string apiBaseUrl, string webAppUrl)
        {
            _bridge = new CorelBridge(application, _logger);
            _coordinator = new PreflightCoordinator(ManufacturingRules.Load());
            _api = new ApiClient(apiBaseUrl, _logger);
            _webAppUrl = webAppUrl;
            OpenBrowser = url => Process.Start(url);
        }

        /// <summary>
        /// Opens a URL for the user through the shell, as on Windows; a host whose shell can't open
        /// a URL sets its own.
        /// </summary>
        public Action<string> OpenBrowser { get; set; }

        public string Locale
        {
            get { return LocaleStore.Read(); }
            set { LocaleStore.Save(value); }
        }

        public SelectionSnapshot Measure()
        {
            return _bridge.ReadSelection();
        }

        public PreflightResult RunPreflight(ProjectMode mode)
        {
            SelectionSnapshot snapshot = null;
            try
            {
                snapshot = _bridge.ReadSelection();
                PreflightResult result = _coordinator.Analyze(ExportCleanSvg(snapshot), snapshot, mode);
                _bridge.RenderPreflightMarks(result, snapshot);
                _lastResult = result;
                _lastSelection = snapshot;
                return result;
            }
            catch (Exception exception)
            {
                ReportFailure("preflight", exception, snapshot, mode);
                throw;
            }
        }

        public void FocusIssue(PreflightIssue issue)
        {
            _bridge.FocusIssue(issue, _lastSelection);
        }

        /// <summary>
        /// Only an issue that allows it is ignored; the marks are then drawn again without it.
        /// </summary>
        public void IgnoreIssue(PreflightIssue issue)
        {
            if (issue == null || !issue.CanIgnore) return;
            issue.Ignored = true;
            _bridge.RenderPreflightMarks(_lastResult, _lastSelection);
        }

        public void ClearMarks()
        {
            _bridge.ClearPreflightMarks();
        }

        /// <summary>
        /// Signs in with PKCE: the browser shows the authorization URI and comes back to a listener
        /// on a free loopback port, whose callback must carry the state sent out. A failing step
        /// throws AuthFlowException naming that step.
        /// </summary>
        public void SignIn()
        {
            string verifier = RandomToken(32);
            string state = RandomToken(16);
            string challenge;
            using (SHA256 sha = SHA256.Create()) challenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            string stage = "LOOPBACK_LISTENER";
            var listener = new HttpListener();
            try
            {
                string redirectUri = "http://127.0.0.1:" + FreeLoopbackPort().ToString(CultureInfo.InvariantCulture) + "/callback/";
                listener.Prefixes.Add(redirectUri);
                listener.Start();
                stage = "AUTHORIZATION_START";
                AuthorizationStart start = _api.StartAuthorization(challenge, state, redirectUri);
                stage = "BROWSER_OPEN";
                OpenBrowser(start.AuthorizationUri);
                stage = "AUTHORIZATION_CALLBACK";
                AuthorizationCallback callback = WaitForCallback(listener, start.ExpiresInSeconds);
                if (!string.Equals(callback.State, state, StringComparison.Ordinal))
                    throw new InvalidOperationException("AUTHORIZATION_STATE_MISMATCH");
                stage = "TOKEN_EXCHANGE";
                _grant = _api.ExchangeAuthorization(callback.Code, verifier, redirectUri);
            }
            catch (Exception exception)
            {
                _logger.Error("sign-in stage=" + stage, exception);
                throw new AuthFlowException(stage, exception);
            }
            finally
            {
                listener.Close();
            }
        }

        public AccountSnapshot GetAccount()
        {
            return _api.GetAccount(AccessToken());
        }

        public PluginUpdateInfo CheckForUpdate()
        {
            return _api.GetUpdateInfo(PluginVersion.Display, Locale);
        }

        /// <summary>
        /// Sends the cleaned selection to the web app and opens the import there.
        /// </summary>
        public PluginImportStart SendToWebApp(ProjectMode mode)
        {
            SelectionSnapshot snapshot = null;
            try
            {
                snapshot = _bridge.ReadSelection();
                string svg = ExportCleanSvg(snapshot);
                ClientMetadata client = ClientMetadata.Create("coreldraw", "windows", Environment.Is64BitProcess ? "x64" : "x86", Locale, _bridge.HostVersion);
                PluginImportStart import = _api.CreateImport(new PreparedDesign
                {
                    FilePath = svg,
                    SourceFileName = snapshot.DocumentFileName,
                    WidthMm = snapshot.WidthMm,
                    HeightMm = snapshot.HeightMm,
                    Mode = mode,
                    Locale = client.Locale,
                    PluginVersion = PluginVersion.MarketingVersion,
                    Host = client.Host,
                    Platform = client.Platform,
                    Architecture = client.Architecture,
                    HostVersion = client.HostVersion
                }, AccessToken(), _webAppUrl);
                OpenBrowser(import.ImportUrl);
                return import;
            }
            catch (Exception exception)
            {
                ReportFailure("send-to-web-app", exception, snapshot, mode);
                throw;
            }
        }

        /// <summary>
        /// Sends the last failure's diagnostic with the recent log lines.
        /// </summary>
        public void SendErrorReport()
        {
            _api.ReportError(new PluginErrorReport { Diagnostic = _lastDiagnostic, Log = _logger.RecentText() }, AccessToken());
        }

        /// <summary>
        /// The tokens are forgotten even when the backend can't be told.
        /// </summary>
        public void SignOut()
        {
            try
            {
                _api.Logout(AccessToken());
            }
            finally
            {
                _grant = null;
            }
        }

        private string ExportCleanSvg(SelectionSnapshot snapshot)
        {
            string svg = _bridge.ExportSelectionSvg(snapshot);
            SvgProcessor.NormalizeAndSanitize(svg, snapshot.WidthMm, snapshot.HeightMm);
            return svg;
        }

        /// <summary>
        /// Null when signed out, so the call goes without a token and the backend refuses it.
        /// </summary>
        private string AccessToken()
        {
            if (_grant == null) return null;
            if (_grant.ExpiresAtUtc <= DateTime.UtcNow) _grant = _api.Refresh(_grant.RefreshToken);
            return _grant.AccessToken;
        }

        /// <summary>
        /// A failure of the report itself is only logged, so the caller sees the first failure.
        /// </summary>
        private void ReportFailure(string stage, Exception exception, SelectionSnapshot snapshot, ProjectMode mode)
        {
            _logger.Error(stage, exception);
            _lastDiagnostic = new PluginDiagnostic
            {
                Stage = stage,
                PluginVersion = PluginVersion.MarketingVersion,
                CorelVersion = _bridge.HostVersion,
                CorelMajorVersion = _bridge.HostMajorVersion,
                ExceptionChain = PluginLogger.ExceptionChain(exception),
                SelectionCount = snapshot == null ? 0 : snapshot.Count,
                ShapeTypes = snapshot == null ? string.Empty : string.Join(",", snapshot.ShapeTypes),
                Mode = mode == ProjectMode.NeonFlex ? "neon-flex" : "box"
            };
            if (_grant == null) return;
            try
            {
                _api.ReportDiagnostic(_lastDiagnostic, AccessToken());
            }
            catch (Exception reportException)
            {
                _logger.Error("diagnostic-report", reportException);
            }
        }

        private static AuthorizationCallback WaitForCallback(HttpListener listener, int expiresInSeconds)
        {
            Task<HttpListenerContext> pending = listener.GetContextAsync();
            if (!pending.Wait(TimeSpan.FromSeconds(expiresInSeconds))) throw new TimeoutException("AUTHORIZATION_TIMEOUT");
            HttpListenerContext context = pending.Result;
            var callback = new AuthorizationCallback { Code = context.Request.QueryString["code"], State = context.Request.QueryString["state"] };
            byte[] page = Encoding.UTF8.GetBytes("CYVERIA: sesión iniciada. Puedes volver a CorelDRAW.");
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.OutputStream.Write(page, 0, page.Length);
            context.Response.Close();
            return callback;
        }

        private static int FreeLoopbackPort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static string RandomToken(int byteCount)
        {
            byte[] bytes = new byte[byteCount];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Base64Url(bytes);
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string Setting(string name)
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(PluginController).Assembly.Location), "PluginSettings.json");
            var settings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
            return Convert.ToString(settings[name], CultureInfo.InvariantCulture);
        }
    }
}
