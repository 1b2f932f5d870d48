/*
 * Immutable records for virtual machine metrics history: one summarizes collection and query
 * settings, and one carries a machine's history over a From–To range as a list of points.
 */
namespace ZenriZa.HyperV.Agent.Services;

public sealed record MetricsHistoryCapabilities(
    bool Enabled,
    int CollectionIntervalMinutes,
    int RetentionDays,
    int MaxQueryPoints,
    string Storage,
    string NetworkScope);

/// <summary>
/// Each point carries its own SampleCount, alongside RawSampleCount and IntervalMinutes.
/// </summary>
public sealed record VmMetricsHistoryResponse(
    string VmId,
    string VmName,
    DateTimeOffset From,
    DateTimeOffset To,
    int IntervalMinutes,
    int CollectionIntervalMinutes,
    int RetentionDays,
    int RawSampleCount,
    IReadOnlyList<VmMetricsHistoryPoint> Points);

/// <summary>
/// CPU and memory values are nullable, but network values are plain longs.
/// </summary>
public sealed record VmMetricsHistoryPoint(
    DateTimeOffset SampledAt,
    DateTimeOffset LastSampledAt,
    int SampleCount,
    string VmState,
    bool MetricsAvailable,
    double? CpuPercent,
    long? MemoryUsedBytes,
    long? MemoryTotalBytes,
    long NetworkInBytesPerSecond,
    long NetworkOutBytesPerSecond,
    long NetworkInTotalBytes,
    long NetworkOutTotalBytes,
    long NetworkInDeltaBytes,
    long NetworkOutDeltaBytes,
    IReadOnlyList<string> UnavailableMetrics);
