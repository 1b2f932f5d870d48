/*
 * Serves the per-VM read endpoints (status, hardware, traffic, bandwidth, security policy, network
 * lock, metrics) and the hardware-resize precheck and queueing. Every handler first resolves the
 * caller's VM reference through the repository and answers 404 VM_NOT_FOUND when nothing matches.
 * Each then merges stored records with live Hyper-V queries. Failures of those live queries become
 * 502 or 503 results rather than escaping, except where only ProvisioningException is caught. The
 * resize path runs ResizeVmHardwareAsync's licence gate, then QueueHardwareResizeAsync, which
 * validates, re-checks against live hardware and queues a "hardware-resize" management task;
 * GetVmStatusAsync also writes a changed live power state back to the stored VM.
 */
using ZenriZa.HyperV.Agent;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;
using ZenriZa.HyperV.Agent.Security;
using ZenriZa.HyperV.Agent.Services;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

public partial class Program
{
    /// <summary>
    /// Reports both the stored state and the live power state, with power_status_source saying
    /// where power_status came from: "database" when the stored state is Deleted, Cleaned or
    /// Migrated and Hyper-V is not asked, "hyperv" when the live query succeeded, and
    /// "database_fallback" when the query or the write-back threw.
    /// </summary>
    internal static async Task<IResult> GetVmStatusAsync(
        string vmRef,
        AgentRepository repo,
        VmOperationsQueryService queries,
        CancellationToken cancellationToken)
    {
        var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
        if (vm is null)
        {
            return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist.", retryable: false));
        }

        // The active operation task is read before the live query because it decides both whether
        // the stored state may be overwritten and how state and presentation_status are reported.
        var activeVmOperation = await repo.GetActiveVmOperationTaskAsync(vm.Id, cancellationToken);
        var isProvisioning = VmOperationStatus.IsProvisioning(activeVmOperation);
        var isDiskExpansion = VmOperationStatus.IsDiskExpansion(activeVmOperation);

        var powerStatusSource = "database";
        var actualPowerStatus = vm.State;
        // The three terminal states are matched ignoring case, so "deleted" also skips the live
        // query and keeps the source as "database".
        if (!vm.State.Equals("Deleted", StringComparison.OrdinalIgnoreCase)
            && !vm.State.Equals("Cleaned", StringComparison.OrdinalIgnoreCase)
            && !vm.State.Equals("Migrated", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var liveState = await queries.GetPowerStateAsync(vm.Name, cancellationToken);
                powerStatusSource = "hyperv";
                actualPowerStatus = liveState;
                // The write-back is held off while a provisioning or disk-expansion task is
                // active. Example: stored "Running", live "Off", no task gives a stored "Off" and
                // a response state of "Off". With a disk expansion active, the store keeps
                // "Running", state reports "Executing" and power_status reports "Off".
                if (!isProvisioning && !isDiskExpansion && !liveState.Equals(vm.State, StringComparison.OrdinalIgnoreCase))
                {
                    await repo.UpdateVmStateAsync(vm.Id, liveState, cancellationToken);
                    // The local record is replaced so state, updated_at and presentation_status in
                    // the response match what was just written, without a second read.
                    vm = vm with { State = liveState, UpdatedAt = DateTimeOffset.UtcNow };
                }
            }
            catch
            {
                // Any exception lands here, including one thrown by UpdateVmStateAsync after the
                // live read succeeded. In that case actualPowerStatus already holds the live value
                // while the source is reported as "database_fallback".
                powerStatusSource = "database_fallback";
            }
        }
        var nics = await repo.GetVmNicsAsync(vm.Id, cancellationToken);
        var networkLock = await repo.GetNetworkLockAsync(vm.Id, cancellationToken);
        // The operation fields may be null when Resolve finds nothing, so operation_power_status
        // falls back to the stored state.
        var operation = VmOperationStatus.Resolve(activeVmOperation, networkLock);

        // id and vm_ref carry the same display id. presentation_status is chosen in priority
        // order: disk expansion, then provisioning, then VmPresentationStatus from state and
        // network lock. desired_enabled simply repeats the stored Enabled flag, and ssh_host_key
        // is null whenever the stored fingerprint is blank.
        return Results.Ok(new
        {
            id = VmDisplayId(vm),
            vm_ref = VmDisplayId(vm),
            vm_id = vm.Id,
            order_id = vm.OrderId,
            customer_id = vm.CustomerId,
            name = vm.Name,
            plan_code = vm.PlanCode,
            image_code = vm.ImageCode,
            storage_profile_id = vm.StorageProfileId,
            guest_os = vm.GuestOs,
            admin_username = vm.AdminUsername,
            provisioning_mode = vm.ProvisioningMode,
            cpu = vm.Cpu,
            memory_mb = vm.MemoryMb,
            disk_gb = vm.DiskGb,
            network_id = vm.NetworkId,
            ip_address = vm.IpAddress,
            state = isDiskExpansion ? "Executing" : vm.State,
            hyper_v_vm_id = vm.HyperVVmId,
            created_at = vm.CreatedAt,
            updated_at = vm.UpdatedAt,
            operation_power_status = operation?.PowerStatus ?? vm.State,
            power_status = actualPowerStatus,
            power_status_source = powerStatusSource,
            api_schema_version = "1",
            presentation_status = isDiskExpansion ? "executing" : isProvisioning ? "provisioning" : VmPresentationStatus.Resolve(vm.State, networkLock),
            network_presentation_status = VmPresentationStatus.ResolveNetwork(networkLock),
            network_lock_enabled = networkLock?.Enabled == true,
            operation_status = operation?.Status,
            operation_task_id = operation?.TaskId,
            operation_progress = operation?.Progress,
            operation_stage = operation?.Stage,
            operation_execution_status = operation?.ExecutionStatus,
            remote_access = new
            {
                protocol = vm.RemoteProtocol,
                port = vm.RemotePort,
                allowed_source_cidrs = vm.RemoteAllowedSourceCidrs
            },
            ssh_host_key = string.IsNullOrWhiteSpace(vm.SshHostKeyFingerprintSha256)
                ? null
                : new
                {
                    algorithm = vm.SshHostKeyAlgorithm,
                    fingerprint_sha256 = vm.SshHostKeyFingerprintSha256,
                    observed_at = vm.SshHostKeyObservedAt
                },
            nics,
            network_lock = networkLock is null ? null : new
            {
                enabled = networkLock.Enabled,
                desired_enabled = networkLock.Enabled,
                reason = networkLock.Reason,
                status = networkLock.Status,
                last_task_id = networkLock.LastTaskId,
                applied_at = networkLock.AppliedAt,
                updated_at = networkLock.UpdatedAt
            }
        });
    }

