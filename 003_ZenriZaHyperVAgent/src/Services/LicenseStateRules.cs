/*
 * Maps license-server status text to a fixed set of state strings. When a check fails, it uses the
 * last cached snapshot to decide whether running may continue in a grace period.
 */
namespace ZenriZa.HyperV.Agent.Services;

public static class LicenseStateRules
{
    public const string Active = "active";
    public const string Grace = "grace";
    public const string Expired = "expired";
    public const string Suspended = "suspended";
    public const string Revoked = "revoked";
    public const string ServerUnavailable = "server_unavailable";
    public const string Invalid = "invalid";
    private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Input is trimmed and lowercased first, so " Valid " becomes "active", and null or any
    /// unknown text becomes "invalid".
    /// </summary>
    public static string NormalizeServerStatus(string? status) => status?.Trim().ToLowerInvariant() switch
    {
        "active" or "valid" => Active,
        "expired" => Expired,
        "suspended" => Suspended,
        "revoked" => Revoked,
        "license_server_unreachable" or ServerUnavailable => ServerUnavailable,
        _ => Invalid,
    };

    public static LicenseFailureDecision EvaluateFailure(
        LicenseStatusSnapshot? cached, int gracePeriodHours, string? serverStatus, bool allowGracePeriod, DateTimeOffset now)
    {
        var normalized = NormalizeServerStatus(serverStatus);
        // Grace is only considered when it is allowed and the server was unreachable. Any other
        // status is returned normalized, with the raw text (or "invalid" for null) as the reason.
        if (!allowGracePeriod || normalized != ServerUnavailable)
            return new LicenseFailureDecision(normalized, InGracePeriod: false, GraceUntil: null, serverStatus ?? Invalid);

        // A cached check more than five minutes ahead of now signals a clock rollback, and grace
        // is refused.
        if (cached?.LastCheckedAt is { } cachedCheck && now + ClockRollbackTolerance < cachedCheck)
            return new LicenseFailureDecision(ServerUnavailable, InGracePeriod: false, null, "clock_rollback_detected");
        if (cached?.ExpiresAt is { } licenseExpiry && licenseExpiry <= now)
            return new LicenseFailureDecision(Expired, InGracePeriod: false, licenseExpiry, Expired);
        if (cached?.Valid != true || cached.LastValidAt is not { } lastValid)
            return new LicenseFailureDecision(ServerUnavailable, InGracePeriod: false, null, serverStatus ?? ServerUnavailable);

        // Grace runs from the last valid check, with negative hours treated as zero, and is capped
        // at license expiry. For example, a last valid check at 10:00 plus 72 hours ends grace at
        // 10:00 three days later, unless the license expires sooner.
        var graceExpiry = lastValid.AddHours(Math.Max(0, gracePeriodHours));
        if (cached.ExpiresAt is { } expiresAt && expiresAt < graceExpiry) graceExpiry = expiresAt;
        var withinGrace = graceExpiry >= now;
        return new LicenseFailureDecision(withinGrace ? Grace : ServerUnavailable, withinGrace, graceExpiry, serverStatus ?? ServerUnavailable);
    }
}
