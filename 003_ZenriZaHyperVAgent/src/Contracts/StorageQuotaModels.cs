/*
 * Immutable records that report storage capacity: reserved and committed usage, per-profile
 * snapshots with optional quotas, physical volume fill levels, and per-VM allocations, each
 * stamped with an observation time.
 */
namespace ZenriZa.HyperV.Agent.Contracts;

public sealed record StorageCapacityUsage(
    long ReservedBytes,
    long CommittedBytes)
{
    /// <summary>
    /// Plain sum, so reserved 10 and committed 30 give 40.
    /// </summary>
    public long AllocatedBytes => ReservedBytes + CommittedBytes;
}

public sealed record StorageCapacitySnapshot(
    string StorageProfileId,
    bool EnforcementEnabled,
    StorageCapacityUsage SystemDisk,
    StorageCapacityUsage DataDisk,
    long? SystemDiskQuotaBytes,
    long? DataDiskQuotaBytes,
    IReadOnlyList<StoragePhysicalVolumeStatus> PhysicalVolumes,
    DateTimeOffset ObservedAt);

public sealed record StoragePhysicalVolumeStatus(
    string Volume,
    IReadOnlyList<string> Roles,
    long TotalBytes,
    long FreeBytes,
    long MinimumFreeBytes,
    bool HealthyForProvisioning)
{
    /// <summary>
    /// Clamped at zero, so total 100 and free 120 yield 0 rather than -20.
    /// </summary>
    public long UsedBytes => Math.Max(0, TotalBytes - FreeBytes);

    /// <summary>
    /// A zero or negative total yields 0 instead of dividing by it; otherwise rounded to two
    /// decimals, so 1 used of 3 gives 33.33.
    /// </summary>
    public double UsedPercent => TotalBytes <= 0
        ? 0
        : Math.Round(UsedBytes * 100.0 / TotalBytes, 2);
}

public sealed record VmStorageStatus(
    string VmId,
    string StorageProfileId,
    long SystemDiskAllocatedBytes,
    long DataDiskAllocatedBytes,
    long TotalAllocatedBytes,
    string AllocationState,
    IReadOnlyList<VmDiskUsageStatus> Disks,
    DateTimeOffset ObservedAt);