    /// <summary>
    /// Puts live hardware beside the configured CPU, memory and disk. drift compares only CPU and
    /// memory, so a disk size difference is not flagged. The capability flags are fixed except
    /// decrease_memory, which is false when the live VM has dynamic memory enabled.
    /// </summary>
    internal static async Task<IResult> GetVmHardwareAsync(
        string vmRef,
        AgentRepository repo,
        VmOperationsQueryService queries,
        StorageCapacityService storage,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
        if (vm is null)
        {
            return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist.", retryable: false));
        }

        try
        {
            // Both the hardware and the storage query sit in one try block, so a failure of either
            // yields the same retryable 503 and a warning under the Hardware logger category.
            var actual = await queries.GetHardwareAsync(vm.Name, cancellationToken);
            var storageStatus = await storage.GetVmAsync(vm, cancellationToken);
            return Results.Ok(new
            {
                vm_ref = VmDisplayId(vm),
                vm_id = vm.Id,
                vm_name = vm.Name,
                actual,
                configured = new { cpu = vm.Cpu, memory_mb = vm.MemoryMb, disk_gb = vm.DiskGb },
                drift = new
                {
                    cpu = actual.Cpu != vm.Cpu,
                    memory = actual.MemoryMb != vm.MemoryMb
                },
                storage = storageStatus,
                capabilities = new
                {
                    increase_cpu = true,
                    decrease_cpu = true,
                    increase_memory = true,
                    decrease_memory = !actual.DynamicMemoryEnabled,
                    storage_offline = true,
                    storage_online = true,
                    live_cpu = false,
                    live_memory = false,
                    dynamic_memory = false,
                    shutdown_required = true
                }
            });
        }
        catch (Exception exception)
        {
            loggerFactory.CreateLogger("ZenriZa.HyperV.Agent.Hardware")
                .LogWarning(exception, "Unable to query hardware for VM {VmName}.", vm.Name);
            return Results.Json(CoreError("HARDWARE_QUERY_UNAVAILABLE", "Hyper-V hardware inventory is temporarily unavailable.", retryable: true), statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }

    /// <summary>
    /// Read-only preview: request validation runs before Hyper-V is contacted, and the preview is
    /// returned with 200 whether or not its checks pass. The caller reads CanProceed and the checks
    /// themselves; no task is created.
    /// </summary>
    internal static async Task<IResult> PrecheckVmHardwareAsync(
        string vmRef,
        HardwareResizeRequest request,
        AgentRepository repo,
        VmOperationsQueryService queries,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
        if (vm is null)
        {
            return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist.", retryable: false));
        }

        // ValidateResizeRequest sees the stored VM as well as the request, so its rules may depend
        // on the VM's current record.
        var validationErrors = ValidateResizeRequest(request, vm);
        if (validationErrors.Count > 0)
        {
            return RequestInvalid(validationErrors);
        }

        try
        {
            var hardware = await queries.GetHardwareAsync(vm.Name, cancellationToken);
            return Results.Ok(CreateHardwareResizePreview(vm, request, hardware));
        }
        catch (Exception exception)
        {
            loggerFactory.CreateLogger("ZenriZa.HyperV.Agent.Hardware")
                .LogWarning(exception, "Unable to preview hardware resize for VM {VmName}.", vm.Name);
            return Results.Json(CoreError("HARDWARE_PRECHECK_UNAVAILABLE", "Hardware resize precheck is temporarily unavailable.", retryable: true), statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }

    /// <summary>
    /// The licence check uses the "provision" mutation gate; a non-null gate result is returned
    /// unchanged and nothing is resolved or queried.
    /// </summary>
    internal static async Task<IResult> ResizeVmHardwareAsync(
        string vmRef,
        HttpContext context,
        HardwareResizeRequest request,
        IOptions<AgentOptions> configured,
        LicenseStatusService license,
        AgentRepository repo,
        VmOperationsQueryService queries,
        ProtectedPayloadStore payloadStore,
        ProvisioningQueue queue,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        var licenseGate = RequireForMutation(configured.Value, license, "provision");
        if (licenseGate is not null)
        {
            return licenseGate;
        }
        return await QueueHardwareResizeAsync(vmRef, context, request, configured, repo, queries, payloadStore, queue, loggerFactory, cancellationToken);
    }

    /// <summary>
    /// The resize work of POST /api/v1/vms/{vmRef}/hardware/resize behind its licence gate: checks
    /// the request and a fresh preview against the host, then queues the hardware-resize task.
    /// </summary>
    internal static async Task<IResult> QueueHardwareResizeAsync(
        string vmRef,
        HttpContext context,
        HardwareResizeRequest request,
        IOptions<AgentOptions> configured,
        AgentRepository repo,
        VmOperationsQueryService queries,
        ProtectedPayloadStore payloadStore,
        ProvisioningQueue queue,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        // The VM is resolved again here rather than taken from the caller, so this method can be
        // called on its own behind any gate.
        var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
        if (vm is null)
        {
            return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist.", retryable: false));
        }

        var validationErrors = ValidateResizeRequest(request, vm);
        if (validationErrors.Count > 0)
        {
            return RequestInvalid(validationErrors);
        }

        // The preview is rebuilt from live hardware at queue time instead of trusting an earlier
        // precheck call, so a VM changed since then is judged by its current state.
        HardwareResizePreview preview;
        try
        {
            var hardware = await queries.GetHardwareAsync(vm.Name, cancellationToken);
            preview = CreateHardwareResizePreview(vm, request, hardware);
        }
        catch (Exception exception)
        {
            // This path logs its own message but returns the same HARDWARE_PRECHECK_UNAVAILABLE
            // code as the read-only precheck, so callers see one error for both.
            loggerFactory.CreateLogger("ZenriZa.HyperV.Agent.Hardware")
                .LogWarning(exception, "Unable to execute hardware resize precheck for VM {VmName}.", vm.Name);
            return Results.Json(CoreError("HARDWARE_PRECHECK_UNAVAILABLE", "Hardware resize precheck is temporarily unavailable.", retryable: true), statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        // The 409 body lists only the failed checks, each marked not retryable, and nothing is
        // queued.
        if (!preview.CanProceed)
        {
            return Results.Conflict(new
            {
                error = new
                {
                    code = "HARDWARE_PRECHECK_FAILED",
                    message = "The hardware resize precheck did not pass.",
                    retryable = false,
                    checks = preview.Checks.Where(x => !x.Passed)
                }
            });
        }

        // The task payload records both the targets and the current CPU and memory taken from the
        // fresh preview. The executing task therefore receives the hardware as it was when the
        // resize was accepted, along with the caller's confirmation id, shutdown timeout and
        // power-restore choice.
        return await CreateManagementTaskForVmAsync(
            vm,
            "hardware-resize",
            new
            {
                confirm_vm_id = request.ConfirmVmId,
                cpu = preview.TargetCpu,
                memory_mb = preview.TargetMemoryMb,
                current_cpu = preview.CurrentCpu,
                current_memory_mb = preview.CurrentMemoryMb,
                shutdown_timeout_seconds = request.ShutdownTimeoutSeconds,
                restore_power_state = request.RestorePreviousPowerState
            },
            context,
            repo,
            payloadStore,
            queue,
            configured.Value,
            cancellationToken,
            "queued_hardware_resize",
            null,
            1);
    }

    /// <summary>
    /// Any failure to read network statistics becomes a 502 problem whose detail is the exception's
    /// own message. Unlike the hardware and metrics handlers, nothing is logged here.
    /// </summary>
    internal static async Task<IResult> GetVmTrafficAsync(string vmRef, AgentRepository repo, VmOperationsQueryService queries, CancellationToken cancellationToken)
    {
        var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
        if (vm is null)
        {
            return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist.", retryable: false));
        }

        try
        {
            var data = await queries.GetTrafficAsync(vm.Name, cancellationToken);
            return Results.Ok(data);
        }
        catch (Exception exception)
        {
            return Results.Problem(exception.Message, statusCode: StatusCodes.Status502BadGateway, title: "Unable to read Hyper-V network statistics.");
        }
    }

    /// <summary>
    /// Reads the bandwidth settings for the single external NIC's adapter. Only
    /// ProvisioningException is mapped, to a 502 problem titled with its code; any other exception
    /// propagates to the host.
    /// </summary>
    internal static async Task<IResult> GetVmBandwidthAsync(string vmRef, AgentRepository repo, BandwidthControlService bandwidth, CancellationToken cancellationToken)
    {
        var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
        if (vm is null)
        {
            return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist.", retryable: false));
        }

        // Several stored external NICs are a conflict, as on the other endpoints; none gives the 409
        // below.
        var externalNics = (await repo.GetVmNicsAsync(vm.Id, cancellationToken)).Where(x =>
            x.NetworkRole.Equals("external", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (externalNics.Length > 1)
        {
            return Results.Conflict(CoreError("EXTERNAL_NIC_CONFIGURATION_INVALID", "Exactly one persisted external NIC is required.", retryable: false));
        }
        // After the length check at most one NIC remains, so SingleOrDefault returns it or null
        // and cannot throw.
        var externalNic = externalNics.SingleOrDefault();
        if (externalNic is null)
        {
            return Results.Conflict(CoreError("EXTERNAL_NIC_NOT_FOUND", "The VM has no persisted external NIC.", retryable: false));
        }

        try
        {
            return Results.Ok(await bandwidth.GetAsync(vm.Name, externalNic.AdapterName, cancellationToken));
        }
        catch (ProvisioningException ex)
        {
            return Results.Problem(ex.Message, statusCode: StatusCodes.Status502BadGateway, title: ex.Code, type: null, extensions: null);
        }
    }

    /// <summary>
    /// When no policy is stored, the handler answers 200 with "not_configured" before looking at
    /// NICs or Hyper-V, so that answer never depends on the NIC count. Only that branch includes
    /// the configured field.
    /// </summary>
    internal static async Task<IResult> GetVmSecurityPolicyAsync(
        string vmRef,
        AgentRepository repo,
        SecurityPolicyService securityPolicy,
        CancellationToken cancellationToken)
    {
        var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
        if (vm is null)
        {
            return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist.", retryable: false));
        }

        var stored = await repo.GetSecurityPolicyAsync(vm.Id, cancellationToken);
        if (stored is null)
        {
            return Results.Ok(new
            {
                vm_ref = VmDisplayId(vm),
                vm_id = vm.Id,
                attachment_status = "not_configured",
                configured = false,
                desired = (object?)null,
                actual = (object?)null
            });
        }

        var externalNics = (await repo.GetVmNicsAsync(vm.Id, cancellationToken))
            .Where(x => x.NetworkRole.Equals("external", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Zero or several stored external NICs both give the same 409, since the policy inspection
        // needs exactly one adapter name.
        if (externalNics.Length != 1)
        {
            return Results.Conflict(CoreError("EXTERNAL_NIC_CONFIGURATION_INVALID", "Exactly one persisted external NIC is required.", retryable: false));
        }

        try
        {
            var actual = await securityPolicy.InspectAsync(vm.Name, externalNics[0].AdapterName, cancellationToken);
            // "applied" requires the live managed ACL hash to match the stored one, ignoring case,
            // and no temporary deny to be present. Example: equal hashes with a temporary deny
            // still report "drifted".
            var attached = actual.ManagedAclHash.Equals(stored.ManagedAclHash, StringComparison.OrdinalIgnoreCase)
                && !actual.TemporaryDenyPresent;
            return Results.Ok(new
            {
                vm_ref = VmDisplayId(vm),
                vm_id = vm.Id,
                attachment_status = attached ? "applied" : "drifted",
                desired = SecurityPolicyValidator.ToDefinition(stored),
                policy_hash = stored.PolicyHash,
                managed_acl_hash = stored.ManagedAclHash,
                applied_rule_count = stored.AppliedRuleCount,
                last_task_id = stored.LastTaskId,
                applied_at = stored.AppliedAt,
                updated_at = stored.UpdatedAt,
                actual
            });
        }
        catch (ProvisioningException ex)
        {
            // A ProvisioningException keeps its own code and retryable flag but is always sent
            // with status 503; any other exception propagates.
            return Results.Json(CoreError(ex.Code, ex.Message, ex.Retryable), statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }

    /// <summary>
    /// The NIC count is checked before the stored lock is read, so a VM with no lock record but a
    /// bad NIC setup still gets 409. A missing lock record means desired false and status
    /// "not_configured", while configured and actual_enabled reflect the live adapter.
    /// </summary>
    internal static async Task<IResult> GetVmNetworkLockAsync(
        string vmRef,
        AgentRepository repo,
        NetworkLockService networkLockService,
        CancellationToken cancellationToken)
    {
        var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
        if (vm is null)
        {
            return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist.", retryable: false));
        }

        var externalNics = (await repo.GetVmNicsAsync(vm.Id, cancellationToken))
            .Where(x => x.NetworkRole.Equals("external", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (externalNics.Length != 1)
        {
            return Results.Conflict(CoreError("EXTERNAL_NIC_CONFIGURATION_INVALID", "Exactly one persisted external NIC is required.", retryable: false));
        }

        var stored = await repo.GetNetworkLockAsync(vm.Id, cancellationToken);
        try
        {
            var actual = await networkLockService.InspectAsync(vm.Name, externalNics[0].AdapterName, cancellationToken);
            var desired = stored?.Enabled ?? false;
            return Results.Ok(new
            {
                vm_ref = VmDisplayId(vm),
                vm_id = vm.Id,
                nic_role = "external",
                adapter_name = externalNics[0].AdapterName,
                enabled = desired,
                actual_enabled = actual.Enabled,
                configured = actual.Enabled,
                drift = actual.Verified == true && desired == actual.Enabled ? actual.Enabled ? "locked" : "unlocked" : "drifted",
                reason = stored?.Reason,
                status = stored?.Status ?? "not_configured",
                last_task_id = stored?.LastTaskId,
                last_error_code = stored?.LastErrorCode,
                last_error_message = stored?.LastErrorMessage,
                applied_at = stored?.AppliedAt,
                updated_at = stored?.UpdatedAt,
                system_rules = actual.SystemRules,
                synchronization_required = false,
                conflict = false,
                enforceable = true,
                supported = true
            });
        }
        catch (ProvisioningException ex)
        {
            return Results.Json(CoreError(ex.Code, ex.Message, ex.Retryable), statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }

    /// <summary>
    /// Live metrics need the external adapter name, so the handler first requires exactly one
    /// stored external NIC.
    /// </summary>
    internal static async Task<IResult> GetVmMetricsAsync(
        string vmRef,
        AgentRepository repo,
        VmOperationsQueryService queries,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
        if (vm is null)
        {
            return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist.", retryable: false));
        }

        var externalNics = (await repo.GetVmNicsAsync(vm.Id, cancellationToken))
            .Where(nic => nic.NetworkRole.Equals("external", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Unlike the other handlers, a wrong external NIC count here is a retryable 503 with a
        // logged warning that includes the count, rather than a 409.
        if (externalNics.Length != 1)
        {
            loggerFactory.CreateLogger("ZenriZa.HyperV.Agent.Metrics")
                .LogWarning(
                    "VM {VmName} has {ExternalNicCount} external NIC records; exactly one is required for metrics.",
                    vm.Name,
                    externalNics.Length);
            return Results.Json(CoreError("METRICS_NETWORK_CONFIGURATION_INVALID", "Exactly one external network adapter is required for metrics.", retryable: true), statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        try
        {
            var data = await queries.GetMetricsAsync(vm.Name, externalNics[0].AdapterName, cancellationToken);
            return Results.Ok(data);
        }
        catch (Exception exception)
        {
            loggerFactory.CreateLogger("ZenriZa.HyperV.Agent.Metrics")
                .LogWarning(exception, "Unable to read Hyper-V metrics for VM {VmName}.", vm.Name);
            return Results.Json(CoreError("METRICS_UNAVAILABLE", "Hyper-V metrics are temporarily unavailable.", retryable: true), statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }
}
