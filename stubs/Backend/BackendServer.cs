/*
 * Stand-in for the product's backend and web app, which can't be had here: an HttpListener program
 * bound to the loopback address on its command line, keeping its state in memory. It serves the
 * endpoints that ApiClient calls under /api/plugin/corel/, a sign-in page that approves at once,
 * and the web app's import pages under /app/. The account answers unpaid: tier free, plug-in not
 * allowed. Usage: Backend.exe http://127.0.0.1:PORT/ [tokenLifetimeSeconds] [latestVersion]
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BackendStandIn
{
    /// <summary>
    /// Handle routes each request by method and path, and the account, import, diagnostic,
    /// error-report and logout routes answer only for a bearer token still held in the access-token
    /// set. Sign-in runs in three calls: the authorization request is stored under a new request
    /// id, the sign-in page trades that id for a one-time code, and the token route needs that code
    /// together with the same redirect URI and a verifier whose SHA-256 matches the stored
    /// challenge. The code is removed on any attempt, and a refresh retires the old token pair
    /// before new ones are issued. Tokens never lapse on their own; the lifetime given on the
    /// command line, 3600 seconds by default, is only reported as expires_in. Diagnostics, error
    /// reports and every access token handed out are kept in public lists so they can be inspected.
    /// A handler that throws gets a 500 answer naming the exception type.
    /// </summary>
    public sealed class BackendServer
    {
        private const string Api = "/api/plugin/corel/";
        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 16777216 };
        private readonly string _origin;
        private readonly int _tokenLifetimeSeconds;
        private readonly string _latestVersion;
        private readonly Dictionary<string, Dictionary<string, object>> _authorizations = new Dictionary<string, Dictionary<string, object>>();
        private readonly Dictionary<string, string> _codes = new Dictionary<string, string>();
        private readonly HashSet<string> _accessTokens = new HashSet<string>();
        private readonly Dictionary<string, string> _refreshTokens = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _imports = new Dictionary<string, string>();

        public BackendServer(string prefix, int tokenLifetimeSeconds, string latestVersion)
        {
            _origin = prefix.TrimEnd('/');
            _tokenLifetimeSeconds = tokenLifetimeSeconds;
            _latestVersion = latestVersion;
            IssuedAccessTokens = new List<string>();
            Diagnostics = new List<Dictionary<string, object>>();
            ErrorReports = new List<Dictionary<string, object>>();
            _listener.Prefixes.Add(_origin + "/");
        }

        public IList<string> IssuedAccessTokens { get; private set; }
        public IList<Dictionary<string, object>> Diagnostics { get; private set; }
        public IList<Dictionary<string, object>> ErrorReports { get; private set; }

        public static void Main(string[] args)
        {
            var server = new BackendServer(args[0], args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 3600, args.Length > 2 ? args[2] : "1.020");
            server.Start();
            Console.WriteLine("backend stand-in listening on " + server._origin);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Requests are served one at a time on a background thread.
        /// </summary>
        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch (Exception) { return; }
                    try { Handle(context); }
                    catch (Exception exception)
                    {
                        try { Json(context, 500, Error(exception.GetType().Name)); }
                        catch (Exception) { }
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            string route = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
            string svg;
            switch (route)
            {
                case "POST " + Api + "authorization":
                    Authorize(context, Body(context));
                    return;
                case "GET /signin":
                    SignIn(context);
                    return;
                case "POST " + Api + "token":
                    Token(context, Body(context));
                    return;
                case "GET " + Api + "update":
                    Update(context);
                    return;
                case "GET " + Api + "account":
                case "POST " + Api + "imports":
                case "POST " + Api + "diagnostics":
                case "POST " + Api + "error-reports":
                case "POST " + Api + "logout":
                    if (!_accessTokens.Contains(Bearer(context))) Json(context, 401, Error("UNAUTHORIZED"));
                    else if (route.EndsWith("/account", StringComparison.Ordinal)) Account(context);
                    else if (route.EndsWith("/imports", StringComparison.Ordinal)) Import(context, Body(context));
                    else if (route.EndsWith("/diagnostics", StringComparison.Ordinal)) Store(context, Diagnostics, Body(context));
                    else if (route.EndsWith("/error-reports", StringComparison.Ordinal)) Store(context, ErrorReports, Body(context));
                    else Logout(context);
                    return;
            }
            if (route.StartsWith("GET /app/imports/", StringComparison.Ordinal) && _imports.TryGetValue(route.Substring(17), out svg)) Reply(context, 200, "image/svg+xml", svg);
            else Reply(context, 404, "text/plain", "Not found");
        }

        /// <summary>
        /// Keeps the S256 challenge, the state and the loopback redirect URI for the sign-in page and
        /// the token exchange.
        /// </summary>
        private void Authorize(HttpListenerContext context, Dictionary<string, object> body)
        {
            Uri redirect;
            if (Text(body, "code_challenge_method") != "S256" || Text(body, "code_challenge").Length == 0 ||
                !Uri.TryCreate(Text(body, "redirect_uri"), UriKind.Absolute, out redirect) || !redirect.IsLoopback)
            {
                Json(context, 400, Error("invalid_request"));
                return;
            }
            string id = NewToken();
            _authorizations[id] = body;
            Json(context, 200, new Dictionary<string, object> { { "request_id", id }, { "authorization_uri", _origin + "/signin?request=" + id }, { "expires_in", 600 } });
        }

        /// <summary>
        /// The sign-in page stand-in: approves at once and sends the browser back to the redirect
        /// URI with a one-time code and the state.
        /// </summary>
        private void SignIn(HttpListenerContext context)
        {
            string id = context.Request.QueryString["request"] ?? string.Empty;
            Dictionary<string, object> request;
            if (!_authorizations.TryGetValue(id, out request))
            {
                Reply(context, 404, "text/plain", "Unknown sign-in request");
                return;
            }
            string code = NewToken();
            _codes[code] = id;
            context.Response.Redirect(Text(request, "redirect_uri") + "?code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(Text(request, "state")));
            context.Response.Close();
        }

        private void Token(HttpListenerContext context, Dictionary<string, object> body)
        {
            string grantType = Text(body, "grant_type");
            if (grantType == "authorization_code")
            {
                string id = null;
                Dictionary<string, object> request = null;
                string code = Text(body, "code");
                bool known = _codes.TryGetValue(code, out id) && _authorizations.TryGetValue(id, out request) &&
                    Text(body, "redirect_uri") == Text(request, "redirect_uri") && Challenge(Text(body, "code_verifier")) == Text(request, "code_challenge");
                _codes.Remove(code);
                if (known)
                {
                    _authorizations.Remove(id);
                    IssueTokens(context);
                    return;
                }
            }
            else if (grantType == "refresh_token")
            {
                string accessToken;
                string refreshToken = Text(body, "refresh_token");
                if (_refreshTokens.TryGetValue(refreshToken, out accessToken))
                {
                    _refreshTokens.Remove(refreshToken);
                    _accessTokens.Remove(accessToken);
                    IssueTokens(context);
                    return;
                }
            }
            Json(context, 400, Error(grantType == "authorization_code" || grantType == "refresh_token" ? "invalid_grant" : "unsupported_grant_type"));
        }

        private void IssueTokens(HttpListenerContext context)
        {
            string accessToken = NewToken();
            string refreshToken = NewToken();
            _accessTokens.Add(accessToken);
            _refreshTokens[refreshToken] = accessToken;
            IssuedAccessTokens.Add(accessToken);
            Json(context, 200, new Dictionary<string, object> { { "access_token", accessToken }, { "refresh_token", refreshToken }, { "token_type", "Bearer" }, { "expires_in", _tokenLifetimeSeconds } });
        }

        private void Account(HttpListenerContext context)
        {
            Json(context, 200, new Dictionary<string, object>
            {
                { "user", new Dictionary<string, object> { { "name", "Stand-in User" }, { "email", "user@example.test" } } },
                { "entitlement", new Dictionary<string, object> { { "tier", "free" }, { "state", "free" } } },
                { "plugin", new Dictionary<string, object> { { "allowed", false }, { "plans_url", _origin + "/app/plans" } } }
            });
        }

        private void Update(HttpListenerContext context)
        {
            string current = context.Request.QueryString["current_version"] ?? string.Empty;
            Version currentVersion, latestVersion;
            if (!Version.TryParse(current, out currentVersion) || !Version.TryParse(_latestVersion, out latestVersion))
            {
                Json(context, 400, Error("invalid_version"));
                return;
            }
            Json(context, 200, new Dictionary<string, object> { { "current_version", current }, { "latest_version", _latestVersion }, { "update_available", latestVersion > currentVersion }, { "mandatory", false } });
        }

        private void Import(HttpListenerContext context, Dictionary<string, object> body)
        {
            string svg = Text(body, "svg");
            string id = NewToken();
            _imports[id] = svg;
            string sha256;
            using (SHA256 sha = SHA256.Create()) sha256 = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(svg)).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            Json(context, 200, new Dictionary<string, object> { { "import_url", _origin + "/app/imports/" + id }, { "sha256", sha256 }, { "expires_in", 600 } });
        }

        private void Store(HttpListenerContext context, IList<Dictionary<string, object>> store, Dictionary<string, object> body)
        {
            store.Add(body);
            Json(context, 200, new Dictionary<string, object> { { "received", true } });
        }

        /// <summary>
        /// Revokes the access token and the refresh token issued with it.
        /// </summary>
        private void Logout(HttpListenerContext context)
        {
            string accessToken = Bearer(context);
            _accessTokens.Remove(accessToken);
            foreach (string refreshToken in _refreshTokens.Where(pair => pair.Value == accessToken).Select(pair => pair.Key).ToList()) _refreshTokens.Remove(refreshToken);
            Json(context, 200, new Dictionary<string, object> { { "revoked", true } });
        }

        private static string Challenge(string verifier)
        {
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string Bearer(HttpListenerContext context)
        {
            string header = context.Request.Headers["Authorization"] ?? string.Empty;
            return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7) : string.Empty;
        }

        private static Dictionary<string, object> Error(string code)
        {
            return new Dictionary<string, object> { { "error", code } };
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }

        private static string Text(IDictionary<string, object> values, string key)
        {
            object value;
            return values.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : string.Empty;
        }

        private Dictionary<string, object> Body(HttpListenerContext context)
        {
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                return _json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()) ?? new Dictionary<string, object>();
        }

        private void Json(HttpListenerContext context, int status, object value)
        {
            Reply(context, status, "application/json; charset=utf-8", _json.Serialize(value));
        }

        private static void Reply(HttpListenerContext context, int status, string contentType, string content)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(content);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
