using System.Text.Json.Serialization;

namespace ZenriZa.HyperV.Agent.Services;

/// <summary>
/// Cached public snapshot of the local license state.
/// Never contains the License Key or a signed API key.
/// </summary>
public sealed record LicenseStatusSnapshot(
    bool Enabled,
    string Mode,
    string Status,
    bool Valid,
    bool InGracePeriod,
    string MachineFingerprintHash,
    string LicenseId,
    string LicenseKeyPrefix,
    string NodeId,
    string NodeStatus,
    int NodeCount,
    DateTimeOffset? LastCheckedAt,
    DateTimeOffset? LastValidAt,
    DateTimeOffset? GraceUntil,
    DateTimeOffset? ExpiresAt,
    Dictionary<string, bool> Features,
    int MaxNodes,
    int MaxVms,
    string LastErrorCode,
    string LastErrorMessage)
{
    /// <summary>
    /// Licensing is switched off, so the snapshot reports Valid as true with no limits or features;
    /// nothing here should be read as a failed check.
    /// </summary>
    public static LicenseStatusSnapshot Disabled()
    {
        return new LicenseStatusSnapshot(
            false,
            "disabled",
            "disabled",
            true,
            false,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            0,
            null,
            null,
            null,
            null,
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase),
            0,
            0,
            string.Empty,
            string.Empty);
    }

    /// <summary>
    /// Placeholder before the first check completes; Valid is false, so licensed features stay off
    /// until a result arrives.
    /// </summary>
    public static LicenseStatusSnapshot Starting(string mode, string machineFingerprintHash)
    {
        return new LicenseStatusSnapshot(
            true,
            mode,
            "starting",
            false,
            false,
            machineFingerprintHash,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            0,
            null,
            null,
            null,
            null,
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase),
            0,
            0,
            string.Empty,
            string.Empty);
    }

    /// <summary>
    /// Used when no License Key is set; the error code and message are fixed so the status endpoint
    /// can tell this apart from a failed validation.
    /// </summary>
    public static LicenseStatusSnapshot Unconfigured(string mode, string machineFingerprintHash)
    {
        return new LicenseStatusSnapshot(
            true,
            mode,
            "unconfigured",
            false,
            false,
            machineFingerprintHash,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            0,
            null,
            null,
            null,
            null,
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase),
            0,
            0,
            "license_not_configured",
            "License Key has not been configured. Base configuration remains available; licensed features remain disabled.");
    }

    public static LicenseStatusSnapshot FromValidResponse(
        string mode,
        string machineFingerprintHash,
        LicenseValidationResponse response)
    {
        var now = DateTimeOffset.UtcNow;
        // Expiry is judged against this call's clock: an ExpiresAt equal to now already counts as
        // expired, and a null ExpiresAt never expires, so the snapshot is then active and valid.
        var expired = response.ExpiresAt is not null && response.ExpiresAt.Value <= now;

        // An expired response still records LastValidAt as now, because the server answered; only
        // Valid and Status reflect the expiry, and no grace period applies.
        return new LicenseStatusSnapshot(
            Enabled: true,
            Mode: mode,
            Status: expired ? "expired" : "active",
            Valid: !expired,
            InGracePeriod: false,
            MachineFingerprintHash: machineFingerprintHash,
            LicenseId: response.LicenseId,
            LicenseKeyPrefix: response.LicenseKeyPrefix,
            NodeId: response.NodeId,
            NodeStatus: response.NodeStatus,
            NodeCount: response.NodeCount,
            LastCheckedAt: now,
            LastValidAt: now,
            GraceUntil: null,
            ExpiresAt: response.ExpiresAt,
            Features: response.Features,
            MaxNodes: response.MaxNodes,
            MaxVms: response.MaxVms,
            LastErrorCode: expired ? "expired" : string.Empty,
            LastErrorMessage: expired ? "License has expired." : string.Empty);
    }

    public static LicenseStatusSnapshot FromFailure(
        string mode,
        string machineFingerprintHash,
        LicenseStatusSnapshot? cached,
        int gracePeriodHours,
        string errorCode,
        string errorMessage,
        bool allowGracePeriod)
    {
        var now = DateTimeOffset.UtcNow;
        // Status, grace state, GraceUntil and the stored error code all come from the shared
        // failure rules, so this factory never decides them itself; the caller's errorCode may be
        // replaced by decision.ErrorCode, while errorMessage is kept as given.
        var decision = LicenseStateRules.EvaluateFailure(
            cached,
            gracePeriodHours,
            errorCode,
            allowGracePeriod,
            now);

        // Valid is always false here, even inside a grace period; callers must read InGracePeriod
        // and GraceUntil to keep licensed features running.
        return new LicenseStatusSnapshot(
            Enabled: true,
            Mode: mode,
            Status: decision.Status,
            Valid: false,
            InGracePeriod: decision.InGracePeriod,
            MachineFingerprintHash: machineFingerprintHash,
            LicenseId: cached?.LicenseId ?? string.Empty,
            LicenseKeyPrefix: cached?.LicenseKeyPrefix ?? string.Empty,
            NodeId: cached?.NodeId ?? string.Empty,
            NodeStatus: cached?.NodeStatus ?? string.Empty,
            NodeCount: cached?.NodeCount ?? 0,
            LastCheckedAt: now,
            LastValidAt: cached?.LastValidAt,
            GraceUntil: decision.GraceUntil,
            ExpiresAt: cached?.ExpiresAt,
            Features: cached?.Features ?? new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase),
            MaxNodes: cached?.MaxNodes ?? 0,
            MaxVms: cached?.MaxVms ?? 0,
            LastErrorCode: decision.ErrorCode,
            LastErrorMessage: errorMessage);
    }
}

