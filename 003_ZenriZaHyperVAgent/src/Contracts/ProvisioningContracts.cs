/*
 * Immutable record types carrying provisioning progress, per-adapter and per-disk results, and
 * storage allocation and reconciliation rows; as records, they compare by value.
 */
namespace ZenriZa.HyperV.Agent.Contracts;

/// <summary>
/// Progress is a plain int with no range check, and Message may be omitted.
/// </summary>
public sealed record ProvisionProgress(string Stage, int Progress, string? Message = null);

public sealed record ProvisionNicResult(
    string AdapterName,
    string NetworkId,
    string? NetworkRole,
    string? SwitchName,
    string? IpAddress,
    string? MacAddress,
    IReadOnlyList<AdditionalIpAddress>? AdditionalIpAddresses = null);

public sealed record ProvisionDataDiskResult(string Label, int SizeGb, string VhdPath);

/// <summary>
/// Sizes here are bytes held as long, unlike the whole-gigabyte int on data-disk results; State is
/// free text.
/// </summary>
public sealed record StorageAllocationRecord(
    string VmId,
    string TaskId,
    string StorageProfileId,
    long SystemBytes,
    long DataBytes,
    string State,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

public sealed record StorageAllocationDiskRecord(
    string VmId,
    int DiskIndex,
    string Label,
    long SizeBytes);

public sealed record StorageReconciliationTarget(
    string VmId,
    string VmName,
    string StorageProfileId,
    string State);
