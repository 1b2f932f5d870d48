/*
 * Exposes the HTTP routes that preview, submit, reconcile and report disk add and resize
 * operations for a VM, and the service that decides whether such a change may go ahead. Each
 * submit route checks the license, resolves the VM, validates the request and its confirmation id,
 * and demands an idempotency key with a body hash. It then replays any earlier task or runs a
 * fresh preview, persists a task carrying the resulting plan, saves its envelope and enqueues it.
 * PreviewAsync gathers script inventory, the capacity snapshot, any pending reservation and a
 * free-space requirement, then hands them to the static BuildPlan. Reconcile runs synchronously
 * against the plan of a failed task.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Text.Json;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;
using ZenriZa.HyperV.Agent.Security;

namespace ZenriZa.HyperV.Agent.Services;

// ── Disk expansion API routes ──

public static class DiskExpansionEndpoints
{
    /// <summary>
    /// Registers four submit routes: add, add/preview, resize and resize/preview. The
    /// requireLicense delegate denies a request by returning a non-null result.
    /// </summary>
    public static void MapDiskExpansionEndpoints(
        this WebApplication app,
        Func<AgentOptions, LicenseStatusService, string, IResult?> requireLicense)
    {
        foreach (var operation in new[] { "add", "resize" })
        {
            // Yields "disk-add" or "disk-resize", which is both the task action and the value
            // BuildPlan tests to tell add from resize.
            string action = "disk-" + operation;
            // Preview routes skip idempotency, replay and task creation and return only the
            // preview.
            foreach (bool isPreview in new[] { true, false })
            {
                app.MapPost("/api/v1/vms/{vmRef}/disks/" + operation + (isPreview ? "/preview" : ""), async (string vmRef,
                    DiskExpansionRequest request, HttpContext context,
                    AgentRepository repo, DiskExpansionService service,
                    ProtectedPayloadStore payloads, ProvisioningQueue queue,
                    Microsoft.Extensions.Options.IOptions<AgentOptions> options,
                    LicenseStatusService license, ILoggerFactory loggers,
                    CancellationToken ct) =>
                {
                    // The license check for "provision" runs before any repository or script work.
                    var denied = requireLicense(options.Value, license, "provision"); if (denied is not null) return denied;
                    var vm = await repo.ResolveVmAsync(vmRef, ct);
                    if (vm is null) return Error(StatusCodes.Status404NotFound, "VM_NOT_FOUND", "The requested VM does not exist.");
                    var errors = new List<ValidationResult>();
                    // Passing true validates every property, not only the required ones; all
                    // messages are joined into a single 400.
                    if (!Validator.TryValidateObject(request, new ValidationContext(request), errors, true))
                        return Error(StatusCodes.Status400BadRequest, "REQUEST_INVALID", string.Join("; ", errors.Select(x => x.ErrorMessage)));
                    // The confirmation may name the VM by id, order id or name,
                    // case-insensitively. It guards against acting on a VM other than the one the
                    // caller meant.
                    if (!string.Equals(request.ConfirmVmId, vm.Id, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(request.ConfirmVmId, vm.OrderId, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(request.ConfirmVmId, vm.Name, StringComparison.OrdinalIgnoreCase))
                        return Error(StatusCodes.Status400BadRequest, "CONFIRM_VM_MISMATCH", "confirmVmId must match the VM.");
                    string key = context.Request.Headers["Idempotency-Key"].ToString();
                    string? hash = context.Items["ZenriZa.BodySha256"] as string;
                    // Submits need a key of 8 to 160 characters and a body hash that some earlier
                    // step stored in HttpContext.Items; preview routes ignore both.
                    if (!isPreview && (key.Length < 8 || key.Length > 160 || string.IsNullOrEmpty(hash)))
                        return Error(StatusCodes.Status400BadRequest, "IDEMPOTENCY_KEY_REQUIRED", "A stable Idempotency-Key and authenticated body hash are required.");
                    SubmissionResult replayed = default!;
                    try
                    {
                        if (!isPreview)
                        {
                            // Replay is checked before the preview, so a repeated submit returns
                            // the original task without running inventory again.
                            replayed = await repo.TryReplayTaskAsync(vm.Id, action, key, hash!, ct);
                            if (replayed is not null) return Accepted(replayed);
                        }
                        // Submits also run the preview. The plan is null whenever any check
                        // failed.
                        var (preview, plan) = await service.PreviewAsync(vm, request, action, ct);
                        if (isPreview) return Results.Ok(preview);
                        // The 409 lists only the failed checks, so the caller sees exactly what
                        // blocked the change.
                        if (!preview.CanProceed || plan is null)
                            return Results.Json(new
                            {
                                error = "DISK_PRECHECK_FAILED",
                                message = "Disk expansion precheck failed.",
                                retryable = false,
                                checks = preview.Checks.Where(x => !x.Passed)
                            }, statusCode: StatusCodes.Status409Conflict);
                        // The plan is stored with the task, which is created with status
                        // "queued_disk_expansion" and an attempt value of 1. A concurrent request
                        // with the same key comes back as a replay or a hash conflict instead.
                        var submitted = await repo.CreateManagementTaskOrReplayAsync(
                            vm.Id, action, key, hash!, 1, ct, "queued_disk_expansion", plan);
                        // Accepted turns a hash conflict into a 409 IDEMPOTENCY_BODY_MISMATCH.
                        if (submitted.Replayed || submitted.HashConflict) return Accepted(submitted);
                        try
                        {
                            // The envelope is saved under the task id before the task is enqueued,
                            // so the queued id always has a payload to load.
                            await payloads.SaveAsync(submitted.Task.Id, JsonSerializer.Serialize(
                                service.Envelope(vm, action, plan),
                                new JsonSerializerOptions(JsonSerializerDefaults.Web)), ct);
                            await queue.EnqueueAsync(submitted.Task.Id, ct);
                        }
                        catch
                        {
                            // CancellationToken.None lets the failure be recorded even when the
                            // request was cancelled mid-way.
                            await repo.FailAsync(submitted.Task.Id, "DISK_PAYLOAD_PERSIST_FAILED",
                                "Task payload failed; capacity remains reserved for verification via /disks/expansion-status.",
                                CancellationToken.None);
                            return Error(StatusCodes.Status500InternalServerError, "DISK_PAYLOAD_PERSIST_FAILED",
                                "Task could not be queued; inspect expansion-status before retrying.");
                        }
                        return Accepted(submitted);
                    }
                    catch (AgentConflictException e) { return Error(StatusCodes.Status409Conflict, e.Code, e.Message); }
                    catch (Exception e)
                    {
                        loggers.CreateLogger("DiskExpansion").LogWarning(e, "Disk expansion precheck failed for VM {VmId}", vm.Id);
                        return Error(StatusCodes.Status503ServiceUnavailable, "DISK_PRECHECK_UNAVAILABLE", "Disk inventory or capacity could not be verified.");
                    }
                });
            }
        }

        // Reconcile runs the script inline within the request instead of queueing it.
        app.MapPost("/api/v1/vms/{vmRef}/disks/reconcile", async (string vmRef,
            DiskReconcileRequest request, HttpContext context, AgentRepository repo,
            DiskExpansionService service, Microsoft.Extensions.Options.IOptions<AgentOptions> options,
            LicenseStatusService license, CancellationToken ct) =>
        {
            var denied = requireLicense(options.Value, license, "provision"); if (denied is not null) return denied;
            var vm = await repo.ResolveVmAsync(vmRef, ct);
            if (vm is null) return Error(StatusCodes.Status404NotFound, "VM_NOT_FOUND", "The requested VM does not exist.");
            // && binds tighter than ||, so the request is rejected when no confirmation matches or
            // when TaskId is not a GUID.
            if (!string.Equals(request.ConfirmVmId, vm.Id, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(request.ConfirmVmId, vm.OrderId, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(request.ConfirmVmId, vm.Name, StringComparison.OrdinalIgnoreCase)
                || !Guid.TryParse(request.TaskId, out _))
                return Error(StatusCodes.Status400BadRequest, "REQUEST_INVALID", "confirmVmId and the failed disk taskId are required.");
            string key = context.Request.Headers["Idempotency-Key"].ToString();
            string? hash = context.Items["ZenriZa.BodySha256"] as string;
            // Unlike the submit routes, reconcile never skips the key and hash requirement.
            if (key.Length is < 8 or > 160 || string.IsNullOrEmpty(hash))
                return Error(StatusCodes.Status400BadRequest, "IDEMPOTENCY_KEY_REQUIRED", "An authenticated body and Idempotency-Key are required.");
            SubmissionResult? task = null;
            try
            {
                var replayed = await repo.TryReplayTaskAsync(vm.Id, "disk-reconcile", key, hash!, ct);
                if (replayed is not null) return Accepted(replayed);
                // The failed plan is fetched before any task exists. If it throws, task is still
                // null, so the catch returns a 409 without failing anything.
                var plan = await repo.GetFailedDiskPlanAsync(vm.Id, request.TaskId, ct);
                task = await repo.CreateManagementTaskOrReplayAsync(
                    vm.Id, "disk-reconcile", key, hash!, 1, ct, "queued", null);
                if (task.Replayed || task.HashConflict) return Accepted(task);
                // The attempt is recorded before the script runs, so a failure below applies to a
                // task that is already in progress.
                await repo.BeginAttemptAsync(task.Task.Id, ct);
                var result = await service.ReconcileAsync(vm, plan, ct);
                // The script's Details are round-tripped to JSON and their "applied" flag is read.
                // False means the disk was left unchanged and the reservation is released. A
                // missing property throws and lands in the catch.
                bool unchanged = !JsonSerializer.SerializeToElement(
                    result.Details, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                    .GetProperty("applied").GetBoolean();
                // The original failed task is completed with the reconcile result, linked to the
                // new task id and the unchanged flag.
                await repo.CompleteDiskExpansionAsync(
                    request.TaskId, result, JsonSerializer.Serialize(result,
                    new JsonSerializerOptions(JsonSerializerDefaults.Web)), ct,
                    task.Task.Id, unchanged);
                return Results.Ok(new
                {
                    taskId = task.Task.Id,
                    originalTaskId = request.TaskId,
                    status = "succeeded",
                    outcome = unchanged ? "unchanged_reservation_released" :
                        "applied_capacity_committed",
                    retryable = false
                });
            }
            catch (Exception e)
            {
                // Only a task created by this request is failed; a replayed task belongs to an
                // earlier call.
                if (task is not null && !task.Replayed)
                    await repo.FailAsync(task.Task.Id, "DISK_RECONCILIATION_REQUIRED",
                        "Actual disk state could not be reconciled safely; original capacity remains reserved.",
                        CancellationToken.None);
                return Error(StatusCodes.Status409Conflict,
                    e is AgentConflictException conflict ? conflict.Code : "DISK_RECONCILIATION_REQUIRED",
                    e is AgentConflictException ? e.Message :
                    "Actual disk state is neither the verified original nor complete target state. Inspect expansion-status and disks; capacity remains reserved.");
            }
        });

        // The status route performs no license check and reports any pending reservation under the
        // VM's order id.
        app.MapGet("/api/v1/vms/{vmRef}/disks/expansion-status", async (string vmRef,
            AgentRepository repo, CancellationToken ct) =>
        {
            var vm = await repo.ResolveVmAsync(vmRef, ct);
            return vm is null ? Error(StatusCodes.Status404NotFound, "VM_NOT_FOUND", "The requested VM does not exist.")
                : Results.Ok(new
                {
                    vmId = vm.OrderId,
                    pending = await repo.GetPendingDiskExpansionAsync(vm.Id, ct)
                });
        });
    }

    /// <summary>
    /// Every error body carries retryable false.
    /// </summary>
    private static IResult Error(int status, string code, string message)
        => Results.Json(new { error = code, message, retryable = false }, statusCode: status);
    /// <summary>
    /// A hash conflict becomes a 409; otherwise a 202 points to the task's status URL.
    /// </summary>
    private static IResult Accepted(SubmissionResult result) => result.HashConflict
        ? Error(StatusCodes.Status409Conflict, "IDEMPOTENCY_BODY_MISMATCH", "The idempotency key was already used with a different request body.")
        : Results.Json(new
        {
            taskId = result.Task.Id,
            vmId = result.Vm.OrderId,
            agentVmId = result.Vm.Id,
            status = result.Task.Status,
            replayed = result.Replayed,
            statusUrl = "/api/v1/tasks/" + result.Task.Id
        }, statusCode: StatusCodes.Status202Accepted);
}

// ── Disk expansion service ──

public sealed class DiskExpansionService
{
    /// <summary>
    /// Case-insensitive names let script output map onto the records whatever its property casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    { PropertyNameCaseInsensitive = true };
    private const long GiB = 1024L * 1024 * 1024;
    private PowerShellManagementExecutor executor;
    private AgentRepository repository;
    private StorageCapacityService capacity;
    private Microsoft.Extensions.Options.IOptions<AgentOptions> configured;

    public DiskExpansionService(PowerShellManagementExecutor executor, AgentRepository repository, StorageCapacityService capacity, Microsoft.Extensions.Options.IOptions<AgentOptions> configured)
    { this.executor = executor; this.repository = repository; this.capacity = capacity; this.configured = configured; }

    /// <summary>
    /// Sends the failed plan with action "disk-reconcile-inventory"; the progress callback does
    /// nothing.
    /// </summary>
    public Task<ManagementResult> ReconcileAsync(VmRecord vm,
        DiskExpansionPlan plan, CancellationToken ct)
        => executor.RunAsync(JsonSerializer.Serialize(
            Envelope(vm, "disk-reconcile-inventory", plan), JsonOptions), _ => Task.CompletedTask, ct);

    /// <summary>
    /// Builds the script envelope with no NICs, the serialized parameters and the VM's
    /// storage-profile paths. It throws when the profile is not configured.
    /// </summary>
    public ManagementTaskEnvelope Envelope(VmRecord vm, string action, object parameters)
    {
        var options = configured.Value;
        var profile = options.FindStorageProfile(vm.StorageProfileId)
            ?? throw new InvalidOperationException("Storage profile is not configured.");
        return new ManagementTaskEnvelope(action, vm, Array.Empty<VmNicRecord>(),
            Array.Empty<ProvisionNicRuntime>(), JsonSerializer.Serialize(parameters, JsonOptions),
            new ManagementRuntime(options.StateRoot, profile.InstanceRoot, profile.SystemVhdRoot,
                profile.DataVhdRoot, profile.ImageRoot, options.BackupRoot,
                options.PowerShellModulePath, options.ManagementScriptPath,
                options.GuestReadyTimeoutMinutes, 1));
    }

    public async Task<(DiskExpansionPreview, DiskExpansionPlan?)> PreviewAsync(VmRecord vm,
        DiskExpansionRequest request, string action, CancellationToken cancellationToken)
    {
        // Inventory needs no parameters, so an empty object is serialized.
        var envelope = Envelope(vm, "disk-inventory", new { });
        ManagementResult result = await executor.RunAsync(
            JsonSerializer.Serialize(envelope, JsonOptions), _ => Task.CompletedTask, cancellationToken);
        // Details are re-serialized and deserialized to turn the loosely typed result into
        // DiskExpansionInventory; a null result throws.
        var inventory = JsonSerializer.Deserialize<DiskExpansionInventory>(
            JsonSerializer.Serialize(result.Details, JsonOptions), JsonOptions)
            ?? throw new InvalidDataException("Invalid disk inventory.");
        var snapshot = await capacity.GetProfileAsync(vm.StorageProfileId, cancellationToken);
        var pending = await repository.GetPendingDiskExpansionAsync(vm.Id, cancellationToken) is not null;
        // The null-forgiving operator relies on Envelope having already thrown for a missing
        // profile.
        var profile = configured.Value.FindStorageProfile(vm.StorageProfileId)!;
        // Free space is measured on the volume holding the VHD root for the requested role.
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(
            request.Role == "system" ? profile.SystemVhdRoot : profile.DataVhdRoot))!);
        // Required bytes are the larger of a fixed GB floor and a percentage of the drive, plus
        // headroom of at least 1 GiB, plus the full requested size. Example: floor 50 GiB, 10% of
        // a 1000 GiB drive (100 GiB), headroom 0 raised to 1 GiB, 200 GiB target gives 301 GiB.
        // The checked sum throws OverflowException on overflow.
        long required = checked(Math.Max(
            profile.Capacity.MinimumPhysicalFreeGB * GiB,
            unchecked(drive.TotalSize * profile.Capacity.MinimumPhysicalFreePercent) / 100L) +
            Math.Max(1, profile.Capacity.ProvisioningHeadroomGB) * GiB + request.SizeGb * GiB);
        return BuildPlan(vm, request, action, inventory, snapshot, pending, required, drive.AvailableFreeSpace,
            profile.DataVhdRoot, configured.Value.MaxDataDisks);
    }

    /// <summary>
    /// Pure and static: every input is passed in, so the checks can be evaluated without scripts or
    /// disk access. maxDataDisks is clamped to 0..16 wherever it is used.
    /// </summary>
    public static (DiskExpansionPreview, DiskExpansionPlan?) BuildPlan(VmRecord vm,
        DiskExpansionRequest request, string action, DiskExpansionInventory inventory,
        StorageCapacitySnapshot capacity, bool pending, long requiredFreeBytes, long freeBytes,
        string dataRoot, int maxDataDisks = 16)
    {
        bool add = action == "disk-add";
        // Matches on both role and index. For add the match is ignored, because current is forced
        // to zero.
        var existing = inventory.Disks.FirstOrDefault(x => x.Role == request.Role && x.DiskIndex == request.DiskIndex);
        long current = add ? 0 : existing?.SizeBytes ?? 0;
        long target = checked(request.SizeGb * GiB);
        // Growth is never negative; a shrink request yields zero and fails the growth check.
        long growth = Math.Max(0, target - current);
        // Bytes the disk already occupies are credited back. Example: resizing 150 GiB to 200 GiB
        // with 301 GiB required leaves 151 GiB.
        requiredFreeBytes = Math.Max(0, requiredFreeBytes - current);
        // Usage and quota come from the role's side of the snapshot; the quota may be absent.
        long used = request.Role == "system" ? capacity.SystemDisk.AllocatedBytes : capacity.DataDisk.AllocatedBytes;
        long? quota = request.Role == "system" ? capacity.SystemDiskQuotaBytes : capacity.DataDiskQuotaBytes;
        var checks = new List<DiskExpansionCheck>();
        // Only Off or Running VMs pass; any other reported state blocks the change.
        checks.Add(new("VM_POWER_STATE_UNSUPPORTED", inventory.PowerState is "Off" or "Running", "Running VMs are gracefully shut down before disk changes. After verification the VM is started, including an initially Off VM. No forced power-off; shutdown timeout is 180 seconds, start timeout is 120 seconds."));
        // Every script-reported blocker becomes part of one failed check.
        checks.Add(new("DISK_INVENTORY_SAFE", inventory.Blockers.Count == 0, string.Join("; ", inventory.Blockers)));
        checks.Add(new("DISK_RECONCILIATION_REQUIRED", !pending, "A previous disk operation has reserved capacity; inspect its task and physical disks before further changes."));
        // Add is allowed only for data disks while the data-disk count stays below the clamped
        // maximum. Resize requires an existing disk at the requested index.
        checks.Add(new("DISK_TARGET_INVALID", add ? request.Role == "data"
            && inventory.Disks.Count(x => x.Role == "data") < Math.Clamp(maxDataDisks, 0, 16) :
            existing is not null, $"Add supports data disks only (configured maximum {Math.Clamp(maxDataDisks, 0, 16)}); resize must identify an existing disk."));
        // Example: a current size of 100 GiB with a 100 GiB target gives zero growth and fails.
        checks.Add(new("DISK_GROWTH_REQUIRED", growth > 0 && target > current, "Target capacity must be larger than current VHDX capacity; shrink is unsupported."));
        // The check passes when enforcement is off or no quota is set; otherwise allocated bytes
        // plus growth must fit within the quota.
        checks.Add(new("STORAGE_QUOTA_EXCEEDED", !capacity.EnforcementEnabled || !quota.HasValue || used + growth <= quota, "Requested growth exceeds the storage profile logical quota."));
        checks.Add(new("STORAGE_PHYSICAL_SPACE_INSUFFICIENT", freeBytes >= requiredFreeBytes, "Physical free space must cover growth and configured safety reserve."));
        // A new data disk takes the index equal to the current data-disk count.
        int effectiveIndex = add ? inventory.Disks.Count(x => x.Role == "data") : request.DiskIndex;
        bool canProceed = checks.All(x => x.Passed);
        var preview = new DiskExpansionPreview(vm.OrderId, action, request.Role, effectiveIndex,
            current, target, growth, canProceed,
            "VHDX capacity only. Initialize a new disk or extend guest partitions/filesystems separately; no guest formatting is performed.",
            checks, inventory.ObservedAt);
        // The with-expression stamps the power handling and the 180 and 120 second timeouts that
        // the power-state check text describes.
        preview = (preview with
        {
            PowerAction = "graceful_shutdown_expand_start",
            ShutdownTimeoutSeconds = 180,
            StartTimeoutSeconds = 120
        });
        // An added disk gets a random file name under dataRoot and the VM's order id. Resize
        // reuses the existing path, or an empty string when no disk matched, which also fails the
        // target check.
        string path = add ? Path.Combine(dataRoot, vm.OrderId, "expanded-" + Guid.NewGuid().ToString("N") + ".vhdx")
            : existing?.Path ?? "";
        // A plan is produced only when every check passed. It carries the full disk inventory and
        // the adjusted free-space requirement for the executing script.
        var plan = canProceed ? new DiskExpansionPlan(action, request.Role, effectiveIndex, target, growth,
            path, inventory.HyperVVmId, inventory.Disks, requiredFreeBytes, Math.Clamp(maxDataDisks, 0, 16), true) : null;
        return (preview, plan);
    }
}
