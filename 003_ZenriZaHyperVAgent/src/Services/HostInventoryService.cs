/*
 * Reads host facts from PowerShell and combines them with Agent configuration.
 * HostInventoryService runs one script for static facts (OS, hardware, Hyper-V host settings,
 * switches, VM count) and returns them as raw JSON together with the Agent's version, networks and
 * storage profile ids. HostMetricsService runs another script for a load sample and turns its JSON
 * into typed metrics, computing used bytes, percentages and per-state VM counts in C#. Both go
 * through VmOperationsQueryService.RunAsync, which returns the script's JSON output.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace ZenriZa.HyperV.Agent.Services;

/// <summary>
/// What this node is: the host's operating system, processors and memory, its Hyper-V defaults,
/// virtual switches and VM count as Hyper-V reports them, next to the networks and storage
/// profiles this Agent is configured with.
/// </summary>
public sealed class HostInventoryService(VmOperationsQueryService queries, IOptions<AgentOptions> configured)
{
    /// <summary>
    /// Emits one compressed JSON object; -Depth 5 keeps the nested hyperV object and the switch
    /// list from being truncated.
    /// </summary>
    private const string Script = """
Import-Module Hyper-V -ErrorAction Stop
$os=Get-CimInstance -ClassName Win32_OperatingSystem -ErrorAction Stop
$computer=Get-CimInstance -ClassName Win32_ComputerSystem -ErrorAction Stop
$processors=@(Get-CimInstance -ClassName Win32_Processor -ErrorAction Stop)
$vmHost=Get-VMHost -ErrorAction Stop
$switches=@(Get-VMSwitch -ErrorAction Stop|ForEach-Object{[PSCustomObject]@{name=[string]$_.Name;switchType=[string]$_.SwitchType}})
$vms=@(Get-VM -ErrorAction Stop)
[PSCustomObject]@{
  computerName=[string]$env:COMPUTERNAME
  osCaption=[string]$os.Caption
  osVersion=[string]$os.Version
  manufacturer=[string]$computer.Manufacturer
  model=[string]$computer.Model
  processorName=[string]$processors[0].Name
  processorSockets=$processors.Count
  logicalProcessorCount=[int]$computer.NumberOfLogicalProcessors
  totalMemoryBytes=[int64]$computer.TotalPhysicalMemory
  hyperV=[PSCustomObject]@{
    logicalProcessorCount=[int]$vmHost.LogicalProcessorCount
    memoryCapacityBytes=[int64]$vmHost.MemoryCapacity
    virtualMachinePath=[string]$vmHost.VirtualMachinePath
    virtualHardDiskPath=[string]$vmHost.VirtualHardDiskPath
  }
  switches=$switches
  vmCount=$vms.Count
  observedAt=(Get-Date).ToUniversalTime().ToString('o')
}|ConvertTo-Json -Depth 5 -Compress
""";

    /// <summary>
    /// The script output is passed through unchanged under "host", so its property names reach the
    /// caller exactly as the script writes them.
    /// </summary>
    public async Task<object> GetAsync(CancellationToken cancellationToken)
    {
        var options = configured.Value;
        JsonElement host = await queries.RunAsync(Script, [], cancellationToken);
        return new
        {
            host,
            agentVersion = typeof(HostInventoryService).Assembly.GetName().Version?.ToString() ?? "unknown",
            networks = options.Networks.Select(x => new { x.NetworkId, x.SwitchName, x.NetworkRole, x.VlanId }),
            storageProfiles = options.StorageProfiles.Select(x => x.StorageProfileId),
        };
    }
}

/// <summary>
/// One sample of the host's load: processor and memory use, volumes with their health, and how
/// many VMs are in each state.
/// </summary>
public sealed class HostMetricsService(VmOperationsQueryService queries)
{
    /// <summary>
    /// Only volumes with a drive letter and a non-zero size are reported. The memory values from
    /// Win32_OperatingSystem are multiplied by 1KB to give bytes.
    /// </summary>
    private const string Script = """
Import-Module Hyper-V -ErrorAction Stop
$os=Get-CimInstance -ClassName Win32_OperatingSystem -ErrorAction Stop
$processors=@(Get-CimInstance -ClassName Win32_Processor -ErrorAction Stop)
$volumes=@(Get-Volume -ErrorAction Stop|Where-Object{$_.DriveLetter -and $_.Size -gt 0}|ForEach-Object{[PSCustomObject]@{
  name=[string]$_.DriveLetter+':'
  label=[string]$_.FileSystemLabel
  totalBytes=[int64]$_.Size
  freeBytes=[int64]$_.SizeRemaining
  healthStatus=[string]$_.HealthStatus
  operationalStatus=[string]$_.OperationalStatus
}})
[PSCustomObject]@{
  computerName=[string]$env:COMPUTERNAME
  uptimeSeconds=[int64]((Get-Date)-$os.LastBootUpTime).TotalSeconds
  processorCount=[int](($processors|Measure-Object -Property NumberOfLogicalProcessors -Sum).Sum)
  cpuPercent=[double](($processors|Measure-Object -Property LoadPercentage -Average).Average)
  memoryTotalBytes=[int64]$os.TotalVisibleMemorySize*1KB
  memoryAvailableBytes=[int64]$os.FreePhysicalMemory*1KB
  volumes=$volumes
  vmStates=@(Get-VM -ErrorAction Stop|ForEach-Object{[string]$_.State})
}|ConvertTo-Json -Depth 5 -Compress
""";

    public async Task<HostMetricsSnapshot> GetAsync(CancellationToken cancellationToken)
    {
        var json = await queries.RunAsync(Script, [], cancellationToken);
        // Used memory is total minus available. For example, 16 GiB total with 4 GiB available
        // gives 12 GiB used and 75%.
        var total = json.GetProperty("memoryTotalBytes").GetInt64();
        var available = json.GetProperty("memoryAvailableBytes").GetInt64();
        // For each volume, used is size minus free, and a blank label or status becomes null.
        var disks = json.GetProperty("volumes").EnumerateArray().Select(volume =>
        {
            var size = volume.GetProperty("totalBytes").GetInt64();
            var free = volume.GetProperty("freeBytes").GetInt64();
            return new DiskMetrics(
                volume.GetProperty("name").GetString() ?? string.Empty,
                NullIfBlank(volume.GetProperty("label").GetString()),
                size,
                size - free,
                free,
                Percent(size - free, size),
                NullIfBlank(volume.GetProperty("healthStatus").GetString()),
                NullIfBlank(volume.GetProperty("operationalStatus").GetString()));
        }).ToList();
        // Holds one state string per VM, so the count of entries equals the VM count.
        var states = json.GetProperty("vmStates").EnumerateArray().Select(x => x.GetString() ?? string.Empty).ToList();
        // Exact, case-insensitive matches, so "OffCritical" is not counted as "Off".
        int Count(string state) => states.Count(x => x.Equals(state, StringComparison.OrdinalIgnoreCase));
        // Hyper-V reports failed VMs as "<State>Critical" (for example "OffCritical"), so those are
        // counted apart from the plain states.
        var critical = states.Count(x => x.EndsWith("Critical", StringComparison.OrdinalIgnoreCase));
        // The last value is whatever is left over. For example, the states Running, Off,
        // OffCritical and Starting give a total of 4, with 1 running, 1 off, 1 critical and 1
        // other.
        var vms = new HostVmMetrics(
            states.Count,
            Count("Running"),
            Count("Off"),
            Count("Paused"),
            Count("Saved"),
            critical,
            states.Count - Count("Running") - Count("Off") - Count("Paused") - Count("Saved") - critical);
        return new HostMetricsSnapshot(
            DateTimeOffset.UtcNow,
            new HostMetricsHost(
                json.GetProperty("computerName").GetString() ?? Environment.MachineName,
                typeof(HostMetricsService).Assembly.GetName().Version?.ToString() ?? "unknown",
                json.GetProperty("uptimeSeconds").GetInt64()),
            new HostCpuMetrics(json.GetProperty("processorCount").GetInt32(), Math.Round(json.GetProperty("cpuPercent").GetDouble(), 2)),
            new HostMemoryMetrics(total, total - available, available, Percent(total - available, total)),
            disks,
            vms);
    }

    /// <summary>
    /// Returns the percentage rounded to two decimals, and 0 when the total is zero or negative;
    /// for example, 25 of 200 gives 12.5.
    /// </summary>
    private static double Percent(long used, long total) => total <= 0 ? 0 : Math.Round(used * 100.0 / total, 2);

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
