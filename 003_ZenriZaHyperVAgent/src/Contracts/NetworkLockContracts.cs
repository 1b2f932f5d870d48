/*
 * Validates requests that turn a VM's network lock on or off, and defines the record of a lock's
 * stored state. Data annotations bound the length of the confirmation id and reason.
 * IsReasonAllowed picks the allowed reason set from Enabled, so "renewed" is accepted only when
 * disabling. ReasonValidationMessage supplies the matching error text for each direction.
 */
using System.ComponentModel.DataAnnotations;

namespace ZenriZa.HyperV.Agent.Contracts;

public sealed class NetworkLockUpdateRequest
{
    /// <summary>
    /// The sets compare ordinally and case-sensitively, so their entries are lowercase and
    /// IsReasonAllowed lowercases input before looking it up.
    /// </summary>
    private static readonly HashSet<string> EnableReasons = new(StringComparer.Ordinal)
    {
        "expired",
        "billing_hold",
        "manual",
    };

    private static readonly HashSet<string> DisableReasons = new(StringComparer.Ordinal)
    {
        "expired",
        "billing_hold",
        "manual",
        "renewed",
    };

    [Required]
    [StringLength(80, MinimumLength = 1)]
    public string ConfirmVmId { get; set; } = string.Empty;

    public bool Enabled { get; set; }

    [Required]
    [StringLength(32, MinimumLength = 1)]
    public string Reason { get; set; } = "expired";

    public static bool IsReasonAllowed(bool enabled, string? reason)
    {
        // A null reason becomes empty and is always rejected. For example, " Renewed " normalizes
        // to "renewed", which passes when disabling and fails when enabling.
        var normalized = (reason ?? string.Empty).Trim().ToLowerInvariant();
        var allowed = enabled ? EnableReasons : DisableReasons;
        return allowed.Contains(normalized);
    }

    public static string ReasonValidationMessage(bool enabled) =>
        enabled
            ? "Reason must be expired, billing_hold, or manual when enabling the network lock."
            : "Reason must be expired, billing_hold, manual, or renewed when disabling the network lock.";
}

public sealed record NetworkLockRecord(
    string VmId,
    bool Enabled,
    string Reason,
    string Status,
    string? LastTaskId,
    string? LastErrorCode,
    string? LastErrorMessage,
    DateTimeOffset? AppliedAt,
    DateTimeOffset UpdatedAt);
