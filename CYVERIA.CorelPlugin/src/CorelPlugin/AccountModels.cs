/*
 * Plain records for diagnostics, error reports, account state and two sign-in flows, plus two
 * exceptions that replace blank error details with fixed fallback codes. The records only hold
 * values. The exceptions make sure ErrorCode, Stage and Message are never empty, so callers can
 * show or log them without null checks.
 */
using System;

namespace CYVERIA.CorelPlugin
{
    public sealed class PluginDiagnostic
    {
        public string Stage { get; set; }
        public string PluginVersion { get; set; }
        public string CorelVersion { get; set; }
        public string CorelMajorVersion { get; set; }
        public string ExceptionChain { get; set; }
        public int SelectionCount { get; set; }
        public string ShapeTypes { get; set; }
        public string Mode { get; set; }
    }

    public sealed class PluginErrorReport
    {
        public PluginDiagnostic Diagnostic { get; set; }
        public string Log { get; set; }
    }

    public sealed class AccountSnapshot
    {
        /// <summary>
        /// Sets both Tier and State to "free". A new snapshot therefore reads as a free account,
        /// and PluginAllowed stays false until it is set.
        /// </summary>
        public AccountSnapshot()
        {
            Tier = "free";
            State = "free";
        }

        public string Name { get; set; }
        public string Email { get; set; }
        public string Tier { get; set; }
        public string State { get; set; }
        public bool PluginAllowed { get; set; }
        public string PlansUrl { get; set; }
    }

    /// <summary>
    /// The expiry and poll interval are whole seconds, kept as given, with no check that either is
    /// positive.
    /// </summary>
    public sealed class DeviceAuthorization
    {
        public string DeviceCode { get; set; }
        public string UserCode { get; set; }
        public string VerificationUriComplete { get; set; }
        public int ExpiresInSeconds { get; set; }
        public int PollIntervalSeconds { get; set; }
    }

    public sealed class AccessGrant
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public int ExpiresInSeconds { get; set; }
        /// <summary>
        /// This is stored next to ExpiresInSeconds, and nothing here keeps the two in step, so code
        /// that sets one must set the other.
        /// </summary>
        public DateTime ExpiresAtUtc { get; set; }
    }

    public sealed class AuthorizationStart
    {
        public string RequestId { get; set; }
        public string AuthorizationUri { get; set; }
        public int ExpiresInSeconds { get; set; }
    }

    public sealed class AuthorizationCallback
    {
        public string Code { get; set; }
        public string State { get; set; }
    }

    public sealed class ApiException : Exception
    {
        /// <summary>
        /// A null, empty or whitespace errorCode becomes "API_ERROR" for both Message and
        /// ErrorCode, so ErrorCode is never blank. statusCode is stored unchanged, with no range
        /// check.
        /// </summary>
        public ApiException(int statusCode, string errorCode)
            : base(string.IsNullOrWhiteSpace(errorCode) ? "API_ERROR" : errorCode)
        {
            StatusCode = statusCode;
            ErrorCode = string.IsNullOrWhiteSpace(errorCode) ? "API_ERROR" : errorCode;
        }

        public int StatusCode { get; private set; }
        public string ErrorCode { get; private set; }
    }

    public sealed class AuthFlowException : Exception
    {
        /// <summary>
        /// Message comes from the inner exception, or is "AUTH_FLOW_ERROR" when there is none. A
        /// blank stage becomes "UNKNOWN".
        /// </summary>
        public AuthFlowException(string stage, Exception innerException)
            : base(innerException == null ? "AUTH_FLOW_ERROR" : innerException.Message, innerException)
        {
            Stage = string.IsNullOrWhiteSpace(stage) ? "UNKNOWN" : stage;
        }

        public string Stage { get; private set; }
    }
}
