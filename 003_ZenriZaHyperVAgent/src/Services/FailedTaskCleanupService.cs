using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;
using ZenriZa.HyperV.Agent.Security;

namespace ZenriZa.HyperV.Agent.Services;

/// <summary>
/// Cleans up after a VM creation that failed: removes a Hyper-V VM the failed run left (one that
/// boots from the order's own system disk folder, which that run made; a VM that merely carries
/// the name is left alone), deletes the order's disk folders, the instance folder of a removed VM
/// and the task's protected payload, and then releases the database records (which keeps a
/// tombstone, so a repeated call is answered as a replay).
/// </summary>
public sealed class FailedTaskCleanupService(
    AgentRepository repository,
    ProtectedPayloadStore payloadStore,
    VmOperationsQueryService queries,
    IOptions<AgentOptions> configured,
    ILogger<FailedTaskCleanupService> logger)
{
    private const string RemoveVmScript = """
param($vmName,$systemVhdFolder)
Import-Module Hyper-V -ErrorAction Stop
$runVms=@(Get-VM -Name $vmName -ErrorAction SilentlyContinue | Where-Object {
  @(Get-VMHardDiskDrive -VM $_ -ErrorAction Stop | Where-Object { $_.Path -and [IO.Path]::GetDirectoryName($_.Path) -eq $systemVhdFolder }).Count -gt 0 })
foreach($vm in $runVms){
  if([string]$vm.State -ne 'Off'){Stop-VM -VM $vm -TurnOff -Force -ErrorAction Stop}
  Remove-VM -VM $vm -Force -ErrorAction Stop
}
[PSCustomObject]@{vmName=$vmName;removed=($runVms.Count -gt 0)}|ConvertTo-Json -Compress
""";

    public async Task<FailedTaskCleanupResult> CleanupAsync(string taskId, CleanupFailedTaskRequest request, CancellationToken cancellationToken)
    {
        // A cleanup done before is answered from its tombstone, with the same confirmation rule.
        var tombstone = await repository.GetFailedTaskCleanupAsync(taskId, cancellationToken);
        if (tombstone is not null)
            return await repository.CleanupFailedCreateTaskAsync(taskId, request.ConfirmInternalVmId, tombstone.OrderId, tombstone.VmName, cancellationToken);

        var task = await repository.GetTaskAsync(taskId, cancellationToken)
            ?? throw new AgentNotFoundException("TASK_NOT_FOUND", "The requested task does not exist.");
        var vm = await repository.GetVmAsync(task.VmId, cancellationToken)
            ?? throw new AgentNotFoundException("VM_NOT_FOUND", "The task's VM record does not exist.");
        if (!vm.Id.Equals(request.ConfirmInternalVmId, StringComparison.OrdinalIgnoreCase))
            throw new AgentConflictException("CLEANUP_CONFIRMATION_MISMATCH", "Cleanup confirmation values do not match the failed task.");
        if (!task.Action.Equals("create", StringComparison.OrdinalIgnoreCase)
            || !task.Status.Equals("failed", StringComparison.OrdinalIgnoreCase)
            || !vm.State.Equals("failed", StringComparison.OrdinalIgnoreCase))
            throw new AgentConflictException("TASK_NOT_CLEANABLE", "Only a failed VM creation task can be cleaned.");

        var profile = configured.Value.FindStorageProfile(vm.StorageProfileId);
        bool removed;
        try
        {
            var systemVhdFolder = profile is null ? string.Empty : Path.Combine(profile.SystemVhdRoot, vm.OrderId);
            removed = (await queries.RunAsync(RemoveVmScript, [vm.Name, systemVhdFolder], cancellationToken)).GetProperty("removed").GetBoolean();
        }
        catch (InvalidOperationException exception)
        {
            throw new AgentConflictException("VM_RESOURCE_REMOVAL_FAILED", "The Hyper-V VM left by the failed creation could not be removed: " + exception.Message);
        }
        if (profile is not null)
        {
            // The instance folder carries the VM's name; it is the failed run's only when that
            // run's VM was there.
            if (removed)
                DeleteFolder(profile.InstanceRoot, vm.Name);
            DeleteFolder(profile.SystemVhdRoot, vm.OrderId);
            DeleteFolder(profile.DataVhdRoot, vm.OrderId);
        }
        payloadStore.Delete(taskId);
        logger.LogInformation("event=failed_create_cleaned taskId={TaskId} vmId={VmId}", taskId, vm.Id);
        return await repository.CleanupFailedCreateTaskAsync(taskId, vm.Id, vm.OrderId, vm.Name, cancellationToken);
    }

    /// <summary>
    /// Deletes root/name only for a plain folder name, so a stored value can never point the
    /// delete outside the configured root.
    /// </summary>
    private static void DeleteFolder(string root, string name)
    {
        if (string.IsNullOrWhiteSpace(root) || !Regex.IsMatch(name ?? string.Empty, "^[A-Za-z0-9][A-Za-z0-9._ -]{0,79}$") || name is "." or "..")
            return;
        var path = Path.Combine(root, name);
        if (Directory.Exists(path))
            Directory.Delete(path, recursive: true);
    }
}
