/*
 * Immutable records that hold one timestamped sample of host state: host identity and uptime, CPU
 * and memory usage, per-disk figures, and virtual machine counts by state.
 */
namespace ZenriZa.HyperV.Agent.Services;

public sealed record HostMetricsSnapshot(
    DateTimeOffset SampledAt,
    HostMetricsHost Host,
    HostCpuMetrics Cpu,
    HostMemoryMetrics Memory,
    IReadOnlyList<DiskMetrics> Disks,
    HostVmMetrics Vms);

public sealed record HostMetricsHost(string ComputerName, string AgentVersion, long UptimeSeconds);

public sealed record HostCpuMetrics(int ProcessorCount, double UsagePercent);

public sealed record HostMemoryMetrics(
    long TotalBytes,
    long UsedBytes,
    long AvailableBytes,
    double UsagePercent);

public sealed record DiskMetrics(
    string Name,
    string? Label,
    long TotalBytes,
    long UsedBytes,
    long FreeBytes,
    double UsagePercent,
    string? HealthStatus,
    string? OperationalStatus);

public sealed record HostVmMetrics(
    int Total,
    int Running,
    int Off,
    int Paused,
    int Saved,
    int Critical,
    int Other)
{
    /// <summary>
    /// Single shared instance with every count at zero, so it reads the same as a sample that found
    /// no virtual machines.
    /// </summary>
    public static HostVmMetrics Unknown { get; } = new(0, 0, 0, 0, 0, 0, 0);
}
