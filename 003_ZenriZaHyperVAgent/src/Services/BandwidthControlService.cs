using System.Text.Json;
using Microsoft.Extensions.Options;
using ZenriZa.HyperV.Agent.Contracts;

namespace ZenriZa.HyperV.Agent.Services;

/// <summary>
/// Per-VM bandwidth limits on the external adapter. The VM's upload is limited by Hyper-V itself
/// (the adapter's MaximumBandwidth); its download needs the ZenriZa virtual-switch driver, whose
/// controller at BandwidthControl:DriverControlPath is run with "status" or "set" and prints one
/// JSON object with downloadMbps.
/// </summary>
public sealed class BandwidthControlService(VmOperationsQueryService queries, IOptions<AgentOptions> configured)
{
    private const string StatusScript = """
param($vmName,$adapterName,$driverControlPath)
Import-Module Hyper-V -ErrorAction Stop
$adapter=Get-VMNetworkAdapter -VMName $vmName -Name $adapterName -ErrorAction Stop
$maximum=[int64]$adapter.BandwidthSetting.MaximumBandwidth
$download=$null
if($driverControlPath){$download=(& $driverControlPath status --vm-name $vmName --adapter $adapterName|Out-String|ConvertFrom-Json).downloadMbps}
[PSCustomObject]@{vmName=$vmName;adapterName=$adapterName;uploadMbps=[int]($maximum/1000000);downloadMbps=$download;observedAt=(Get-Date).ToUniversalTime().ToString('o')}|ConvertTo-Json -Compress
""";

    private const string ApplyScript = """
param($vmName,$adapterName,$uploadMbps,$downloadMbps,$driverControlPath)
Import-Module Hyper-V -ErrorAction Stop
$adapter=Get-VMNetworkAdapter -VMName $vmName -Name $adapterName -ErrorAction Stop
Set-VMNetworkAdapter -VMNetworkAdapter $adapter -MaximumBandwidth ([int64]$uploadMbps*1000000) -ErrorAction Stop
if($driverControlPath){& $driverControlPath set --vm-name $vmName --adapter $adapterName --download-mbps $downloadMbps|Out-Null;if($LASTEXITCODE -ne 0){throw "Bandwidth driver controller failed with exit code $LASTEXITCODE."}}
$adapter=Get-VMNetworkAdapter -VMName $vmName -Name $adapterName -ErrorAction Stop
$download=$null
if($driverControlPath){$download=(& $driverControlPath status --vm-name $vmName --adapter $adapterName|Out-String|ConvertFrom-Json).downloadMbps}
[PSCustomObject]@{vmName=$vmName;adapterName=$adapterName;uploadMbps=[int]([int64]$adapter.BandwidthSetting.MaximumBandwidth/1000000);downloadMbps=$download;observedAt=(Get-Date).ToUniversalTime().ToString('o')}|ConvertTo-Json -Compress
""";

    public object GetCapabilities()
    {
        var bandwidth = configured.Value.BandwidthControl;
        return new
        {
            enabled = bandwidth.Enabled,
            maxMbps = bandwidth.MaxMbps,
            uploadLimitSupported = bandwidth.Enabled,
            uploadProvider = "hyperv-maximum-bandwidth",
            downloadLimitSupported = bandwidth.Enabled && DriverAvailable,
            downloadProvider = bandwidth.DownloadProvider,
            unit = "Mbps",
        };
    }

    /// <summary>
    /// Zero (no download limit) always applies; a download limit needs the driver and its
    /// controller on this node.
    /// </summary>
    public bool CanApplyDownload(int downloadMbps) => downloadMbps == 0 || DriverAvailable;

    public async Task<object> GetAsync(string vmName, string adapterName, CancellationToken cancellationToken)
    {
        try
        {
            var status = await queries.RunAsync(StatusScript, [vmName, adapterName, DriverPathOrEmpty], cancellationToken);
            return new { status, downloadProvider = configured.Value.BandwidthControl.DownloadProvider };
        }
        catch (Exception exception) when (exception is InvalidOperationException or JsonException)
        {
            throw new ProvisioningException("BANDWIDTH_QUERY_FAILED", exception.Message, true, exception);
        }
    }

    public async Task<ManagementResult> ApplyAsync(
        VmRecord vm,
        string adapterName,
        BandwidthLimitRequest request,
        Func<ProvisionProgress, Task> onProgress,
        CancellationToken cancellationToken)
    {
        if (!CanApplyDownload(request.DownloadMbps))
            throw new ProvisioningException("BANDWIDTH_DOWNLOAD_UNSUPPORTED", "Download limiting requires the ZenriZa virtual-switch driver and controller on this node.");
        await onProgress(new ProvisionProgress("applying_bandwidth_limit", 40));
        JsonElement applied;
        try
        {
            applied = await queries.RunAsync(ApplyScript, [vm.Name, adapterName, request.UploadMbps, request.DownloadMbps, DriverPathOrEmpty], cancellationToken);
        }
        catch (Exception exception) when (exception is InvalidOperationException or JsonException)
        {
            throw new ProvisioningException("BANDWIDTH_HYPERV_FAILED", exception.Message, true, exception);
        }
        // The read-back must show the requested upload limit, or the task fails instead of
        // reporting a limit that is not in force.
        if (applied.GetProperty("uploadMbps").GetInt32() != request.UploadMbps)
            throw new ProvisioningException("BANDWIDTH_VERIFY_FAILED", "Hyper-V did not report the requested upload limit.", true);
        await onProgress(new ProvisionProgress("bandwidth_limit_applied", 90));
        return new ManagementResult(vm.State, "bandwidth-update", vm.HyperVVmId, applied);
    }

    private bool DriverAvailable
    {
        get
        {
            var bandwidth = configured.Value.BandwidthControl;
            return bandwidth.UsesZenriZaDriver && File.Exists(bandwidth.DriverControlPath);
        }
    }

    private string DriverPathOrEmpty => DriverAvailable ? configured.Value.BandwidthControl.DriverControlPath : string.Empty;
}
