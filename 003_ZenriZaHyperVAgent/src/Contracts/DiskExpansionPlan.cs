/*
 * Immutable disk expansion plan: target disk, sizes, Hyper-V VM identity, expected disks and
 * required physical free space.
 */
namespace ZenriZa.HyperV.Agent.Contracts;

public sealed record DiskExpansionPlan(
    string Action,
    string Role,
    int DiskIndex,
    long TargetSizeBytes,
    long AdditionalBytes,
    string TargetPath,
    string HyperVVmId,
    IReadOnlyList<DiskExpansionDisk> ExpectedDisks,
    long RequiredPhysicalFreeBytes,
    int MaxDataDisks = 16,
    bool AutoPowerCycle = false);
