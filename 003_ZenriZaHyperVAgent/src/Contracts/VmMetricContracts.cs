/*
 * Immutable records naming a VM to collect metrics for and holding one sampled set of values for
 * it.
 */
namespace ZenriZa.HyperV.Agent.Contracts;

public sealed record VmMetricCollectionTarget(
    string VmId,
    string VmName,
    string ExternalAdapterName,
    long ConfiguredMemoryBytes);

/// <summary>
/// CPU and memory readings are nullable, while the network counters always carry a value;
/// UnavailableMetrics lists strings next to the MetricsAvailable flag.
/// </summary>
public sealed record VmMetricSample(
    string VmId,
    DateTimeOffset SampledAt,
    string VmState,
    bool MetricsAvailable,
    double? CpuPercent,
    long? MemoryUsedBytes,
    long? MemoryTotalBytes,
    long NetworkInBytesPerSecond,
    long NetworkOutBytesPerSecond,
    long NetworkInTotalBytes,
    long NetworkOutTotalBytes,
    IReadOnlyList<string> UnavailableMetrics);
