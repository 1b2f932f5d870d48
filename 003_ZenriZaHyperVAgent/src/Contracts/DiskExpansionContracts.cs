/*
 * Immutable records describe a VM's disks and blockers, the outcome of each check, and a disk
 * expansion preview that bundles those checks with current and target sizes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenriZa.HyperV.Agent.Contracts;

/// <summary>
/// DiskIdentifier falls back to an empty string when the caller omits it.
/// </summary>
public sealed record DiskExpansionDisk(
    string Role,
    int DiskIndex,
    string Path,
    long SizeBytes,
    string ControllerType,
    int ControllerNumber,
    int ControllerLocation,
    string DiskIdentifier = "");

public sealed record DiskExpansionInventory(
    string PowerState,
    string HyperVVmId,
    IReadOnlyList<DiskExpansionDisk> Disks,
    IReadOnlyList<string> Blockers,
    DateTimeOffset ObservedAt);

public sealed record DiskExpansionCheck(string Code, bool Passed, string Message);

/// <summary>
/// Unless overridden, the preview uses the power action graceful_shutdown_expand_start, a 180
/// second shutdown timeout and a 120 second start timeout.
/// </summary>
public sealed record DiskExpansionPreview(
    string VmId,
    string Action,
    string Role,
    int DiskIndex,
    long CurrentSizeBytes,
    long TargetSizeBytes,
    long AdditionalBytes,
    bool CanProceed,
    string GuestPartitionAction,
    IReadOnlyList<DiskExpansionCheck> Checks,
    DateTimeOffset ObservedAt,
    string PowerAction = "graceful_shutdown_expand_start",
    int ShutdownTimeoutSeconds = 180,
    int StartTimeoutSeconds = 120);
