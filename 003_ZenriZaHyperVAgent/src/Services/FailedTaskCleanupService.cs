using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;
using ZenriZa.HyperV.Agent.Security;

namespace ZenriZa.HyperV.Agent.Services;

/// <summary>
/// Cleans up after a VM creation that failed: removes a Hyper-V VM the provisioning script may
/// have left under the VM's name, deletes the VM's instance and disk folders and the task's
/// protected payload, and then releases the database records (which keeps a tombstone, so a
/// repeated call is answered as a replay).
/// </summary>
public sealed class FailedTaskCleanupService(
    AgentRepository repository,
    ProtectedPayloadStore payloadStore,
    VmOperationsQueryService queries,
    IOptions<AgentOptions> configured,
    ILogger<FailedTaskCleanupService> logger)
{
    private const string RemoveVmScript = """
param($vmName)
Import-Module Hyper-V -ErrorAction Stop
$vm=Get-VM -Name $vmName -ErrorAction SilentlyContinue
if($vm){
  if([string]$vm.State -ne 'Off'){Stop-VM -VM $vm -TurnOff -Force -ErrorAction Stop}
  Remove-VM -VM $vm -Force -ErrorAction Stop
}
[PSCustomObject]@{vmName=$vmName;removed=[bool]$vm}|ConvertTo-Json -Compress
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

        try
        {
            await queries.RunAsync(RemoveVmScript, [vm.Name], cancellationToken);
        }
        catch (InvalidOperationException exception)
        {
            throw new AgentConflictException("VM_RESOURCE_REMOVAL_FAILED", "The Hyper-V VM left by the failed creation could not be removed: " + exception.Message);
        }
        var profile = configured.Value.FindStorageProfile(vm.StorageProfileId);
        if (profile is not null)
        {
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
