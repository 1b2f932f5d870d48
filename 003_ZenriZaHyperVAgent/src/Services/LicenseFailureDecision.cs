/*
 * Carries the status, grace flag, grace end and error code chosen after a failed license check.
 */
namespace ZenriZa.HyperV.Agent.Services;

public sealed record LicenseFailureDecision(
    string Status,
    bool InGracePeriod,
    DateTimeOffset? GraceUntil,
    string ErrorCode);
