/*
 * Runs one task taken from the queue, from the status check through to its recorded success, retry
 * or failure. ProcessAsync sends "create" to CreateAsync and every other action to ManageAsync.
 * Each of those stores its own result in the repository before it returns. ProcessAsync then
 * deletes the payload and closes the stage timing. On failure, the exception's code and retryable
 * flag decide between RequeueAsync followed by a delayed re-enqueue, and FailAsync. The
 * repository, payload store, queue and logger are shared by all of these methods. The payload must
 * still exist whenever a method below loads it.
 */
using System.Text.Json;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;

namespace ZenriZa.HyperV.Agent.Services;

public sealed partial class ProvisioningWorker
{
    /// <summary>
    /// Runs one queued task: loads its protected payload, hands it to the executor of its action,
    /// stores what the action changed, and completes the task. A retryable failure puts the task
    /// back in the queue after RetryDelaySeconds while attempts remain; any other failure fails it.
    /// </summary>
    private async Task ProcessAsync(string taskId, CancellationToken cancellationToken)
    {
        // The task is read from the repository again instead of trusting the queue entry, because
        // only its stored status shows whether it may still run.
        var queued = await repository.GetTaskAsync(taskId, cancellationToken);
        // A task id can reach the queue twice (recovery and a retry timer); only a queued task runs.
        if (queued is null || !queued.Status.Equals("queued", StringComparison.OrdinalIgnoreCase))
            return;
        // BeginAttemptAsync runs before the second read, so task.Attempt is the attempt now
        // starting. The retry check in the catch compares that number with MaxAttempts. If the
        // second read returns null, the earlier record is used instead.
        await repository.BeginAttemptAsync(taskId, cancellationToken);
        var task = await repository.GetTaskAsync(taskId, cancellationToken) ?? queued;
        // Timing is closed once for success, retry wait and failure. On shutdown cancellation the
        // exception is rethrown before any Complete call.
        var timing = new TaskStageTiming(task.Id, task.VmId, task.Action, task.Attempt, logger);
        // The executors receive this local function, so they report progress without knowing the
        // task id, the timing object or the token.
        Task Progress(ProvisionProgress progress) => UpdateTimedProgressAsync(task.Id, timing, progress, cancellationToken);
        try
        {
            string payload;
            try
            {
                // The payload is stored under the task id, apart from the task record.
                payload = await payloadStore.LoadAsync(taskId, cancellationToken);
            }
            catch (Exception exception) when (exception is FileNotFoundException or System.Security.Cryptography.CryptographicException)
            {
                // Both a missing file and a decryption error become PAYLOAD_MISSING. Because the
                // exception is marked not retryable, the catch below sends the task to FailAsync.
                throw new ProvisioningException("PAYLOAD_MISSING", "The protected task payload is missing or unreadable.", false, exception);
            }
            // Only "create" receives the raw payload text, which CreateAsync parses itself and
            // also passes unchanged to the provisioner. Every other action is parsed here into a
            // ManagementTaskEnvelope, and a null result becomes PAYLOAD_INVALID.
            var result = task.Action == "create"
                ? await CreateAsync(task, payload, Progress, cancellationToken)
                : await ManageAsync(task, JsonSerializer.Deserialize<ManagementTaskEnvelope>(payload, JsonOptions)
                    ?? throw new ProvisioningException("PAYLOAD_INVALID", "The management task payload is invalid."), Progress, cancellationToken);
            // The payload is deleted only after the action has stored its result. If an executor
            // throws, the payload survives for a retry or for the failure handling below.
            payloadStore.Delete(taskId);
            timing.Complete("succeeded", "completed", 100, null);
            logger.LogInformation("Task {TaskId} {Action} succeeded with VM state {State}", task.Id, task.Action, result.State);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The task stays running; the next start queues it again.
            throw;
        }
        catch (Exception exception)
        {
            // The stored code comes from the exception. A ProvisioningException or an
            // AgentConflictException supplies its own code, and anything else, such as an
            // IOException, is stored as TASK_FAILED.
            var code = exception is ProvisioningException provisioning ? provisioning.Code
                : exception is AgentConflictException conflict ? conflict.Code
                : "TASK_FAILED";
            var message = SafeError(exception.Message);
            // Only a retryable ProvisioningException is retried, and only while attempts remain.
            // With MaxAttempts 3, a failure on attempt 2 requeues the task, while the same failure
            // on attempt 3 fails it.
            if (exception is ProvisioningException { Retryable: true } && task.Attempt < task.MaxAttempts)
            {
                // CancellationToken.None lets the requeue be written even when shutdown has
                // already begun.
                await repository.RequeueAsync(taskId, code, message, CancellationToken.None);
                timing.Complete("retry_wait", "retry_wait", task.Progress, code);
                logger.LogWarning(exception, "Task {TaskId} {Action} attempt {Attempt} failed with {Code}; retrying", task.Id, task.Action, task.Attempt, code);
                // The delayed enqueue is deliberately not awaited, so ProcessAsync returns at
                // once. Because RequeueAsync has already set the status back to queued, the status
                // check at the top lets the task run when it comes back.
                _ = RequeueLaterAsync(taskId, cancellationToken);
                return;
            }
            // CancellationToken.None makes sure the failure is recorded even during shutdown.
            await repository.FailAsync(taskId, code, message, CancellationToken.None);
            // This must run before the payload is deleted below, because
            // SaveFailedNetworkLockAsync reads the requested change from that payload.
            if (task.Action == "network-lock-update")
                await SaveFailedNetworkLockAsync(task, code, message);
            // A failed create keeps its payload for the failed-task cleanup; other payloads hold
            // credentials that no retry will use any more.
            if (task.Action != "create")
                payloadStore.Delete(taskId);
            // The progress value is left at the last value reported, not set to 100.
            timing.Complete("failed", "failed", task.Progress, code);
            logger.LogError(exception, "Task {TaskId} {Action} failed with {Code}", task.Id, task.Action, code);
        }
    }

