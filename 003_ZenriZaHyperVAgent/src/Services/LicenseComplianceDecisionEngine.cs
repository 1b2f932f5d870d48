namespace ZenriZa.HyperV.Agent.Services;

/// <summary>
/// Licence statuses as the licence server and the local failure rules name them. Expired, Suspended
/// and Revoked use the same words as LicenseStateRules, so the mutation gate reports them by name.
/// </summary>
public static class LicenseAgentStatuses
{
    public const string Active = "active";
    public const string NodeLimitExceeded = "node_limit_exceeded";
    public const string Expired = "expired";
    public const string Suspended = "suspended";
    public const string Revoked = "revoked";
    /// <summary>The server refused this node (401 or 403): it is outside the licence circle.</summary>
    public const string OutOfCircle = "out_of_circle";
    /// <summary>The server gave no usable answer (rate limit, 5xx, network error).</summary>
    public const string Unknown = "unknown";
    /// <summary>Licensed features are held back until a valid licence answer arrives.</summary>
    public const string Limited = "limited";

    /// <summary>
    /// Only an active licence, or one whose state is merely unknown because the server could not be
    /// asked, may keep running on stored proof; every definite refusal may not.
    /// </summary>
    public static bool MayKeepRunningOffline(string status) =>
        status is Active or Unknown;
}

/// <summary>
/// Error codes reported for licence server answers, shown as LastErrorCode in the status.
/// </summary>
public static class LicenseBackendErrorCodes
{
    public const string AgentApiKeyInvalid = "AGENT_API_KEY_INVALID";
    public const string AgentCheckFailed = "AGENT_CHECK_FAILED";
    public const string AgentLicenseInvalid = "AGENT_LICENSE_INVALID";
    public const string AgentLicenseNotActivated = "AGENT_LICENSE_NOT_ACTIVATED";
    public const string AgentNodeForbidden = "AGENT_NODE_FORBIDDEN";
    public const string AgentRateLimited = "AGENT_RATE_LIMITED";
    public const string AgentRequestInvalid = "AGENT_REQUEST_INVALID";
    public const string AgentValidationFailed = "AGENT_VALIDATION_FAILED";
    public const string BundleCheckNotInitialized = "BUNDLE_CHECK_NOT_INITIALIZED";
    public const string BundleServiceUnavailable = "BUNDLE_SERVICE_UNAVAILABLE";
    public const string LicenseExpired = "LICENSE_EXPIRED";
    public const string LicenseNodeLimitExceeded = "LICENSE_NODE_LIMIT_EXCEEDED";
    public const string LicenseSuspended = "LICENSE_SUSPENDED";
}

/// <summary>
/// Outcome of judging one licence status: the status to report, its error code, whether licensed
/// features are blocked, and until when a grace window lasts.
/// </summary>
public sealed record LicenseComplianceDecision(
    string Status,
    string ErrorCode,
    bool FeatureBlocked,
    DateTimeOffset? GraceUntil);

public static class LicenseComplianceDecisionEngine
{
    private static readonly string[] Known =
    [
        LicenseAgentStatuses.Active, LicenseAgentStatuses.NodeLimitExceeded, LicenseAgentStatuses.Expired,
        LicenseAgentStatuses.Suspended, LicenseAgentStatuses.Revoked, LicenseAgentStatuses.OutOfCircle,
        LicenseAgentStatuses.Unknown, LicenseAgentStatuses.Limited,
    ];

    /// <summary>
    /// A stored snapshot proves a licence only while it was valid, was confirmed by the server at
    /// some time, and has not expired by now.
    /// </summary>
    public static bool HasValidStoredProof(LicenseStatusSnapshot previous, DateTimeOffset now) =>
        previous.Valid
        && previous.LastValidAt is not null
        && (previous.ExpiresAt is null || previous.ExpiresAt > now);

    /// <summary>
    /// Matches the server's status against the known names, ignoring case and treating "-" like
    /// "_"; "valid" and "licenseActive" mean active. A blank status takes the fallback, and any
    /// other text is kept lower-cased so it is reported as the server sent it.
    /// </summary>
    public static string NormalizeAgentStatus(string? status, string fallback)
    {
        var value = string.IsNullOrWhiteSpace(status) ? fallback : status.Trim();
        if (value.Equals("valid", StringComparison.OrdinalIgnoreCase)
            || value.Equals("licenseActive", StringComparison.OrdinalIgnoreCase))
        {
            return LicenseAgentStatuses.Active;
        }
        var normalized = value.Replace('-', '_').ToLowerInvariant();
        return Known.FirstOrDefault(x => x == normalized) ?? normalized;
    }

    /// <summary>
    /// Only an active status unblocks licensed features. Any other status blocks them, unless
    /// verified offline proof lets a status that may keep running offline continue for seven days.
    /// </summary>
    public static LicenseComplianceDecision Evaluate(
        string status,
        string errorCode,
        LicenseStatusSnapshot? previous,
        bool isVerifiedOffline,
        DateTimeOffset now)
    {
        if (status == LicenseAgentStatuses.Active)
        {
            return new LicenseComplianceDecision(status, string.Empty, FeatureBlocked: false, GraceUntil: null);
        }
        if (isVerifiedOffline
            && previous is not null
            && HasValidStoredProof(previous, now)
            && LicenseAgentStatuses.MayKeepRunningOffline(status))
        {
            return new LicenseComplianceDecision(status, errorCode, FeatureBlocked: false, GraceUntil: now.AddDays(7));
        }
        return new LicenseComplianceDecision(status, errorCode, FeatureBlocked: true, GraceUntil: null);
    }
}