/// <summary>
/// Request body for the existing local /license/deactivate endpoint.
/// Machine fingerprint and node identity are confirmation guardrails supplied by
/// the operator after reviewing /license/status; the endpoint still uses the
/// locally computed values when constructing its own deactivation request.
/// </summary>
public sealed class LicenseDeactivationCommand
{
    /// <summary>
    /// Compared by the endpoint against its own values as a confirmation step; the request sent
    /// upstream never uses these fields.
    /// </summary>
    public string ConfirmMachineFingerprintHash { get; set; } = string.Empty;

    public string ConfirmNodeId { get; set; } = string.Empty;

    public string Reason { get; set; } = string.Empty;

    /// <summary>
    /// Must be exactly "deactivateNode"; any other value is refused before the server is called.
    /// </summary>
    public string Action { get; set; } = string.Empty;

    public int CredentialVersion { get; set; }

    /// <summary>
    /// Sent as the idempotency key; a blank value gets a new random one.
    /// </summary>
    public string DeactivationId { get; set; } = string.Empty;

    public string RequestedBy { get; set; } = string.Empty;
}

/// <summary>
/// Request body sent to POST /api/v1/licenses/deactivate.
/// Field names intentionally match the backend MVP contract.
/// </summary>
public sealed class LicenseDeactivationRequest
{
    /// <summary>
    /// Holds the full License Key, unlike LicenseStatusSnapshot, which only keeps its prefix.
    /// </summary>
    public string LicenseKey { get; set; } = string.Empty;

    public string MachineFingerprintHash { get; set; } = string.Empty;

    public string NodeName { get; set; } = string.Empty;

    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// Response body from POST /api/v1/licenses/deactivate.
/// The caller still needs the HTTP status code to distinguish a safe no-op
/// from an actual seat release, for example:
/// - already_released: no seat was consumed, but no Host state should change;
/// - deactivated: a seat was released, local deactivation markers may be set.
/// </summary>
public sealed class LicenseDeactivationServerResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Together with the HTTP status code this separates an actual seat release from an
    /// already_released no-op; only a real release should change local Host state.
    /// </summary>
    [JsonPropertyName("released")]
    public bool Released { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("licenseId")]
    public string LicenseId { get; set; } = string.Empty;

    [JsonPropertyName("licenseKeyPrefix")]
    public string LicenseKeyPrefix { get; set; } = string.Empty;

    [JsonPropertyName("nodeId")]
    public string NodeId { get; set; } = string.Empty;

    [JsonPropertyName("nodeStatus")]
    public string NodeStatus { get; set; } = string.Empty;
}

/// <summary>
/// Local envelope used by LicenseService after merging the HTTP status code
/// with the backend response body.
/// </summary>
public sealed record LicenseDeactivationResult(
    bool Ok,
    string Status,
    string Message,
    int StatusCode,
    string LicenseId,
    string LicenseKeyPrefix,
    string NodeId,
    string NodeStatus,
    bool Released)
{
    /// <summary>
    /// Fail results carry no license or node identity and Released is always false, so callers must
    /// not treat them as a released seat.
    /// </summary>
    public static LicenseDeactivationResult Fail(string status, string message, int statusCode)
    {
        return new LicenseDeactivationResult(
            Ok: false,
            Status: status,
            Message: message,
            StatusCode: statusCode,
            LicenseId: string.Empty,
            LicenseKeyPrefix: string.Empty,
            NodeId: string.Empty,
            NodeStatus: string.Empty,
            Released: false);
    }
}