    /// <summary>
    /// Waits RetryDelaySeconds and then puts the id back on the queue. A negative setting is
    /// clamped to zero, so -5 re-enqueues at once.
    /// </summary>
    private async Task RequeueLaterAsync(string taskId, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, options.RetryDelaySeconds)), cancellationToken);
            // A cancellation thrown by the enqueue itself is also caught below.
            await queue.EnqueueAsync(taskId, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Shutdown: the task stays queued and is recovered at the next start.
        }
    }

    /// <summary>
    /// Provisioning runs the provisioning script, then verifies SSH access of a Linux guest and
    /// applies the order's security policy before the VM counts as created.
    /// </summary>
    private async Task<ManagementResult> CreateAsync(TaskRecord task, string payload, Func<ProvisionProgress, Task> progress, CancellationToken cancellationToken)
    {
        // The envelope is parsed only for its order and runtime fields. The provisioner receives
        // the original payload text.
        var envelope = JsonSerializer.Deserialize<ProvisionEnvelope>(payload, JsonOptions)
            ?? throw new ProvisioningException("PAYLOAD_INVALID", "The provisioning payload is invalid.");
        var provisioned = await provisioner.RunAsync(payload, progress, cancellationToken);
        // Any guest other than Linux keeps the host key that the provisioner reported. For a Linux
        // guest, the key returned by the SSH verifier replaces it.
        var hostKey = provisioned.SshHostKey;
        if (provisioned.GuestOs.Equals("linux", StringComparison.OrdinalIgnoreCase))
            hostKey = await linuxSshAccessVerifier.VerifyProvisioningAsync(envelope, provisioned, cancellationToken);
        // A security policy is applied only when the order carries one. The external adapter is
        // chosen from both the order's NICs and the runtime NICs.
        if (envelope.Order.SecurityPolicy is { } policy)
        {
            var adapter = ResolveExternalAdapter(envelope.Order.Nics, envelope.Runtime.Nics);
            var applied = await securityPolicyService.ApplyAsync(
                envelope.Order.Hostname,
                adapter,
                envelope.Order.RemoteAccess.Port,
                envelope.Order.RemoteAccess.AllowedSourceCidrs,
                policy,
                progress,
                cancellationToken);
            // The policy is stored together with what the service reports it applied, after
            // ApplyAsync has succeeded.
            await repository.SaveSecurityPolicyAsync(task.Id, policy, applied, cancellationToken);
        }
        // The result is completed here, so the success path in ProcessAsync only deletes the
        // payload and logs.
        var result = new ManagementResult(provisioned.State, "create", provisioned.HyperVVmId, provisioned, hostKey);
        await repository.CompleteManagementAsync(task.Id, result, JsonSerializer.Serialize(result, JsonOptions), cancellationToken);
        return result;
    }

    /// <summary>
    /// Actions with their own executor go there; every other action is the management script's.
    /// Each branch then stores what its action changed on the VM record.
    /// </summary>
    private async Task<ManagementResult> ManageAsync(TaskRecord task, ManagementTaskEnvelope envelope, Func<ProvisionProgress, Task> progress, CancellationToken cancellationToken)
    {
        // This flag picks the executor for password changes and remote-access updates.
        var linux = envelope.Vm.GuestOs.Equals("linux", StringComparison.OrdinalIgnoreCase);
        // Only the serialized copy carries the current attempt in Runtime.Attempt, and it goes to
        // the script executor. The other executors receive the envelope object unchanged.
        var envelopeJson = JsonSerializer.Serialize(envelope with { Runtime = envelope.Runtime with { Attempt = task.Attempt } }, JsonOptions);
        ManagementResult result;
        switch (task.Action)
        {
            // The disk actions return early and complete through CompleteDiskExpansionAsync
            // instead of the shared CompleteManagementAsync at the end.
            case "disk-add" or "disk-resize":
                result = await managementExecutor.RunAsync(envelopeJson, progress, cancellationToken);
                await repository.CompleteDiskExpansionAsync(task.Id, result, Serialize(result), cancellationToken);
                return result;
            // IP expansion also returns early; the parsed parameters are attached together with
            // the serialized result.
            case "ip-expand":
                result = await ipExpansionExecutor.RunAsync(envelope, progress, cancellationToken);
                var expansion = JsonSerializer.Deserialize<IpExpansionParameters>(envelope.ParametersJson, JsonOptions)!;
                await repository.AttachIpExpansionAsync(task.Id, expansion, Serialize(result), cancellationToken);
                return result;
            case "migration":
                var migration = JsonSerializer.Deserialize<MigrationExecuteRequest>(envelope.ParametersJson, JsonOptions)
                    ?? throw new ProvisioningException("PAYLOAD_INVALID", "Migration task parameters are invalid.");
                // An offline migration returns early with its own completion. Any other mode runs
                // the management script and falls through to the shared completion.
                if (migration.Mode.Equals("offline", StringComparison.OrdinalIgnoreCase))
                {
                    result = await offlineMigrationExecutor.RunAsync(envelope, progress, cancellationToken);
                    await repository.CompleteOfflineMigrationAsync(task.Id, result, Serialize(result), cancellationToken);
                    return result;
                }
                result = await managementExecutor.RunAsync(envelopeJson, progress, cancellationToken);
                break;
            // A Windows password change does not match this case and reaches the default branch.
            case "change-password" when linux:
                result = await linuxPasswordChangeExecutor.RunAsync(envelope, progress, cancellationToken);
                break;
            // For both guest types, the new protocol, port and source CIDRs are written to the VM
            // record only after the executor returns.
            case "remote-access-update":
                result = linux
                    ? await linuxRemoteAccessUpdateExecutor.RunAsync(envelope, progress, cancellationToken)
                    : await managementExecutor.RunAsync(envelopeJson, progress, cancellationToken);
                var access = JsonSerializer.Deserialize<RemoteAccessUpdateRequest>(envelope.ParametersJson, JsonOptions)!;
                await repository.UpdateVmRemoteAccessAsync(task.Id, access.Protocol, access.Port, access.AllowedSourceCidrs, cancellationToken);
                break;
            case "linux-access-repair":
                result = await linuxAccessRepairExecutor.RunAsync(envelope, progress, cancellationToken);
                break;
            // No script runs here. The policy is applied to the VM's current remote port and
            // CIDRs, and the result reports the VM state unchanged.
            case "security-policy-update":
                var policy = JsonSerializer.Deserialize<SecurityPolicyUpdateRequest>(envelope.ParametersJson, JsonOptions)
                    ?? throw new ProvisioningException("PAYLOAD_INVALID", "Security policy task parameters are invalid.");
                var applied = await securityPolicyService.ApplyAsync(
                    envelope.Vm.Name,
                    ResolveExternalAdapter(envelope.Nics),
                    envelope.Vm.RemotePort,
                    envelope.Vm.RemoteAllowedSourceCidrs,
                    policy,
                    progress,
                    cancellationToken);
                await repository.SaveSecurityPolicyAsync(task.Id, policy, applied, cancellationToken);
                result = new ManagementResult(envelope.Vm.State, task.Action, envelope.Vm.HyperVVmId, applied);
                break;
            // Success is stored as "applied" with no code or message. The failure path in
            // ProcessAsync writes "failed" through SaveFailedNetworkLockAsync.
            case "network-lock-update":
                var change = JsonSerializer.Deserialize<NetworkLockUpdateRequest>(envelope.ParametersJson, JsonOptions)
                    ?? throw new ProvisioningException("PAYLOAD_INVALID", "Network lock task parameters are invalid.");
                var locked = await networkLockService.ApplyAsync(
                    envelope.Vm.Name, ResolveExternalAdapter(envelope.Nics), change.Enabled, change.Reason, progress, cancellationToken);
                await repository.SaveNetworkLockAsync(task.Id, change.Enabled, change.Reason, "applied", null, null, cancellationToken);
                result = new ManagementResult(envelope.Vm.State, task.Action, envelope.Vm.HyperVVmId, locked);
                break;
            // The bandwidth service builds the ManagementResult itself.
            case "bandwidth-update":
                var limit = JsonSerializer.Deserialize<BandwidthLimitRequest>(envelope.ParametersJson, JsonOptions)
                    ?? throw new ProvisioningException("PAYLOAD_INVALID", "Bandwidth task parameters are invalid.");
                result = await bandwidthControlService.ApplyAsync(envelope.Vm, ResolveExternalAdapter(envelope.Nics), limit, progress, cancellationToken);
                break;
            // The new CPU count and memory are read straight from the "cpu" and "memory_mb"
            // parameters. They are written to the VM record only after the script has succeeded.
            case "hardware-resize":
                result = await managementExecutor.RunAsync(envelopeJson, progress, cancellationToken);
                using (var resize = JsonDocument.Parse(envelope.ParametersJson))
                    await repository.UpdateVmHardwareAsync(task.Id, resize.RootElement.GetProperty("cpu").GetInt32(), resize.RootElement.GetProperty("memory_mb").GetInt32(), cancellationToken);
                break;
            // The image code is updated in every case. Remote access is updated only when the
            // reinstall request includes it.
            case "reinstall":
                result = await managementExecutor.RunAsync(envelopeJson, progress, cancellationToken);
                var reinstall = JsonSerializer.Deserialize<ReinstallVmRequest>(envelope.ParametersJson, JsonOptions)!;
                await repository.UpdateVmImageCodeAsync(task.Id, reinstall.ImageCode, cancellationToken);
                if (reinstall.RemoteAccess is { } reinstalledAccess)
                    await repository.UpdateVmRemoteAccessAsync(task.Id, reinstalledAccess.Protocol, reinstalledAccess.Port, reinstalledAccess.AllowedSourceCidrs, cancellationToken);
                break;
            default:
                // Power, delete, snapshot, backup and Windows password changes.
                result = await managementExecutor.RunAsync(envelopeJson, progress, cancellationToken);
                break;
        }
        // This is the shared completion for every case that breaks out of the switch rather than
        // returning.
        await repository.CompleteManagementAsync(task.Id, result, Serialize(result), cancellationToken);
        return result;
    }

    /// <summary>
    /// Reloads the payload, because the envelope parsed inside ManageAsync is out of reach in the
    /// catch. IO, JSON and decryption errors are only logged, so ProcessAsync can still delete the
    /// payload and log the failure. FileNotFoundException is covered as an IOException.
    /// </summary>
    private async Task SaveFailedNetworkLockAsync(TaskRecord task, string code, string message)
    {
        try
        {
            var payload = await payloadStore.LoadAsync(task.Id, CancellationToken.None);
            var envelope = JsonSerializer.Deserialize<ManagementTaskEnvelope>(payload, JsonOptions)!;
            var change = JsonSerializer.Deserialize<NetworkLockUpdateRequest>(envelope.ParametersJson, JsonOptions)!;
            await repository.SaveNetworkLockAsync(task.Id, change.Enabled, change.Reason, "failed", code, message, CancellationToken.None);
        }
        catch (Exception exception) when (exception is IOException or JsonException or System.Security.Cryptography.CryptographicException)
        {
            logger.LogWarning(exception, "The failed network lock of task {TaskId} could not be recorded", task.Id);
        }
    }

    /// <summary>
    /// Uses the worker's shared JsonOptions, so stored results match the JSON written in
    /// CreateAsync.
    /// </summary>
    private static string Serialize(ManagementResult result) => JsonSerializer.Serialize(result, JsonOptions);
}
