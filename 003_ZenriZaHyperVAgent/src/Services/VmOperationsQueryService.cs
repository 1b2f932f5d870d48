/*
 * Runs Hyper-V and file-system queries by handing PowerShell scripts to a child powershell.exe and
 * parsing the JSON it prints. Each public method supplies a script and its argument values to
 * RunAsync. RunAsync silences the informational streams, forces UTF-8 console encoding, passes
 * each value as a single-quoted literal and starts the process with a Base64 encoded command. It
 * then reads stdout and stderr to the end, cuts the JSON out of stdout and returns it as a
 * JsonElement. A nonzero exit with no JSON becomes an InvalidOperationException carrying a
 * cleaned, length-capped message. Power state and hardware inventory are then converted to typed
 * results.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenriZa.HyperV.Agent.Contracts;

namespace ZenriZa.HyperV.Agent.Services;

/// <summary>
/// Holds no state between calls apart from the injected logger, so calls are independent of one
/// another and each call starts its own PowerShell process.
/// </summary>
public sealed class VmOperationsQueryService
{
    /// <summary>
    /// Used only by RunAsync, to record a failed PowerShell run before the exception is thrown.
    /// </summary>
    private readonly ILogger<VmOperationsQueryService> logger;
    public VmOperationsQueryService(ILogger<VmOperationsQueryService> logger){this.logger=logger;}
    /// <summary>
    /// Returns the VM's State as text, such as the name of a Hyper-V VM state enum value.
    /// -ErrorAction Stop turns a missing VM or a missing Hyper-V module into a script error rather
    /// than an empty result.
    /// </summary>
    public async Task<string> GetPowerStateAsync(string vmName,CancellationToken cancellationToken)
    {
        var json=await RunAsync("param($vmName)\nImport-Module Hyper-V -ErrorAction Stop\n$vm=Get-VM -Name $vmName -ErrorAction Stop\n[PSCustomObject]@{state=[string]$vm.State}|ConvertTo-Json -Compress",[vmName],cancellationToken);
        // The state is returned only when the property exists and is non-blank; otherwise
        // InvalidDataException is thrown. TryGetProperty requires the payload to be a JSON object,
        // so any other JSON value kind throws before this check.
        return json.TryGetProperty("state",out var state)&&!string.IsNullOrWhiteSpace(state.GetString())?state.GetString()!:throw new InvalidDataException("Hyper-V returned an empty VM power state.");
    }
    /// <summary>
    /// Builds one metrics sample for a single VM from WMI performance counters, keeping network
    /// figures only for the adapter named by externalAdapterName.
    /// </summary>
    public Task<JsonElement> GetMetricsAsync(string vmName,string externalAdapterName,CancellationToken cancellationToken)
    {
        // The VM name is escaped for the WQL filter by doubling backslashes and backslash-escaping
        // single quotes. EnabledState is mapped to names by the switch, with unlisted codes shown
        // as Unknown. CPU is the average PercentTotalRunTime over the VM's "name:Hv VP *"
        // processor instances. Memory comes from the dynamic memory counter in MB: total 4096 and
        // available 1024 give 3072 MB used, 3221225472 bytes and 75 percent. A stopped VM reports
        // zeros with memory source vm_not_running. A running VM with missing counters gets null
        // values and a name in unavailableMetrics.
        return RunAsync(
            "param($vmName,$externalAdapterName)\n" +
            "$escapedVmName=$vmName.Replace('\\','\\\\').Replace(\"'\",\"\\'\")\n" +
            "$vmSystem=Get-CimInstance -Namespace root/virtualization/v2 -ClassName Msvm_ComputerSystem -Filter (\"ElementName='\"+$escapedVmName+\"'\") -ErrorAction Stop | Select-Object -First 1\n" +
            "if(-not $vmSystem) { throw 'Hyper-V virtual machine was not found.' }\n" +
            "$state=switch([int]$vmSystem.EnabledState) {\n" +
            "  2 {'Running'}\n  3 {'Off'}\n  32768 {'Paused'}\n  32769 {'Saved'}\n  32770 {'Starting'}\n  32771 {'Snapshotting'}\n  32773 {'Saving'}\n  32774 {'Stopping'}\n  32776 {'Pausing'}\n  32777 {'Resuming'}\n  default {'Unknown'}\n}\n" +
            "$isRunning=$state -eq 'Running'\n$unavailable=[System.Collections.Generic.List[string]]::new()\n\n" +
            "$cpuPercent=0.0\nif($isRunning) {\n  $cpuItems=@(Get-CimInstance -ClassName Win32_PerfFormattedData_HvStats_HyperVHypervisorVirtualProcessor -ErrorAction SilentlyContinue |\n    Where-Object { $_.Name -like ([WildcardPattern]::Escape($vmName)+':Hv VP *') })\n  if($cpuItems.Count -gt 0) {\n    $cpuPercent=[Math]::Round([double](($cpuItems|Measure-Object -Property PercentTotalRunTime -Average).Average),2)\n  } else {\n    $unavailable.Add('cpu')\n    $cpuPercent=$null\n  }\n}\n\n" +
            "$memoryUsedBytes=$null\n$memoryTotalBytes=$null\n$memoryPercent=$null\n$memorySource=$null\nif($isRunning) {\n  $memoryCounter=Get-CimInstance -ClassName Win32_PerfFormattedData_BalancerStats_HyperVDynamicMemoryVM -ErrorAction SilentlyContinue |\n    Where-Object { $_.Name -eq $vmName } | Select-Object -First 1\n  if($memoryCounter -and [int64]$memoryCounter.GuestVisiblePhysicalMemory -gt 0 -and [int64]$memoryCounter.GuestAvailableMemory -ge 0) {\n    $totalMb=[int64]$memoryCounter.GuestVisiblePhysicalMemory\n    $availableMb=[Math]::Min($totalMb,[int64]$memoryCounter.GuestAvailableMemory)\n    $usedMb=[Math]::Max(0,$totalMb-$availableMb)\n    $memoryUsedBytes=[int64]($usedMb*1MB)\n    $memoryTotalBytes=[int64]($totalMb*1MB)\n    $memoryPercent=[Math]::Round(($memoryUsedBytes*100.0)/$memoryTotalBytes,2)\n    $memorySource='hyperv_dynamic_memory_counter'\n  } else {\n    $unavailable.Add('memory')\n  }\n} else {\n  $memoryUsedBytes=0L\n  $memoryTotalBytes=0L\n  $memoryPercent=0.0\n  $memorySource='vm_not_running'\n}\n\n" +
            "$instancePrefix=$vmName+'_'\n$vmGuid=([string]$vmSystem.Name).ToUpperInvariant()\n$instanceMarker='_'+$vmGuid+'--'\n" +
            "$rawNetwork=if($isRunning){@(Get-CimInstance -ClassName Win32_PerfRawData_NvspNicStats_HyperVVirtualNetworkAdapter -ErrorAction SilentlyContinue |\n  Where-Object { ([string]$_.Name).StartsWith($instancePrefix,[StringComparison]::OrdinalIgnoreCase) })}else{@()}\n" +
            "$formattedNetwork=if($isRunning){@(Get-CimInstance -ClassName Win32_PerfFormattedData_NvspNicStats_HyperVVirtualNetworkAdapter -ErrorAction SilentlyContinue |\n  Where-Object { ([string]$_.Name).StartsWith($instancePrefix,[StringComparison]::OrdinalIgnoreCase) })}else{@()}\n" +
            "$adapters=@($rawNetwork | ForEach-Object {\n  $raw=$_\n  $instanceName=[string]$raw.Name\n  $markerIndex=$instanceName.IndexOf($instanceMarker,[StringComparison]::OrdinalIgnoreCase)\n  $adapterName=if($markerIndex -gt $instancePrefix.Length){$instanceName.Substring($instancePrefix.Length,$markerIndex-$instancePrefix.Length)}else{$instanceName}\n  if($adapterName.Equals($externalAdapterName,[StringComparison]::OrdinalIgnoreCase)) {\n    $formatted=$formattedNetwork | Where-Object { ([string]$_.Name).Equals($instanceName,[StringComparison]::OrdinalIgnoreCase) } | Select-Object -First 1\n    if(-not $formatted) { $unavailable.Add('network:external') }\n    [PSCustomObject]@{\n      adapterName=$adapterName\n      bytesSent=[int64]$raw.BytesSentPersec\n      bytesReceived=[int64]$raw.BytesReceivedPersec\n      networkInBytesPerSecond=if($formatted){[int64]$formatted.BytesReceivedPersec}else{0L}\n      networkOutBytesPerSecond=if($formatted){[int64]$formatted.BytesSentPersec}else{0L}\n    }\n  }\n})\n" +
            "if($isRunning -and $adapters.Count -eq 0) { $unavailable.Add('network:external') }\n\n" +
            "$bytesSent=[int64](($adapters|Measure-Object -Property bytesSent -Sum).Sum)\n$bytesReceived=[int64](($adapters|Measure-Object -Property bytesReceived -Sum).Sum)\n$networkIn=[int64](($adapters|Measure-Object -Property networkInBytesPerSecond -Sum).Sum)\n$networkOut=[int64](($adapters|Measure-Object -Property networkOutBytesPerSecond -Sum).Sum)\n$unavailableItems=@($unavailable|Select-Object -Unique)\n\n" +
            "[PSCustomObject]@{\n  sampledAt=(Get-Date).ToUniversalTime().ToString('o')\n  vmName=$vmName\n  state=$state\n  metricsAvailable=[bool]($isRunning -and $unavailableItems.Count -eq 0)\n  unavailableReason=if(-not $isRunning){'VM_NOT_RUNNING'}elseif($unavailableItems.Count -gt 0){'PARTIAL_METRICS_UNAVAILABLE'}else{$null}\n  unavailableMetrics=$unavailableItems\n  cpuPercent=$cpuPercent\n  memoryUsedBytes=$memoryUsedBytes\n  memoryTotalBytes=$memoryTotalBytes\n  memoryPercent=$memoryPercent\n  bytesSent=$bytesSent\n  bytesReceived=$bytesReceived\n  networkInBytesPerSecond=$networkIn\n  networkOutBytesPerSecond=$networkOut\n  adapters=$adapters\n  sources=[PSCustomObject]@{\n    cpu='hyperv_hypervisor_virtual_processor'\n    memory=$memorySource\n    network='hyperv_virtual_network_adapter'\n    networkScope='external_only'\n    formattedCounterWindowSeconds=1\n  }\n}|ConvertTo-Json -Depth 7 -Compress"
            ,[vmName,externalAdapterName],cancellationToken);
    }

    /// <summary>
    /// Collects metrics for many VMs with one PowerShell process. Each CIM class is queried once
    /// and then filtered per target, instead of once per VM as in GetMetricsAsync. Results come
    /// back as a JSON array with one entry per target, keyed by vmId, and all entries share one
    /// sampledAt.
    /// </summary>
    public Task<JsonElement> GetMetricsBatchAsync(IReadOnlyList<VmMetricCollectionTarget> targets,CancellationToken cancellationToken)
    {
        // The targets travel as Base64 of their UTF-8 JSON. This makes the argument a single
        // literal of letters, digits, '+', '/' and '=', so names with quotes need no escaping. The
        // script reads vmName, externalAdapterName, configuredMemoryBytes and vmId from each
        // decoded item, and PowerShell member lookup ignores case.
        var targetsBase64=Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(targets)));
        // Unlike the single-VM script, an unknown name gives state NotFound and a 'vm:not_found'
        // entry, and CPU instances are matched by a "name:Hv VP " prefix. memoryTotalBytes starts
        // from the target's configuredMemoryBytes and is replaced by the counter total only for a
        // running VM that has a counter. Adapter names are cut between the "vm_" prefix and the
        // "_GUID--" marker. A null decoded target list prints an empty JSON array.
        return RunAsync("""
param($targetsBase64)
$targetJson=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($targetsBase64))
$targets=$targetJson|ConvertFrom-Json
if($null -eq $targets){ ConvertTo-Json -InputObject @() -Compress; return }

$vmSystems=@(Get-CimInstance -Namespace root/virtualization/v2 -ClassName Msvm_ComputerSystem -ErrorAction Stop)
$cpuItems=@(Get-CimInstance -ClassName Win32_PerfFormattedData_HvStats_HyperVHypervisorVirtualProcessor -ErrorAction SilentlyContinue)
$memoryItems=@(Get-CimInstance -ClassName Win32_PerfFormattedData_BalancerStats_HyperVDynamicMemoryVM -ErrorAction SilentlyContinue)
$rawNetworkItems=@(Get-CimInstance -ClassName Win32_PerfRawData_NvspNicStats_HyperVVirtualNetworkAdapter -ErrorAction SilentlyContinue)
$formattedNetworkItems=@(Get-CimInstance -ClassName Win32_PerfFormattedData_NvspNicStats_HyperVVirtualNetworkAdapter -ErrorAction SilentlyContinue)
$now=(Get-Date).ToUniversalTime().ToString('o')

$results=@(foreach($target in $targets){
  $vmName=[string]$target.vmName
  $externalAdapterName=[string]$target.externalAdapterName
  $vmSystem=$vmSystems|Where-Object { ([string]$_.ElementName).Equals($vmName,[StringComparison]::OrdinalIgnoreCase) }|Select-Object -First 1
  $state=if(-not $vmSystem){'NotFound'}else{switch([int]$vmSystem.EnabledState){
    2 {'Running'} 3 {'Off'} 32768 {'Paused'} 32769 {'Saved'} 32770 {'Starting'}
    32771 {'Snapshotting'} 32773 {'Saving'} 32774 {'Stopping'} 32776 {'Pausing'} 32777 {'Resuming'} default {'Unknown'}
  }}
  $isRunning=$state -eq 'Running'
  $unavailable=[System.Collections.Generic.List[string]]::new()
  if(-not $vmSystem){$unavailable.Add('vm:not_found')}

  $cpuPercent=$null
  if($isRunning){
    $vmCpuItems=@($cpuItems|Where-Object { ([string]$_.Name).StartsWith(($vmName+':Hv VP '),[StringComparison]::OrdinalIgnoreCase) })
    if($vmCpuItems.Count -gt 0){
      $cpuPercent=[Math]::Round([double](($vmCpuItems|Measure-Object -Property PercentTotalRunTime -Average).Average),2)
    }else{$unavailable.Add('cpu')}
  }else{$cpuPercent=0.0}

  $configuredMemoryBytes=[int64]$target.configuredMemoryBytes
  $memoryUsedBytes=$null
  $memoryTotalBytes=$configuredMemoryBytes
  if($isRunning){
    $memoryCounter=$memoryItems|Where-Object { ([string]$_.Name).Equals($vmName,[StringComparison]::OrdinalIgnoreCase) }|Select-Object -First 1
    if($memoryCounter -and [int64]$memoryCounter.GuestVisiblePhysicalMemory -gt 0 -and [int64]$memoryCounter.GuestAvailableMemory -ge 0){
      $totalMb=[int64]$memoryCounter.GuestVisiblePhysicalMemory
      $availableMb=[Math]::Min($totalMb,[int64]$memoryCounter.GuestAvailableMemory)
      $memoryUsedBytes=[int64]([Math]::Max(0,$totalMb-$availableMb)*1MB)
      $memoryTotalBytes=[int64]($totalMb*1MB)
    }else{$unavailable.Add('memory')}
  }else{$memoryUsedBytes=0L}

  $instancePrefix=$vmName+'_'
  $vmGuid=if($vmSystem){([string]$vmSystem.Name).ToUpperInvariant()}else{''}
  $instanceMarker='_'+$vmGuid+'--'
  $adapters=@(if($isRunning){$rawNetworkItems|ForEach-Object{
    $raw=$_
    $instanceName=[string]$raw.Name
    if($instanceName.StartsWith($instancePrefix,[StringComparison]::OrdinalIgnoreCase)){
      $markerIndex=$instanceName.IndexOf($instanceMarker,[StringComparison]::OrdinalIgnoreCase)
      $adapterName=if($markerIndex -gt $instancePrefix.Length){$instanceName.Substring($instancePrefix.Length,$markerIndex-$instancePrefix.Length)}else{$instanceName}
      if($adapterName.Equals($externalAdapterName,[StringComparison]::OrdinalIgnoreCase)){
        $formatted=$formattedNetworkItems|Where-Object { ([string]$_.Name).Equals($instanceName,[StringComparison]::OrdinalIgnoreCase) }|Select-Object -First 1
        if(-not $formatted){$unavailable.Add('network:external')}
        [PSCustomObject]@{
          bytesSent=[int64]$raw.BytesSentPersec
          bytesReceived=[int64]$raw.BytesReceivedPersec
          networkInBytesPerSecond=if($formatted){[int64]$formatted.BytesReceivedPersec}else{0L}
          networkOutBytesPerSecond=if($formatted){[int64]$formatted.BytesSentPersec}else{0L}
        }
      }
    }
  }})
  if($isRunning -and $adapters.Count -eq 0){$unavailable.Add('network:external')}
  $unavailableItems=@($unavailable|Select-Object -Unique)
  [PSCustomObject]@{
    vmId=[string]$target.vmId
    sampledAt=$now
    vmState=$state
    metricsAvailable=[bool]($isRunning -and $unavailableItems.Count -eq 0)
    cpuPercent=$cpuPercent
    memoryUsedBytes=$memoryUsedBytes
    memoryTotalBytes=$memoryTotalBytes
    networkInBytesPerSecond=[int64](($adapters|Measure-Object -Property networkInBytesPerSecond -Sum).Sum)
    networkOutBytesPerSecond=[int64](($adapters|Measure-Object -Property networkOutBytesPerSecond -Sum).Sum)
    networkInTotalBytes=[int64](($adapters|Measure-Object -Property bytesReceived -Sum).Sum)
    networkOutTotalBytes=[int64](($adapters|Measure-Object -Property bytesSent -Sum).Sum)
    unavailableMetrics=$unavailableItems
  }
})
ConvertTo-Json -InputObject $results -Depth 6 -Compress
""",[targetsBase64],cancellationToken);
    }
    /// <summary>
    /// Reports byte counters for every network adapter of the VM through the Hyper-V cmdlets, with
    /// no filter on the external adapter. The totals are sums over the adapters, and casting an
    /// empty sum to Int64 yields 0 for a VM with no adapters. Any cmdlet failure stops the whole
    /// query.
    /// </summary>
    public Task<JsonElement> GetTrafficAsync(string vmName,CancellationToken cancellationToken)
        => RunAsync("param($vmName)\nImport-Module Hyper-V -ErrorAction Stop\n$items=@(Get-VMNetworkAdapter -VMName $vmName -ErrorAction Stop | ForEach-Object {\n  $stats=Get-VMNetworkAdapterStatistics -VMName $vmName -VMNetworkAdapterName $_.Name -ErrorAction Stop\n  [PSCustomObject]@{adapterName=$_.Name;macAddress=$_.MacAddress;bytesSent=[Int64]$stats.BytesSent;bytesReceived=[Int64]$stats.BytesReceived}\n})\n[PSCustomObject]@{sampledAt=(Get-Date).ToUniversalTime().ToString('o');bytesSent=[Int64](($items|Measure-Object -Property bytesSent -Sum).Sum);bytesReceived=[Int64](($items|Measure-Object -Property bytesReceived -Sum).Sum);adapters=$items}|ConvertTo-Json -Depth 5 -Compress",[vmName],cancellationToken);
    /// <summary>
    /// Combines the VM's processor count and memory settings with host-wide CPU and memory figures
    /// into a VmHardwareInventory.
    /// </summary>
    public async Task<VmHardwareInventory> GetHardwareAsync(string vmName,CancellationToken cancellationToken)
    {
        // Hyper-V memory values are bytes and are rounded to whole MB; a Startup of 4294967296
        // gives 4096. Win32_OperatingSystem reports FreePhysicalMemory in kilobytes, so it is
        // multiplied by 1KB after the Int64 cast. RunAsync returns a JsonElement, so its raw text
        // is taken for typed deserialization.
        var json=(await RunAsync("param($vmName)\nImport-Module Hyper-V -ErrorAction Stop\n$vm=Get-VM -Name $vmName -ErrorAction Stop\n$processor=Get-VMProcessor -VMName $vmName -ErrorAction Stop\n$memory=Get-VMMemory -VMName $vmName -ErrorAction Stop\n$computer=Get-CimInstance -ClassName Win32_ComputerSystem -ErrorAction Stop\n$operatingSystem=Get-CimInstance -ClassName Win32_OperatingSystem -ErrorAction Stop\n[PSCustomObject]@{\n  vmName=[string]$vm.Name\n  state=[string]$vm.State\n  cpu=[int]$processor.Count\n  memoryMb=[int]([Math]::Round([double]$memory.Startup/1MB))\n  dynamicMemoryEnabled=[bool]$memory.DynamicMemoryEnabled\n  minimumMemoryMb=[int]([Math]::Round([double]$memory.Minimum/1MB))\n  maximumMemoryMb=[int]([Math]::Round([double]$memory.Maximum/1MB))\n  hostLogicalProcessorCount=[int]$computer.NumberOfLogicalProcessors\n  hostTotalMemoryBytes=[int64]$computer.TotalPhysicalMemory\n  hostFreeMemoryBytes=[int64]$operatingSystem.FreePhysicalMemory*1KB\n  observedAt=(Get-Date).ToUniversalTime().ToString('o')\n}|ConvertTo-Json -Depth 4 -Compress",[vmName],cancellationToken)).GetRawText();
        // Web defaults plus case-insensitive matching bind the camelCase script properties. A
        // payload that deserializes to null, such as the JSON literal null, throws
        // InvalidDataException.
        return JsonSerializer.Deserialize<VmHardwareInventory>(json,new JsonSerializerOptions(JsonSerializerDefaults.Web){PropertyNameCaseInsensitive=true})?? throw new InvalidDataException("Hyper-V returned an invalid hardware inventory payload.");
    }


    /// <summary>
    /// Lists the VM's attached disks in controller number then location order, reading the size and
    /// type of each virtual disk file with Get-VHD. A disk whose path Get-VHD cannot read stops the
    /// whole query.
    /// </summary>
    public Task<JsonElement> GetStorageDisksAsync(string vmName,CancellationToken cancellationToken)
        => RunAsync("param($vmName)\nImport-Module Hyper-V -ErrorAction Stop\n$items=@(Get-VMHardDiskDrive -VMName $vmName -ErrorAction Stop |\n  Sort-Object ControllerNumber,ControllerLocation |\n  ForEach-Object {\n    $vhd=Get-VHD -Path $_.Path -ErrorAction Stop\n    [PSCustomObject]@{\n      controllerType=[string]$_.ControllerType\n      controllerNumber=[int]$_.ControllerNumber\n      controllerLocation=[int]$_.ControllerLocation\n      virtualSizeBytes=[int64]$vhd.Size\n      physicalFileSizeBytes=[int64]$vhd.FileSize\n      vhdType=[string]$vhd.VhdType\n    }\n  })\n[PSCustomObject]@{sampledAt=(Get-Date).ToUniversalTime().ToString('o');items=$items}|ConvertTo-Json -Depth 5 -Compress",[vmName],cancellationToken);

    /// <summary>
    /// Walks every VM on the host and returns only the virtual and physical file sizes of each VM's
    /// disks. The script takes no parameters, so an empty value array is passed. One failing VM or
    /// disk stops the whole query.
    /// </summary>
    public Task<JsonElement> GetAllStorageDisksAsync(CancellationToken cancellationToken)
        => RunAsync("Import-Module Hyper-V -ErrorAction Stop\n$items=@(Get-VM -ErrorAction Stop | ForEach-Object {\n  $vm=$_\n  $disks=@(Get-VMHardDiskDrive -VMName $vm.Name -ErrorAction Stop |\n    Sort-Object ControllerNumber,ControllerLocation |\n    ForEach-Object {\n      $vhd=Get-VHD -Path $_.Path -ErrorAction Stop\n      [PSCustomObject]@{virtualSizeBytes=[int64]$vhd.Size;physicalFileSizeBytes=[int64]$vhd.FileSize}\n    })\n  [PSCustomObject]@{vmName=$vm.Name;disks=$disks}\n})\n[PSCustomObject]@{sampledAt=(Get-Date).ToUniversalTime().ToString('o');items=$items}|ConvertTo-Json -Depth 6 -Compress",[],cancellationToken);

    /// <summary>
    /// SilentlyContinue makes a missing VM or a VM without checkpoints yield an empty items array
    /// rather than an error. Checkpoints are ordered newest first, with creation times in UTC ISO
    /// 8601.
    /// </summary>
    public Task<JsonElement> GetSnapshotsAsync(string vmName,CancellationToken cancellationToken)
        => RunAsync("param($vmName)\nImport-Module Hyper-V -ErrorAction Stop\n[PSCustomObject]@{items=@(Get-VMSnapshot -VMName $vmName -ErrorAction SilentlyContinue | Sort-Object CreationTime -Descending | ForEach-Object {[PSCustomObject]@{name=$_.Name;creationTime=$_.CreationTime.ToUniversalTime().ToString('o');snapshotType=[string]$_.SnapshotType}})}|ConvertTo-Json -Depth 5 -Compress",[vmName],cancellationToken);

    /// <summary>
    /// Lists the subdirectories under backupRoot\orderId, newest LastWriteTimeUtc first. A missing
    /// root or order directory yields an empty list. An orderId that resolves outside the root
    /// throws: with root D:\Backups, "..\x" resolves to D:\x, which lacks the "D:\Backups\" prefix.
    /// The [object[]] cast keeps items typed as an array.
    /// </summary>
    public Task<JsonElement> GetBackupsAsync(string backupRoot,string orderId,CancellationToken cancellationToken)
        => RunAsync("""
param($backupRoot,$orderId)
$ProgressPreference='SilentlyContinue'
$InformationPreference='SilentlyContinue'
$WarningPreference='SilentlyContinue'
$VerbosePreference='SilentlyContinue'
if([string]::IsNullOrWhiteSpace($backupRoot)){throw 'Backup root is not configured.'}
$separator=[IO.Path]::DirectorySeparatorChar
$root=[IO.Path]::GetFullPath($backupRoot).TrimEnd($separator)
$items=@()
if(Test-Path -LiteralPath $root -PathType Container){
  $target=[IO.Path]::GetFullPath((Join-Path $root $orderId))
  if(-not $target.StartsWith($root+$separator,[StringComparison]::OrdinalIgnoreCase)){throw 'Unsafe backup path.'}
  if(Test-Path -LiteralPath $target -PathType Container){
    $items=@(Get-ChildItem -LiteralPath $target -Directory -ErrorAction Stop | Sort-Object LastWriteTimeUtc -Descending | ForEach-Object {[PSCustomObject]@{name=$_.Name;createdAt=$_.CreationTimeUtc.ToString('o');updatedAt=$_.LastWriteTimeUtc.ToString('o');path=$_.FullName}})
  }
}
[PSCustomObject]@{items=[object[]]$items}|ConvertTo-Json -Depth 5 -Compress
""",[backupRoot,orderId],cancellationToken);

    /// <summary>
    /// Describes one backup folder and applies the same containment check twice, first orderId
    /// under the root and then name under the order folder. A missing folder throws 'Backup was not
    /// found.'. Configuration files are .vmcx or .xml files under a "Virtual Machines" path
    /// segment. Disk files are matched by VHD/AVHD extension, and sizeBytes sums the length of
    /// every file under the folder.
    /// </summary>
    public Task<JsonElement> GetBackupAsync(string backupRoot,string orderId,string name,CancellationToken cancellationToken)
        => RunAsync("""
param($backupRoot,$orderId,$name)
$ProgressPreference='SilentlyContinue'
$InformationPreference='SilentlyContinue'
$WarningPreference='SilentlyContinue'
$VerbosePreference='SilentlyContinue'
if([string]::IsNullOrWhiteSpace($backupRoot)){throw 'Backup root is not configured.'}
if([string]::IsNullOrWhiteSpace($name)){throw 'Backup name is required.'}
$separator=[IO.Path]::DirectorySeparatorChar
$root=[IO.Path]::GetFullPath($backupRoot).TrimEnd($separator)
$orderRoot=[IO.Path]::GetFullPath((Join-Path $root $orderId))
if(-not $orderRoot.StartsWith($root+$separator,[StringComparison]::OrdinalIgnoreCase)){throw 'Unsafe backup path.'}
$target=[IO.Path]::GetFullPath((Join-Path $orderRoot $name))
if(-not $target.StartsWith($orderRoot+$separator,[StringComparison]::OrdinalIgnoreCase)){throw 'Unsafe backup path.'}
if(-not (Test-Path -LiteralPath $target -PathType Container)){throw 'Backup was not found.'}
$vmConfigs=@(Get-ChildItem -LiteralPath $target -Recurse -File -ErrorAction SilentlyContinue | Where-Object { $_.Extension -in @('.vmcx','.xml') -and $_.FullName -match '[\\/]Virtual Machines[\\/]' })
$vhdFiles=@(Get-ChildItem -LiteralPath $target -Recurse -File -ErrorAction SilentlyContinue | Where-Object { $_.Extension -in @('.vhd','.vhdx','.avhd','.avhdx') })
$allFiles=@(Get-ChildItem -LiteralPath $target -Recurse -File -ErrorAction SilentlyContinue)
$sizeBytes=[int64](($allFiles|Measure-Object -Property Length -Sum).Sum)
$item=Get-Item -LiteralPath $target -ErrorAction Stop
[PSCustomObject]@{
  name=$item.Name
  createdAt=$item.CreationTimeUtc.ToString('o')
  updatedAt=$item.LastWriteTimeUtc.ToString('o')
  path=$item.FullName
  exists=$true
  sizeBytes=$sizeBytes
  fileCount=$allFiles.Count
  hasVmConfiguration=[bool]($vmConfigs.Count -gt 0)
  vmConfigurationCount=$vmConfigs.Count
  virtualDiskCount=$vhdFiles.Count
}|ConvertTo-Json -Depth 5 -Compress
""",[backupRoot,orderId,name],cancellationToken);

    /// <summary>
    /// Builds a restore readiness report that compares a backup folder with the current VM and
    /// returns eleven checks in a fixed order. Unlike GetBackupAsync, a missing backup or VM is
    /// reported as a failing check rather than thrown. The restore_execution_available check is
    /// always fail and restoreExecutionAvailable always false. readyForFutureRestore requires an
    /// existing backup with exactly one configuration and at least one disk, a VM in state Off, and
    /// space status not fail.
    /// </summary>
    public Task<JsonElement> GetBackupRestorePreviewAsync(string backupRoot,string orderId,string name,string vmName,CancellationToken cancellationToken)
        => RunAsync("""
param($backupRoot,$orderId,$name,$vmName)
$ProgressPreference='SilentlyContinue'
$InformationPreference='SilentlyContinue'
$WarningPreference='SilentlyContinue'
$VerbosePreference='SilentlyContinue'
Import-Module Hyper-V -ErrorAction Stop
if([string]::IsNullOrWhiteSpace($backupRoot)){throw 'Backup root is not configured.'}
if([string]::IsNullOrWhiteSpace($name)){throw 'Backup name is required.'}
$separator=[IO.Path]::DirectorySeparatorChar
$root=[IO.Path]::GetFullPath($backupRoot).TrimEnd($separator)
$orderRoot=[IO.Path]::GetFullPath((Join-Path $root $orderId))
if(-not $orderRoot.StartsWith($root+$separator,[StringComparison]::OrdinalIgnoreCase)){throw 'Unsafe backup path.'}
$target=[IO.Path]::GetFullPath((Join-Path $orderRoot $name))
if(-not $target.StartsWith($orderRoot+$separator,[StringComparison]::OrdinalIgnoreCase)){throw 'Unsafe backup path.'}
function Get-RelativePath([string]$Base,[string]$Path){
  $baseFull=[IO.Path]::GetFullPath($Base).TrimEnd([IO.Path]::DirectorySeparatorChar)+[IO.Path]::DirectorySeparatorChar
  $pathFull=[IO.Path]::GetFullPath($Path)
  if($pathFull.StartsWith($baseFull,[StringComparison]::OrdinalIgnoreCase)){return $pathFull.Substring($baseFull.Length)}
  return [IO.Path]::GetFileName($Path)
}
function Get-FileSize([string]$Path){
  try { if(Test-Path -LiteralPath $Path -PathType Leaf){ return [int64](Get-Item -LiteralPath $Path -ErrorAction Stop).Length } } catch {}
  return $null
}
$backupExists=Test-Path -LiteralPath $target -PathType Container
$vmConfigs=if($backupExists){@(Get-ChildItem -LiteralPath $target -Recurse -File -ErrorAction SilentlyContinue | Where-Object { $_.Extension -in @('.vmcx','.xml') -and $_.FullName -match '[\\/]Virtual Machines[\\/]' })}else{@()}
$vhdFiles=if($backupExists){@(Get-ChildItem -LiteralPath $target -Recurse -File -ErrorAction SilentlyContinue | Where-Object { $_.Extension -in @('.vhd','.vhdx','.avhd','.avhdx') })}else{@()}
$avhdFiles=@($vhdFiles | Where-Object { $_.Extension -in @('.avhd','.avhdx') })
$allFiles=if($backupExists){@(Get-ChildItem -LiteralPath $target -Recurse -File -ErrorAction SilentlyContinue)}else{@()}
$sizeBytes=[int64](($allFiles|Measure-Object -Property Length -Sum).Sum)
$vm=Get-VM -Name $vmName -ErrorAction SilentlyContinue
$currentDisks=if($vm){@(Get-VMHardDiskDrive -VMName $vmName -ErrorAction SilentlyContinue)}else{@()}
$currentAdapters=if($vm){@(Get-VMNetworkAdapter -VMName $vmName -ErrorAction SilentlyContinue)}else{@()}
$currentSnapshots=if($vm){@(Get-VMSnapshot -VMName $vmName -ErrorAction SilentlyContinue)}else{@()}
$currentDiskItems=@($currentDisks | ForEach-Object {
  $diskPath=[string]$_.Path
  [PSCustomObject]@{
    controllerType=[string]$_.ControllerType
    controllerNumber=$_.ControllerNumber
    controllerLocation=$_.ControllerLocation
    path=$diskPath
    exists=if([string]::IsNullOrWhiteSpace($diskPath)){$false}else{Test-Path -LiteralPath $diskPath -PathType Leaf}
    sizeBytes=if([string]::IsNullOrWhiteSpace($diskPath)){$null}else{Get-FileSize $diskPath}
  }
})
$currentDiskBytes=[int64](($currentDiskItems | Where-Object { $null -ne $_.sizeBytes } | Measure-Object -Property sizeBytes -Sum).Sum)
$backupDiskItems=@($vhdFiles | ForEach-Object {
  [PSCustomObject]@{
    fileName=$_.Name
    relativePath=Get-RelativePath $target $_.FullName
    extension=$_.Extension.ToLowerInvariant()
    sizeBytes=[int64]$_.Length
  }
})
$backupConfigItems=@($vmConfigs | ForEach-Object {
  [PSCustomObject]@{
    fileName=$_.Name
    relativePath=Get-RelativePath $target $_.FullName
    extension=$_.Extension.ToLowerInvariant()
    sizeBytes=[int64]$_.Length
  }
})
$adapterItems=@($currentAdapters | ForEach-Object {
  [PSCustomObject]@{
    name=[string]$_.Name
    switchName=[string]$_.SwitchName
    macAddress=[string]$_.MacAddress
    status=[string]$_.Status
    isManagementOs=[bool]$_.IsManagementOs
  }
})
$backupDriveAvailableBytes=$null
try {
  $driveRoot=[IO.Path]::GetPathRoot($root)
  if($driveRoot -match '^[A-Za-z]:\\'){
    $drive=Get-PSDrive -Name $driveRoot.Substring(0,1) -ErrorAction Stop
    $backupDriveAvailableBytes=[int64]$drive.Free
  }
} catch {}
$estimatedSafetyBackupBytes=$currentDiskBytes
$recommendedFreeBytes=if($estimatedSafetyBackupBytes -gt 0){[int64]($estimatedSafetyBackupBytes * 1.15)}else{0}
$spaceStatus='warn'
if($null -ne $backupDriveAvailableBytes -and $recommendedFreeBytes -gt 0){
  $spaceStatus=if($backupDriveAvailableBytes -ge $recommendedFreeBytes){'pass'}else{'fail'}
} elseif($recommendedFreeBytes -eq 0) {
  $spaceStatus='warn'
}
$checks=@()
$checks += [PSCustomObject]@{code='backup_exists';status=if($backupExists){'pass'}else{'fail'};message='Backup directory exists.'}
$checks += [PSCustomObject]@{code='backup_has_vm_configuration';status=if($vmConfigs.Count -gt 0){'pass'}else{'fail'};message='Backup contains exported Hyper-V VM configuration.';details=[PSCustomObject]@{count=$vmConfigs.Count}}
$checks += [PSCustomObject]@{code='backup_has_single_vm_configuration';status=if($vmConfigs.Count -eq 1){'pass'}elseif($vmConfigs.Count -gt 1){'warn'}else{'fail'};message='A normal Export-VM backup should contain exactly one VM configuration.';details=[PSCustomObject]@{count=$vmConfigs.Count}}
$checks += [PSCustomObject]@{code='backup_has_virtual_disks';status=if($vhdFiles.Count -gt 0){'pass'}else{'warn'};message='Backup contains exported virtual disk files.';details=[PSCustomObject]@{count=$vhdFiles.Count}}
$checks += [PSCustomObject]@{code='backup_has_no_checkpoint_disk_chain';status=if($avhdFiles.Count -eq 0){'pass'}else{'warn'};message='Backup should not rely on AVHD/AVHDX checkpoint differencing disks for first restore implementation.';details=[PSCustomObject]@{count=$avhdFiles.Count}}
$checks += [PSCustomObject]@{code='current_vm_exists';status=if($vm){'pass'}else{'fail'};message='Current VM exists on this node.'}
$checks += [PSCustomObject]@{code='current_vm_powered_off';status=if($vm -and [string]$vm.State -eq 'Off'){'pass'}elseif($vm){'fail'}else{'fail'};message='First restore implementation requires the current VM to be powered off.';details=[PSCustomObject]@{state=if($vm){[string]$vm.State}else{$null}}}
$checks += [PSCustomObject]@{code='current_vm_has_no_checkpoints';status=if($vm -and $currentSnapshots.Count -eq 0){'pass'}elseif($vm){'warn'}else{'fail'};message='Existing checkpoints increase restore complexity and should be reviewed before restore.';details=[PSCustomObject]@{count=$currentSnapshots.Count}}
$checks += [PSCustomObject]@{code='current_vm_has_disks';status=if($vm -and $currentDisks.Count -gt 0){'pass'}elseif($vm){'warn'}else{'fail'};message='Current VM disk inventory is available for safety backup sizing.';details=[PSCustomObject]@{count=$currentDisks.Count;sizeBytes=$currentDiskBytes}}
$checks += [PSCustomObject]@{code='backup_drive_has_safety_backup_space';status=$spaceStatus;message='Backup drive should have enough free space for the mandatory pre-restore safety backup.';details=[PSCustomObject]@{availableBytes=$backupDriveAvailableBytes;estimatedSafetyBackupBytes=$estimatedSafetyBackupBytes;recommendedFreeBytes=$recommendedFreeBytes}}
$checks += [PSCustomObject]@{code='restore_execution_available';status='fail';message='Backup restore execution API is not enabled in this Agent version. This preview is read-only.'}
$canRestore=($backupExists -and $vmConfigs.Count -eq 1 -and $vhdFiles.Count -gt 0 -and $vm -and [string]$vm.State -eq 'Off' -and $spaceStatus -ne 'fail')
[PSCustomObject]@{
  vmName=$vmName
  orderId=$orderId
  backupName=$name
  backupPath=if($backupExists){$target}else{$null}
  backupExists=[bool]$backupExists
  sizeBytes=$sizeBytes
  fileCount=$allFiles.Count
  vmConfigurationCount=$vmConfigs.Count
  virtualDiskCount=$vhdFiles.Count
  checkpointDiskCount=$avhdFiles.Count
  currentVmExists=[bool]$vm
  currentVmState=if($vm){[string]$vm.State}else{$null}
  currentCheckpointCount=$currentSnapshots.Count
  currentDiskCount=$currentDisks.Count
  currentDiskBytes=$currentDiskBytes
  currentNetworkAdapterCount=$currentAdapters.Count
  estimatedSafetyBackupBytes=$estimatedSafetyBackupBytes
  recommendedFreeBytes=$recommendedFreeBytes
  backupDriveAvailableBytes=$backupDriveAvailableBytes
  requiresPowerOff=$true
  restoreExecutionAvailable=$false
  restoreExecutionReason='Backup restore execution API is not enabled in this Agent version. This preview is read-only.'
  readyForFutureRestore=[bool]$canRestore
  backupConfigurations=[object[]]$backupConfigItems
  backupVirtualDisks=[object[]]$backupDiskItems
  currentVirtualDisks=[object[]]$currentDiskItems
  currentNetworkAdapters=[object[]]$adapterItems
  checks=[object[]]$checks
}|ConvertTo-Json -Depth 9 -Compress
""",[backupRoot,orderId,name,vmName],cancellationToken);

    /// <summary>
    /// Every query passes through here. The script text must start with a param block whose order
    /// matches values, because the values are appended after the wrapped script block and bind by
    /// position.
    /// </summary>
    internal async Task<JsonElement> RunAsync(string script,object?[] values,CancellationToken cancellationToken)
    {
        // Each value becomes a single-quoted PowerShell literal, and a null value becomes an empty
        // string. O'Brien is passed as 'O''Brien', and two values yield "'a' 'b'".
        var valueList=string.Join(' ',values.Select(value=>"'"+EscapeSingleQuoted(value?.ToString()??string.Empty)+"'"));
        // The preference settings keep progress, information, warning and verbose records out of
        // the output. The UTF8Encoding without BOM makes the console streams match the UTF-8
        // decoding configured for the redirected pipes below. The call operator runs the script
        // block with the appended literals as its arguments.
        var wrapped="$ProgressPreference='SilentlyContinue';$InformationPreference='SilentlyContinue';$WarningPreference='SilentlyContinue';$VerbosePreference='SilentlyContinue';$utf8=New-Object System.Text.UTF8Encoding($false);[Console]::OutputEncoding=$utf8;[Console]::InputEncoding=$utf8;& {\n"+script+"\n} "+valueList;
        // -EncodedCommand expects Base64 of UTF-16LE text, hence Encoding.Unicode. The encoding
        // also means script quotes and newlines need no command-line escaping.
        var encoded=Convert.ToBase64String(Encoding.Unicode.GetBytes(wrapped));
        // -NoProfile and -NonInteractive keep user profiles and prompts out of the run. Both
        // streams are redirected and decoded as UTF-8 so the output can be parsed.
        var info=new ProcessStartInfo("powershell.exe","-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "+encoded){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};
        using var process=Process.Start(info)?? throw new InvalidOperationException("Unable to start PowerShell.");
        // On cancellation the whole process tree is killed. Any exception from Kill, for example
        // when the process has already exited, is swallowed.
        using var kill=cancellationToken.Register(()=>{try{process.Kill(true);}catch{}});
        // Both reads start before the wait, so a child that fills a pipe buffer is drained instead
        // of blocking while this method waits for it to exit.
        var outputTask=process.StandardOutput.ReadToEndAsync(cancellationToken);var errorTask=process.StandardError.ReadToEndAsync(cancellationToken);
        // Cancellation stops the wait and the reads, and the registration above kills the
        // powershell.exe process tree.
        await process.WaitForExitAsync(cancellationToken);
        var output=await outputTask;var error=await errorTask;
        // The JSON is cut out before the exit code is inspected, because a run that printed a
        // payload is treated as usable even if PowerShell exited nonzero.
        var jsonPayload=TryExtractJsonPayload(output);
        // Only a failed run without any JSON is an error. A nonzero exit that still produced a
        // payload falls through and is parsed.
        if(process.ExitCode!=0&&jsonPayload is null)
        {
            // Both streams are logged in sanitized, 500-character-capped form.
            logger.LogWarning("event=hyperv_query_powershell_failed exitCode={ExitCode} stdoutSummary={StdoutSummary} stderrSummary={StderrSummary}",process.ExitCode,SanitizePowerShellFailure(output),SanitizePowerShellFailure(error));
            // The exception message prefers stderr and falls back to stdout when stderr is blank.
            throw new InvalidOperationException(SanitizePowerShellFailure(string.IsNullOrWhiteSpace(error)?output:error));
        }
        // Reached when the exit code was 0 but stdout was empty or whitespace.
        if(jsonPayload is null)
            throw new InvalidOperationException("Hyper-V query returned no JSON payload.");
        // Output that is not valid JSON, such as text without any brace or bracket, makes the
        // deserializer throw here.
        return JsonSerializer.Deserialize<JsonElement>(jsonPayload);
    }

    /// <summary>
    /// PowerShell also treats these typographic single quotes as quote marks inside single-quoted
    /// strings, so each one is doubled like the ASCII apostrophe. Otherwise such a character in a
    /// VM name would end the literal early.
    /// </summary>
    private static string EscapeSingleQuoted(string value)
        => value.Replace("'","''")
            .Replace("\u2018","\u2018\u2018")
            .Replace("\u2019","\u2019\u2019")
            .Replace("\u201A","\u201A\u201A")
            .Replace("\u201B","\u201B\u201B");

    /// <summary>
    /// Drops any text printed before the first '{' or '['; anything after the JSON is kept. Blank
    /// output returns null.
    /// </summary>
    private static string? TryExtractJsonPayload(string output)
    {
        var trimmed=output.Trim();
        var startObject=trimmed.IndexOf('{');
        var startArray=trimmed.IndexOf('[');
        // If both characters occur, the earlier one wins. If only one occurs, Max picks its index
        // over -1. If neither occurs, start is -1 and the text is kept as it is: in "WARNING x
        // {...}" the start lands on the brace.
        var start=startObject>=0&&startArray>=0?Math.Min(startObject,startArray):Math.Max(startObject,startArray);
        // A start of 0 means the payload already begins with JSON, so no cut is needed.
        if(start>0)
            trimmed=trimmed[start..].TrimStart();
        return string.IsNullOrWhiteSpace(trimmed)?null:trimmed;
    }

    /// <summary>
    /// Turns PowerShell error output, often CLIXML-serialized records, into a single line of at
    /// most 500 characters for logs and exception messages.
    /// </summary>
    private static string SanitizePowerShellFailure(string? value)
    {
        // Empty or whitespace input gets a fixed generic message.
        if(string.IsNullOrWhiteSpace(value))
            return "Hyper-V query failed.";

        // Pulls the text of each CLIXML error string element and HTML-decodes it, so "&lt;"
        // becomes "<". When any such messages are found, they replace the raw input entirely.
        var errorMessages=Regex.Matches(value,"<S S=\"Error\">(?<message>.*?)</S>",RegexOptions.IgnoreCase|RegexOptions.Singleline)
            .Select(match=>System.Net.WebUtility.HtmlDecode(match.Groups["message"].Value))
            .Where(message=>!string.IsNullOrWhiteSpace(message))
            .ToArray();
        if(errorMessages.Length>0)
            value=string.Join(' ',errorMessages);

        // Any line containing one of these fragments is treated as serialization markup and
        // dropped.
        var noiseFragments=new[]
        {
            "<Objs","<Obj ","<TN","<MS>","</Objs>","System.Management.Automation"
        };
        // Removes NUL characters and the CLIXML header. The encoded CRLF sequences become spaces,
        // and the text is then split into trimmed non-empty lines with the noise lines filtered
        // out.
        var lines=value.Replace("\0",string.Empty)
            .Replace("#< CLIXML",string.Empty,StringComparison.OrdinalIgnoreCase)
            .Replace("_x000D__x000A_"," ")
            .Replace("*x000D__x000A*"," ")
            .Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries)
            .Where(line=>!noiseFragments.Any(fragment=>line.Contains(fragment,StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        // The surviving lines are joined with single spaces.
        var compact=string.Join(' ',lines).Trim();
        // If filtering removed everything, the generic message is used instead of an empty string.
        if(string.IsNullOrWhiteSpace(compact))
            compact="Hyper-V query failed.";
        // Text longer than 500 characters is truncated to its first 500.
        return compact.Length<=500?compact:compact[..500];
    }
}
