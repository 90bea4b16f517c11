/*
 * Wraps the backend's add-in endpoints in synchronous JSON calls. Each public method builds a
 * dictionary body or query string, sends it through Request, and maps the reply dictionary into a
 * result object using the typed Get helpers, which fall back to defaults when a field is missing
 * or malformed. Sign-in runs StartAuthorization, then ExchangeAuthorization with the matching
 * verifier, then Refresh as tokens expire. GetAccount, CreateImport, the report methods and Logout
 * take the resulting access token, which is sent as a bearer header. HTTP failures and network
 * failures surface as ApiException with a status and an error code, and each call logs one status
 * line through the optional logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using CYVERIA.Shared;

namespace CYVERIA.CorelPlugin
{
    /// <summary>
    /// Holds no token state of its own, so callers pass a token into every call that needs one; one
    /// instance shares its base URL and serializer across all calls.
    /// </summary>
    public sealed class ApiClient
    {
        private readonly string _baseUrl;
        private readonly PluginLogger _logger;
        private readonly System.Web.Script.Serialization.JavaScriptSerializer _json = new System.Web.Script.Serialization.JavaScriptSerializer();

        public ApiClient(string baseUrl, PluginLogger logger = null)
        {
            // Trailing slashes are removed so that request paths, which all start with '/', join
            // without a doubled separator.
            _baseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
            _logger = logger;
            // The limit covers both Serialize and Deserialize. The import body carries the whole
            // SVG text, which may reach SvgProcessor.MaximumBytes UTF-8 bytes before JSON escaping
            // enlarges it.
            _json.MaxJsonLength = 4194304;
            // OR adds TLS 1.2 to the protocols already enabled, and the setting is process-wide,
            // so it affects every HttpWebRequest in the host process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Sends only the S256 challenge, so the verifier stays with the caller; it must later
        /// reach ExchangeAuthorization together with the same redirect URI.
        /// </summary>
        public AuthorizationStart StartAuthorization(string challenge, string state, string redirectUri)
        {
            var payload = Request("POST", "/api/plugin/corel/authorization", new Dictionary<string, object>
            {
                { "code_challenge", challenge },
                { "code_challenge_method", "S256" },
                { "state", state },
                { "redirect_uri", redirectUri },
                { "client_name", "CYVERIA para CorelDRAW" }
            }, null, "AUTHORIZATION_START");
            var authorizationUri = GetString(payload, "authorization_uri");
            Uri parsed;
            var expectedBase = new Uri(_baseUrl + "/");
            // The sign-in URI is accepted only when its scheme, host and port match the base URL;
            // path and query are not compared. An https base with no port has port 443, so a URI
            // naming port 8443 on the same host is rejected.
            if (!Uri.TryCreate(authorizationUri, UriKind.Absolute, out parsed) ||
                !string.Equals(parsed.Scheme, expectedBase.Scheme, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(parsed.Host, expectedBase.Host, StringComparison.OrdinalIgnoreCase) ||
                parsed.Port != expectedBase.Port)
            {
                // The 500 is set on the client side: the HTTP call itself succeeded, but its
                // content was refused.
                throw new ApiException(500, "INVALID_AUTHORIZATION_URI");
            }
            return new AuthorizationStart
            {
                RequestId = GetString(payload, "request_id"),
                AuthorizationUri = authorizationUri,
                ExpiresInSeconds = GetInt(payload, "expires_in", 600)
            };
        }

        /// <summary>
        /// ParseGrant throws when either token is missing, so callers get either a complete grant
        /// or an exception.
        /// </summary>
        public AccessGrant ExchangeAuthorization(string code, string verifier, string redirectUri)
        {
            var payload = Request("POST", "/api/plugin/corel/token", new Dictionary<string, object>
            {
                { "grant_type", "authorization_code" },
                { "code", code },
                { "code_verifier", verifier },
                { "redirect_uri", redirectUri }
            }, null, "TOKEN_EXCHANGE");
            return ParseGrant(payload);
        }

        /// <summary>
        /// Uses the same endpoint as the code exchange. The reply must again carry both tokens, so
        /// a reply holding only a new access token throws EMPTY_TOKEN_RESPONSE.
        /// </summary>
        public AccessGrant Refresh(string refreshToken)
        {
            var payload = Request("POST", "/api/plugin/corel/token", new Dictionary<string, object>
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", refreshToken }
            }, null, "TOKEN_REFRESH");
            return ParseGrant(payload);
        }

        public AccountSnapshot GetAccount(string accessToken)
        {
            // Missing sections become empty dictionaries through GetObject. An empty reply
            // therefore yields tier and state "free", PluginAllowed false and empty strings.
            var payload = Request("GET", "/api/plugin/corel/account", null, accessToken, "ACCOUNT");
            var user = GetObject(payload, "user");
            var entitlement = GetObject(payload, "entitlement");
            var plugin = GetObject(payload, "plugin");
            return new AccountSnapshot
            {
                Name = GetString(user, "name", string.Empty),
                Email = GetString(user, "email", string.Empty),
                Tier = GetString(entitlement, "tier", "free"),
                State = GetString(entitlement, "state", "free"),
                PluginAllowed = GetBool(plugin, "allowed"),
                PlansUrl = GetString(plugin, "plans_url", string.Empty)
            };
        }

        /// <summary>
        /// Sends no token. A null currentVersion goes out as PluginVersion.Display in the query, but
        /// the returned CurrentVersion falls back to the caller's null.
        /// </summary>
        public PluginUpdateInfo GetUpdateInfo(string currentVersion, string locale)
        {
            var query = "?current_version=" + Uri.EscapeDataString(currentVersion ?? PluginVersion.Display) +
                "&locale=" + Uri.EscapeDataString(Localizer.NormalizeLocale(locale));
            var payload = Request("GET", "/api/plugin/corel/update" + query, null, null, "UPDATE_CHECK");
            // Sha256 is lowercased, so any comparison against a computed digest must use lowercase
            // hex. The check interval defaults to 21600 seconds when absent or not an integer.
            return new PluginUpdateInfo
            {
                CurrentVersion = GetString(payload, "current_version", currentVersion),
                LatestVersion = GetString(payload, "latest_version", string.Empty),
                MinimumSupportedVersion = GetString(payload, "minimum_supported_version", string.Empty),
                UpdateAvailable = GetBool(payload, "update_available"),
                Mandatory = GetBool(payload, "mandatory"),
                DownloadUrl = GetString(payload, "download_url", string.Empty),
                Sha256 = GetString(payload, "sha256", string.Empty).ToLowerInvariant(),
                SizeBytes = GetLong(payload, "size_bytes", 0L),
                ReleasedAt = GetString(payload, "released_at", string.Empty),
                ReleaseNotes = GetString(payload, "release_notes", string.Empty),
                CheckIntervalSeconds = GetInt(payload, "check_interval_seconds", 21600)
            };
        }

        /// <summary>
        /// Every check on the file runs before any network call: a missing file throws
        /// SVG_NOT_FOUND and an oversized one throws SVG_SIZE_LIMIT, both as InvalidDataException.
        /// </summary>
        public PluginImportStart CreateImport(PreparedDesign design, string accessToken, string expectedWebAppUrl)
        {
            if (design == null || string.IsNullOrWhiteSpace(design.FilePath) || !File.Exists(design.FilePath))
                throw new InvalidDataException("SVG_NOT_FOUND");
            var svg = File.ReadAllText(design.FilePath, Encoding.UTF8);
            // Counts encoded bytes, not characters, so non-ASCII text reaches the limit sooner.
            // For example, 1,000,000 copies of 'é' encode to 2,000,000 bytes.
            if (Encoding.UTF8.GetByteCount(svg) > SvgProcessor.MaximumBytes)
                throw new InvalidDataException("SVG_SIZE_LIMIT");
            // Blank fields get defaults, and any mode other than NeonFlex is sent as "box". Arch
            // falls back to process bitness, so a 32-bit host process reports x86 even on 64-bit
            // Windows.
            var payload = Request("POST", "/api/plugin/corel/imports", new Dictionary<string, object>
            {
                { "svg", svg },
                { "file_name", BuildImportFileName(design.SourceFileName) },
                { "width_mm", design.WidthMm },
                { "height_mm", design.HeightMm },
                { "mode", design.Mode == ProjectMode.NeonFlex ? "neon-flex" : "box" },
                { "locale", Localizer.NormalizeLocale(design.Locale) },
                { "plugin_version", string.IsNullOrWhiteSpace(design.PluginVersion) ? PluginVersion.MarketingVersion : design.PluginVersion },
                { "host", string.IsNullOrWhiteSpace(design.Host) ? "coreldraw" : design.Host },
                { "platform", string.IsNullOrWhiteSpace(design.Platform) ? "windows" : design.Platform },
                { "arch", string.IsNullOrWhiteSpace(design.Architecture) ? (Environment.Is64BitProcess ? "x64" : "x86") : design.Architecture },
                { "host_version", design.HostVersion ?? "unknown" }
            }, accessToken, "IMPORT_CREATE");
            var importUrl = GetString(payload, "import_url");
            Uri imported, expected;
            // The import URL is checked against expectedWebAppUrl rather than the API base, using
            // the same scheme, host and port rule. A null or relative expectedWebAppUrl fails
            // TryCreate, so the import throws INVALID_IMPORT_URI.
            if (!Uri.TryCreate(importUrl, UriKind.Absolute, out imported) ||
                !Uri.TryCreate((expectedWebAppUrl ?? string.Empty).TrimEnd('/') + "/", UriKind.Absolute, out expected) ||
                !string.Equals(imported.Scheme, expected.Scheme, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(imported.Host, expected.Host, StringComparison.OrdinalIgnoreCase) ||
                imported.Port != expected.Port)
            {
                throw new ApiException(500, "INVALID_IMPORT_URI");
            }
            // Unlike the update hash, this Sha256 is passed through without lowercasing.
            return new PluginImportStart
            {
                ImportUrl = importUrl,
                Sha256 = GetString(payload, "sha256"),
                ExpiresInSeconds = GetInt(payload, "expires_in", 600)
            };
        }

        /// <summary>
        /// Builds the uploaded file name from the document name. It drops the extension and
        /// directory, replaces control and path-reserved characters with '-', keeps at most 100
        /// characters and appends ".svg".
        /// </summary>
        private static string BuildImportFileName(string sourceFileName)
        {
            var raw = string.Empty;
            // On .NET Framework, GetFileNameWithoutExtension throws on invalid path characters;
            // the empty catch turns that into the default stem.
            try { raw = Path.GetFileNameWithoutExtension(sourceFileName ?? string.Empty); }
            catch { }
            if (string.IsNullOrWhiteSpace(raw))
                raw = "coreldraw-selection";

            var builder = new StringBuilder(Math.Min(100, raw.Length));
            var trimmed = raw.Trim();
            for (var index = 0; index < trimmed.Length; index++)
            {
                var character = trimmed[index];
                var unsafeCharacter = character < 32 || character == 127 ||
                    character == '\\' || character == '/' || character == ':' ||
                    character == '*' || character == '?' || character == '"' ||
                    character == '<' || character == '>' || character == '|';
                builder.Append(unsafeCharacter ? '-' : character);
                // The cap is tested after each append, so the builder never exceeds 100
                // characters.
                if (builder.Length >= 100) break;
            }

            // The trim runs after the cut, so the stem can shrink further. A stem of "***" becomes
            // "---", trims to empty, and falls back to coreldraw-selection.svg.
            var stem = builder.ToString().Trim(' ', '.', '-');
            if (string.IsNullOrWhiteSpace(stem)) stem = "coreldraw-selection";
            return stem + ".svg";
        }

        /// <summary>
        /// Null string fields are sent as "unknown", or PluginVersion.MarketingVersion for the
        /// version, so the body always carries all eight keys. The reply is discarded.
        /// </summary>
        public void ReportDiagnostic(PluginDiagnostic diagnostic, string accessToken)
        {
            if (diagnostic == null) throw new ArgumentNullException("diagnostic");
            Request("POST", "/api/plugin/corel/diagnostics", new Dictionary<string, object>
            {
                { "stage", diagnostic.Stage ?? "unknown" },
                { "plugin_version", diagnostic.PluginVersion ?? PluginVersion.MarketingVersion },
                { "corel_version", diagnostic.CorelVersion ?? "unknown" },
                { "corel_major_version", diagnostic.CorelMajorVersion ?? "unknown" },
                { "exception_chain", diagnostic.ExceptionChain ?? "unknown" },
                { "selection_count", diagnostic.SelectionCount },
                { "shape_types", diagnostic.ShapeTypes ?? "unknown" },
                { "mode", diagnostic.Mode ?? "unknown" }
            }, accessToken, "DIAGNOSTIC_REPORT");
        }

        public void ReportError(PluginErrorReport report, string accessToken)
        {
            // A report without a Diagnostic is refused with the parameter name "report", before
            // anything is sent.
            if (report == null || report.Diagnostic == null) throw new ArgumentNullException("report");
            var diagnostic = report.Diagnostic;
            Request("POST", "/api/plugin/corel/error-reports", new Dictionary<string, object>
            {
                { "stage", diagnostic.Stage ?? "unknown" },
                { "plugin_version", diagnostic.PluginVersion ?? PluginVersion.MarketingVersion },
                { "corel_version", diagnostic.CorelVersion ?? "unknown" },
                { "corel_major_version", diagnostic.CorelMajorVersion ?? "unknown" },
                { "exception_chain", diagnostic.ExceptionChain ?? "unknown" },
                { "selection_count", diagnostic.SelectionCount },
                { "shape_types", diagnostic.ShapeTypes ?? "unknown" },
                { "mode", diagnostic.Mode ?? "unknown" },
                { "log", report.Log ?? string.Empty }
            }, accessToken, "ERROR_REPORT");
        }

        public void Logout(string accessToken)
        {
            // The empty dictionary serializes to "{}", so a body and ContentLength are still sent.
            // Errors throw as for any other call.
            Request("POST", "/api/plugin/corel/logout", new Dictionary<string, object>(), accessToken, "LOGOUT");
        }

        /// <summary>
        /// The expiry is stamped at parse time. For example, expires_in 3600 gives one hour from
        /// now, while a missing or negative value gives now, so the grant is already expired.
        /// </summary>
        private static AccessGrant ParseGrant(IDictionary<string, object> payload)
        {
            var expires = GetInt(payload, "expires_in", 0);
            var grant = new AccessGrant
            {
                AccessToken = GetString(payload, "access_token"),
                RefreshToken = GetString(payload, "refresh_token"),
                ExpiresInSeconds = expires,
                ExpiresAtUtc = DateTime.UtcNow.AddSeconds(Math.Max(0, expires))
            };
            if (string.IsNullOrWhiteSpace(grant.AccessToken) || string.IsNullOrWhiteSpace(grant.RefreshToken))
                throw new ApiException(500, "EMPTY_TOKEN_RESPONSE");
            return grant;
        }

        /// <summary>
        /// Every call goes through here. An empty reply, or one that is not a JSON object, becomes
        /// an empty dictionary rather than an error, so callers see their defaults.
        /// </summary>
        private IDictionary<string, object> Request(string method, string path, object body, string accessToken, string diagnosticStage)
        {
            var request = (HttpWebRequest)WebRequest.Create(_baseUrl + path);
            request.Method = method;
            request.Accept = "application/json";
            request.ContentType = "application/json; charset=utf-8";
            request.UserAgent = PluginVersion.UserAgent;
            request.Timeout = 12000;
            request.ReadWriteTimeout = 12000;
            // With redirects off, a 3xx reply comes back as a normal response, and its body is
            // parsed like any other.
            request.AllowAutoRedirect = false;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            // A blank token sends no Authorization header at all.
            if (!string.IsNullOrWhiteSpace(accessToken))
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + accessToken;

            try
            {
                if (body != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(_json.Serialize(body));
                    // Uses the byte count, not the string length, because multibyte UTF-8
                    // characters make the encoded body longer.
                    request.ContentLength = bytes.Length;
                    // The body is written inside the try, so a connection failure at this point
                    // is reported as BACKEND_UNAVAILABLE too.
                    using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream ?? Stream.Null, Encoding.UTF8))
                {
                    var content = reader.ReadToEnd();
                    bool parsed;
                    var payload = ParseObject(content, out parsed);
                    LogHttp(diagnosticStage, (int)response.StatusCode, parsed, null);
                    return payload;
                }
            }
            catch (WebException ex)
            {
                // No response object means no HTTP reply arrived, as with DNS, connect or timeout
                // failures, and this is reported as status 0.
                var response = ex.Response as HttpWebResponse;
                if (response == null) throw new ApiException(0, "BACKEND_UNAVAILABLE");
                var code = (int)response.StatusCode;
                string content;
                using (response)
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream ?? Stream.Null, Encoding.UTF8))
                {
                    content = reader.ReadToEnd();
                }
                bool parsed;
                var payload = ParseObject(content, out parsed);
                var errorCode = GetString(payload, "error", "API_ERROR");
                // A 404 without an "error" field is relabelled. For example, an HTML 404 page
                // parses to an empty dictionary, gives API_ERROR, and becomes
                // PLUGIN_ENDPOINT_NOT_AVAILABLE.
                if (code == 404 && errorCode == "API_ERROR") errorCode = "PLUGIN_ENDPOINT_NOT_AVAILABLE";
                LogHttp(diagnosticStage, code, parsed, errorCode);
                throw new ApiException(code, errorCode);
            }
        }

        private IDictionary<string, object> ParseObject(string value)
        {
            bool parsed;
            return ParseObject(value, out parsed);
        }

        /// <summary>
        /// A JSON array or scalar makes Deserialize throw, which is caught as an empty dictionary
        /// with parsed false. A JSON null also yields empty and false.
        /// </summary>
        private IDictionary<string, object> ParseObject(string value, out bool parsed)
        {
            parsed = false;
            if (string.IsNullOrWhiteSpace(value)) return new Dictionary<string, object>();
            try
            {
                var dictionary = _json.Deserialize<Dictionary<string, object>>(value);
                parsed = dictionary != null;
                return dictionary ?? new Dictionary<string, object>();
            }
            catch { return new Dictionary<string, object>(); }
        }

        /// <summary>
        /// Logs only the stage, status, parse flag and error code, never the body or tokens. A
        /// blank stage suppresses the line.
        /// </summary>
        private void LogHttp(string stage, int statusCode, bool parsed, string errorCode)
        {
            if (_logger == null || string.IsNullOrWhiteSpace(stage)) return;
            var message = "auth stage=" + stage + " http_status=" + statusCode.ToString() + " response_parsed=" + (parsed ? "yes" : "no");
            if (!string.IsNullOrWhiteSpace(errorCode)) message += " error_code=" + errorCode;
            _logger.Info(message);
        }

        private static IDictionary<string, object> GetObject(IDictionary<string, object> values, string key)
        {
            object value;
            // JavaScriptSerializer returns nested JSON objects as Dictionary<string, object>, so
            // this type test matches them. Arrays or scalars fall through to an empty dictionary.
            if (values != null && values.TryGetValue(key, out value) && value is IDictionary<string, object>)
                return (IDictionary<string, object>)value;
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Whitespace-only text counts as missing. Numbers and booleans go through
        /// Convert.ToString, so JSON true becomes "True".
        /// </summary>
        private static string GetString(IDictionary<string, object> values, string key, string fallback = "")
        {
            object value;
            if (values == null || !values.TryGetValue(key, out value) || value == null) return fallback;
            var text = Convert.ToString(value);
            return string.IsNullOrWhiteSpace(text) ? fallback : text;
        }

        private static int GetInt(IDictionary<string, object> values, string key, int fallback)
        {
            object value;
            int parsed;
            // Values round-trip through text, so both 600 and "600" parse. A fractional number or
            // one beyond int range falls back.
            return values != null && values.TryGetValue(key, out value) && int.TryParse(Convert.ToString(value), out parsed) ? parsed : fallback;
        }

        private static long GetLong(IDictionary<string, object> values, string key, long fallback)
        {
            object value;
            long parsed;
            // Follows the same text round-trip as GetInt, which lets sizes beyond the int range
            // parse.
            return values != null && values.TryGetValue(key, out value) && long.TryParse(Convert.ToString(value), out parsed) ? parsed : fallback;
        }

        private static bool GetBool(IDictionary<string, object> values, string key)
        {
            object value;
            bool parsed;
            // Only values whose text parses as true, in any letter case, give true. "1", "yes" or
            // a missing key all give false.
            return values != null && values.TryGetValue(key, out value) && bool.TryParse(Convert.ToString(value), out parsed) && parsed;
        }
    }
}
