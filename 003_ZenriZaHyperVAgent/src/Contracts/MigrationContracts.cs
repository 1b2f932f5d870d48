/*
 * Records describing the outcome of a migration precheck: a response with the overall verdict,
 * blocking reasons and individual check items.
 */
namespace ZenriZa.HyperV.Agent.Contracts;

/// <summary>
/// The trailing vm, network and destination payloads default to null, and mode defaults to "live"
/// when not supplied.
/// </summary>
public sealed record MigrationPrecheckResponse(
    string apiVersion,
    bool phase1Only,
    string vmRef,
    string vmName,
    string? destinationHost,
    bool probeDestination,
    bool canProceed,
    IReadOnlyList<string> blockingReasons,
    IReadOnlyList<MigrationCheckItem> checks,
    object? vm = null,
    object? network = null,
    object? destination = null,
    string mode = "live");

/// <summary>
/// One check result; autoFixable and manualAction flag how a failed check can be resolved, and
/// details defaults to null.
/// </summary>
public sealed record MigrationCheckItem(
    string code,
    string severity,
    bool passed,
    string message,
    string? suggestion,
    bool autoFixable,
    bool manualAction,
    object? details = null);
