using System.Text.Json;
using Microsoft.Extensions.Options;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;

namespace ZenriZa.HyperV.Agent.Services;

/// <summary>
/// The expiry network lock: two deny entries in the external adapter's Extended Port ACL, inbound
/// at weight 64900 and outbound at 64901, just below the temporary deny of the security-policy
/// band. They outrank every customer, remote-access and platform entry, and the security-policy
/// scripts keep them in place.
/// </summary>
public sealed class NetworkLockService(SecurityPolicyService securityPolicy, ILogger<NetworkLockService> logger)
{
    public const int InboundWeight = SecurityPolicyService.TemporaryDenyWeight - 100;
    public const int OutboundWeight = SecurityPolicyService.TemporaryDenyWeight - 99;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    // A lock task and the background reconciliation apply one at a time.
    private readonly SemaphoreSlim applying = new(1, 1);

    private const string ApplyScript = """
$ErrorActionPreference='Stop'
$request=[Console]::In.ReadToEnd()|ConvertFrom-Json
Import-Module Hyper-V -ErrorAction Stop
$adapter=Get-VMNetworkAdapter -VMName ([string]$request.vmName) -Name ([string]$request.adapterName) -ErrorAction Stop
$existing=@(Get-VMNetworkAdapterExtendedAcl -VMNetworkAdapter $adapter -ErrorAction Stop|Where-Object{[int]$_.Weight -eq [int]$request.inboundWeight -or [int]$_.Weight -eq [int]$request.outboundWeight})
if($existing.Count -gt 0){$existing|Remove-VMNetworkAdapterExtendedAcl -ErrorAction Stop}
if([bool]$request.enabled){
  Add-VMNetworkAdapterExtendedAcl -VMNetworkAdapter $adapter -Action Deny -Direction Inbound -Weight ([int]$request.inboundWeight) -Stateful $false -ErrorAction Stop|Out-Null
  Add-VMNetworkAdapterExtendedAcl -VMNetworkAdapter $adapter -Action Deny -Direction Outbound -Weight ([int]$request.outboundWeight) -Stateful $false -ErrorAction Stop|Out-Null
}
[PSCustomObject]@{applied=$true}|ConvertTo-Json -Compress
""";

    public static object Capabilities() => new
    {
        supported = true,
        backend = "hyperv-extended-port-acl",
        scope = "external",
        inboundWeight = InboundWeight,
        outboundWeight = OutboundWeight,
        lockReasons = new[] { "expired", "billing_hold", "manual" },
        unlockReasons = new[] { "expired", "billing_hold", "manual", "renewed" },
        backgroundReconciliation = true,
    };

    /// <summary>
    /// Enabled when both lock entries are present. Verified when the adapter holds exactly the
    /// entries of one state: both deny entries, or neither.
    /// </summary>
    public async Task<NetworkLockInspection> InspectAsync(string vmName, string adapterName, CancellationToken cancellationToken)
    {
        var inspection = await securityPolicy.InspectAsync(vmName, adapterName, cancellationToken);
        var rules = inspection.Entries.Where(x => x.Weight is InboundWeight or OutboundWeight).ToList();
        var inbound = rules.Any(x => x.Weight == InboundWeight && x.Direction == "inbound" && x.Action == "deny");
        var outbound = rules.Any(x => x.Weight == OutboundWeight && x.Direction == "outbound" && x.Action == "deny");
        var enabled = inbound && outbound;
        var verified = enabled ? rules.Count == 2 : rules.Count == 0;
        return new NetworkLockInspection(enabled, verified, rules.Count, rules);
    }

    public async Task<NetworkLockEnforcementResult> ApplyAsync(
        string vmName,
        string adapterName,
        bool enabled,
        string reason,
        Func<ProvisionProgress, Task> onProgress,
        CancellationToken cancellationToken)
    {
        await onProgress(new ProvisionProgress(enabled ? "network_lock_applying" : "network_unlock_applying", 40));
        var request = new { vmName, adapterName, enabled, inboundWeight = InboundWeight, outboundWeight = OutboundWeight };
        NetworkLockInspection actual;
        await applying.WaitAsync(cancellationToken);
        try
        {
            await securityPolicy.RunPowerShellAsync(ApplyScript, JsonSerializer.Serialize(request, JsonOptions), cancellationToken);
            await onProgress(new ProvisionProgress(enabled ? "network_lock_verifying" : "network_unlock_verifying", 80));
            actual = await InspectAsync(vmName, adapterName, cancellationToken);
        }
        finally
        {
            applying.Release();
        }
        if (!actual.Verified || actual.Enabled != enabled)
            throw new ProvisioningException("NETWORK_LOCK_VERIFY_FAILED", "Hyper-V did not report the requested network lock state.", true);
        logger.LogInformation("event=network_lock_applied vm={VmName} adapter={AdapterName} enabled={Enabled} reason={Reason}", vmName, adapterName, enabled, reason);
        return new NetworkLockEnforcementResult(enabled, reason, adapterName, "external", actual.Verified, actual.SystemRuleCount, actual.SystemRules);
    }
}

/// <summary>
/// Every five minutes (Agent:NetworkLock:ReconcileIntervalSeconds), compares each applied network
/// lock with the adapter's ACL and puts back the stored state where the two have drifted apart, so a
/// lock removed by hand does not stay open.
/// </summary>
public sealed class NetworkLockReconciliationService(
    AgentRepository repository,
    NetworkLockService networkLock,
    IConfiguration configuration,
    ILogger<NetworkLockReconciliationService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(configuration.GetValue("Agent:NetworkLock:ReconcileIntervalSeconds", 300)));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            foreach (var target in await repository.GetNetworkLockTargetsAsync(stoppingToken))
            {
                try
                {
                    var actual = await networkLock.InspectAsync(target.VmName, target.AdapterName, stoppingToken);
                    if (actual.Verified && actual.Enabled == target.Enabled)
                        continue;
                    // A lock task may have changed the stored lock since this pass began, and one that
                    // is queued or running sets the state itself.
                    if (await repository.GetActiveTaskAsync(target.VmId, "network-lock-update", stoppingToken) is not null
                        || (await repository.GetNetworkLockAsync(target.VmId, stoppingToken))?.Enabled != target.Enabled)
                        continue;
                    logger.LogWarning("event=network_lock_drift vm={VmName} desired={Desired} actual={Actual}", target.VmName, target.Enabled, actual.Enabled);
                    await networkLock.ApplyAsync(target.VmName, target.AdapterName, target.Enabled, target.Reason, _ => Task.CompletedTask, stoppingToken);
                    await repository.UpdateNetworkLockStatusAsync(target.VmId, "applied", null, null, stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    logger.LogWarning(exception, "event=network_lock_reconcile_failed vm={VmName}", target.VmName);
                    var code = exception is ProvisioningException provisioning ? provisioning.Code : "NETWORK_LOCK_RECONCILE_FAILED";
                    await repository.UpdateNetworkLockStatusAsync(target.VmId, "drifted", code, "The network lock could not be re-applied.", stoppingToken);
                }
            }
        }
    }
}
