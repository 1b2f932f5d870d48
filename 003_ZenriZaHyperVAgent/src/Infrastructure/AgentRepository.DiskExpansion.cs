/*
 * Keeps disk-expansion bookkeeping in SQLite. ReserveDiskExpansionAsync runs inside the caller's
 * connection and transaction. It checks the plan and per-VM limits, rewrites the VM's allocation
 * row, inserts a 'reserved' reservation row holding only the size increment, and then checks
 * physical free space and profile quotas. CompleteDiskExpansionAsync takes a verified worker
 * result and, in one transaction, moves that reservation to 'committed_to_allocation' and rewrites
 * the allocation, per-disk rows, VM and task. The remaining public methods read reservations for
 * status display, for reconciliation of failed tasks and for idempotent task replay.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZenriZa.HyperV.Agent.Contracts;

namespace ZenriZa.HyperV.Agent.Infrastructure;

public sealed partial class AgentRepository
{
    /// <summary>
    /// Null, empty or whitespace text yields null. Any other text goes to DateTimeOffset.Parse,
    /// which throws on malformed values instead of returning null.
    /// </summary>
    private static DateTimeOffset? GetNullableDateTimeOffset(SqliteDataReader reader, string name)
    {
        var text = GetNullable(reader, name);
        return string.IsNullOrWhiteSpace(text) ? null : DateTimeOffset.Parse(text);
    }

    /// <summary>
    /// Binds one parameter per VM column, so the SQL using it must name exactly these placeholders.
    /// Timestamps are stored as round-trip "O" strings so that parsing restores the offset.
    /// </summary>
    private static void AddVmParameters(SqliteCommand command, VmRecord vm)
    {
        command.Parameters.AddWithValue("$id", vm.Id);
        command.Parameters.AddWithValue("$orderId", vm.OrderId);
        command.Parameters.AddWithValue("$customerId", vm.CustomerId);
        command.Parameters.AddWithValue("$name", vm.Name);
        command.Parameters.AddWithValue("$planCode", vm.PlanCode);
        command.Parameters.AddWithValue("$imageCode", vm.ImageCode);
        command.Parameters.AddWithValue("$storageProfileId", vm.StorageProfileId);
        command.Parameters.AddWithValue("$guestOs", vm.GuestOs);
        command.Parameters.AddWithValue("$adminUsername", vm.AdminUsername);
        command.Parameters.AddWithValue("$provisioningMode", vm.ProvisioningMode);
        command.Parameters.AddWithValue("$cpu", vm.Cpu);
        command.Parameters.AddWithValue("$memoryMb", vm.MemoryMb);
        command.Parameters.AddWithValue("$diskGb", vm.DiskGb);
        command.Parameters.AddWithValue("$networkId", vm.NetworkId);
        command.Parameters.AddWithValue("$ipAddress", vm.IpAddress);
        command.Parameters.AddWithValue("$remoteProtocol", vm.RemoteProtocol);
        command.Parameters.AddWithValue("$remotePort", vm.RemotePort);
        // The CIDR list is stored as JSON array text in a single column.
        command.Parameters.AddWithValue("$remoteAllowedSourceCidrsJson", JsonSerializer.Serialize(vm.RemoteAllowedSourceCidrs));
        command.Parameters.AddWithValue("$state", vm.State);
        command.Parameters.AddWithValue("$createdAt", vm.CreatedAt.ToString("O"));
        command.Parameters.AddWithValue("$updatedAt", vm.UpdatedAt.ToString("O"));
    }

    /// <summary>
    /// Task counterpart of AddVmParameters, with the same "O" timestamp format.
    /// </summary>
    private static void AddTaskParameters(SqliteCommand command, TaskRecord task)
    {
        command.Parameters.AddWithValue("$id", task.Id);
        command.Parameters.AddWithValue("$vmId", task.VmId);
        command.Parameters.AddWithValue("$action", task.Action);
        command.Parameters.AddWithValue("$status", task.Status);
        command.Parameters.AddWithValue("$stage", task.Stage);
        command.Parameters.AddWithValue("$progress", task.Progress);
        command.Parameters.AddWithValue("$attempt", task.Attempt);
        command.Parameters.AddWithValue("$maxAttempts", task.MaxAttempts);
        command.Parameters.AddWithValue("$idempotencyKey", task.IdempotencyKey);
        command.Parameters.AddWithValue("$requestHash", task.RequestHash);
        command.Parameters.AddWithValue("$createdAt", task.CreatedAt.ToString("O"));
        command.Parameters.AddWithValue("$updatedAt", task.UpdatedAt.ToString("O"));
    }
        /// <summary>
        /// Returns the stored plan only when the reservation is still 'reserved' and its task has
        /// status 'failed'. Anything else, such as a succeeded task or a committed reservation,
        /// produces the conflict exception below.
        /// </summary>
        public async Task<DiskExpansionPlan> GetFailedDiskPlanAsync(string vmId, string taskId, CancellationToken ct)
    {
await using var c=await OpenAsync(ct);var cmd=c.CreateCommand();
cmd.CommandText="SELECT r.plan_json FROM disk_expansion_reservations r JOIN tasks t ON t.id=r.task_id WHERE r.vm_id=$vm AND r.task_id=$task AND r.state='reserved' AND t.status='failed'";
cmd.Parameters.AddWithValue("$vm",vmId);cmd.Parameters.AddWithValue("$task",taskId);
// A missing row or a NULL column fails the string pattern and falls through to the throw. Web
// defaults match the options used when ReserveDiskExpansionAsync wrote plan_json.
return await cmd.ExecuteScalarAsync(ct) is string json ? JsonSerializer.Deserialize<DiskExpansionPlan>(json,new JsonSerializerOptions(JsonSerializerDefaults.Web))! :
throw new AgentConflictException("DISK_RECONCILIATION_UNAVAILABLE","Only a failed disk task with retained capacity can be reconciled.");
    }

    /// <summary>
    /// A null result means the key is unused and the caller may create a new task. The returned
    /// result marks a replay, and its last flag is true when the stored request hash differs from
    /// the new one, compared case-insensitively.
    /// </summary>
    public async Task<SubmissionResult?> TryReplayTaskAsync(string vmId, string action,string key,string hash,CancellationToken cancellationToken)
    {
await using var connection=await OpenAsync(cancellationToken);
await using var transaction=(SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
var existingTask=await GetTaskByIdempotencyAsync(connection,transaction,key,cancellationToken);
if(existingTask is null)return null;
// One key is bound to one VM and action pair, so reusing it elsewhere is a conflict rather than a
// replay.
if(existingTask.VmId!=vmId||existingTask.Action!=action)throw new AgentConflictException("IDEMPOTENCY_SCOPE_MISMATCH","The idempotency key belongs to another VM or action.");
// A task whose VM row is gone is treated as corrupt data, not as a conflict.
var vm=await GetVmAsync(connection,transaction,vmId,cancellationToken)??throw new InvalidDataException("Task VM missing.");
return new(existingTask,vm,true,!string.Equals(existingTask.RequestHash,hash,StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reports the VM's reserved expansion together with its task status and error, or returns
    /// null. LIMIT 1 relies on ReserveDiskExpansionAsync refusing a second reservation for the same
    /// VM.
    /// </summary>
    public async Task<object?> GetPendingDiskExpansionAsync(string vmId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        var command = connection.CreateCommand();
        command.CommandText = "SELECT r.task_id,r.system_bytes,r.data_bytes,r.plan_json,t.status,t.error_code,t.error_message FROM disk_expansion_reservations r JOIN tasks t ON t.id=r.task_id WHERE r.vm_id=$vm AND r.state='reserved' LIMIT 1";
        command.Parameters.AddWithValue("$vm", vmId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken)) return null;
        return new
        {
            taskId = reader.GetString(0),
            systemBytes = reader.GetInt64(1),
            dataBytes = reader.GetInt64(2),
            plan = JsonSerializer.Deserialize<JsonElement>(reader.GetString(3))!,
            taskStatus = reader.GetString(4),
            errorCode = reader.IsDBNull(5) ? null : reader.GetString(5),
            errorMessage = reader.IsDBNull(6) ? null : reader.GetString(6),
            operatorAction = "Capacity remains reserved after failure or interruption. Shut down the VM, inspect this task and targetPath, then POST /api/v1/vms/{vmRef}/disks/reconcile with confirmVmId and taskId. It only reads Hyper-V: complete target state commits capacity; unchanged original state with no new artifact releases the reservation. Partial state requires operator inspection. Never shrink an expanded disk or delete an unverified artifact."
        };
    }

    /// <summary>
    /// The writes here share the caller's transaction, so a throw after the UPDATE or INSERT leaves
    /// them to the caller to roll back. The checks run cheapest first: plan shape, data disk count,
    /// profile, per-VM state, physical space, then quota.
    /// </summary>
    private async Task ReserveDiskExpansionAsync(SqliteConnection connection, SqliteTransaction transaction, TaskRecord task, VmRecord vm, DiskExpansionPlan plan, CancellationToken cancellationToken)
    {
        if (task.Action != plan.Action || plan.Action is not ("disk-add" or "disk-resize") || plan.AdditionalBytes <= 0)
            throw new AgentConflictException("DISK_PLAN_INVALID", "Invalid disk expansion plan.");
        // ExpectedDisks describes the layout before expansion. With MaxDataDisks = 20 the limit
        // clamps to 16. A negative setting clamps to 0, which blocks every disk-add.
        if (plan.Action == "disk-add" && plan.ExpectedDisks.Count(x => x.Role == "data") >= Math.Clamp(options.MaxDataDisks, 0, 16))
            throw new AgentConflictException("DATA_DISK_LIMIT_EXCEEDED", "The configured maximum data disk count has been reached.");
        var profile=options.FindStorageProfile(vm.StorageProfileId)??throw new AgentConflictException("STORAGE_PROFILE_UNAVAILABLE","Storage profile unavailable.");
        var active=connection.CreateCommand();active.Transaction=transaction;
        active.CommandText="SELECT COUNT(*) FROM disk_expansion_reservations WHERE vm_id=$vm AND state='reserved'";
        active.Parameters.AddWithValue("$vm",vm.Id);
        // Only one outstanding reservation per VM is allowed, so an unreconciled failure blocks
        // later expansions.
        if(Convert.ToInt64(await active.ExecuteScalarAsync(cancellationToken))!=0)throw new AgentConflictException("DISK_RECONCILIATION_REQUIRED","A previous disk expansion still has reserved capacity. Inspect /disks/expansion-status before proceeding.");
        var current=connection.CreateCommand();current.Transaction=transaction;
        current.CommandText="SELECT COUNT(*) FROM storage_allocations WHERE vm_id=$vm AND state='committed'";current.Parameters.AddWithValue("$vm",vm.Id);
        // Exactly one committed allocation row must exist. Zero rows would make the UPDATE below a
        // no-op, and extra rows would all be overwritten.
        if(Convert.ToInt64(await current.ExecuteScalarAsync(cancellationToken))!=1)throw new AgentConflictException("STORAGE_ALLOCATION_UNAVAILABLE","A committed VM storage allocation is required.");
        var accounting=connection.CreateCommand();accounting.Transaction=transaction;
        // Resyncs the committed allocation to the plan's pre-expansion layout. Single throws
        // unless exactly one system disk is listed.
        accounting.CommandText="UPDATE storage_allocations SET system_bytes=$sys,data_bytes=$data WHERE vm_id=$vm";
        accounting.Parameters.AddWithValue("$sys",plan.ExpectedDisks.Single(x=>x.Role=="system").SizeBytes);
        accounting.Parameters.AddWithValue("$data",plan.ExpectedDisks.Where(x=>x.Role=="data").Sum(x=>x.SizeBytes));
        accounting.Parameters.AddWithValue("$vm",vm.Id);await accounting.ExecuteNonQueryAsync(cancellationToken);
        var reserve=connection.CreateCommand();reserve.Transaction=transaction;
        reserve.CommandText="INSERT INTO disk_expansion_reservations(task_id,vm_id,storage_profile_id,system_bytes,data_bytes,plan_json,state,created_at) VALUES($task,$vm,$profile,$sys,$data,$plan,'reserved',$now)";
        reserve.Parameters.AddWithValue("$task",task.Id);reserve.Parameters.AddWithValue("$vm",vm.Id);
        reserve.Parameters.AddWithValue("$profile",vm.StorageProfileId);
        // The reservation records only the increment, in the column for the plan's role. For
        // example, a data resize adding 10737418240 bytes stores system 0 and data 10737418240.
        reserve.Parameters.AddWithValue("$sys",plan.Role=="system"?plan.AdditionalBytes:0);
        reserve.Parameters.AddWithValue("$data",plan.Role=="data"?plan.AdditionalBytes:0);
        reserve.Parameters.AddWithValue("$plan",JsonSerializer.Serialize(plan,new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        reserve.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));
        await reserve.ExecuteNonQueryAsync(cancellationToken);
        // Physical headroom is accounted per volume root of the target path, for example "D:\".
        var volume=Path.GetPathRoot(Path.GetFullPath(plan.TargetPath))!;
        var others=connection.CreateCommand();others.Transaction=transaction;
        others.CommandText="SELECT plan_json FROM disk_expansion_reservations WHERE state='reserved' AND task_id<>$task";others.Parameters.AddWithValue("$task",task.Id);
        long otherPhysicalBytes=0;
        await using(var reservations=await others.ExecuteReaderAsync(cancellationToken))
            while(await reservations.ReadAsync(cancellationToken))
            {
                var otherPlan=JsonSerializer.Deserialize<DiskExpansionPlan>(reservations.GetString(0),new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
                // Sums the increments of every other reserved plan on the same root, across all
                // VMs. The checked addition throws OverflowException instead of wrapping.
                if(string.Equals(volume,Path.GetPathRoot(Path.GetFullPath(otherPlan.TargetPath)),StringComparison.OrdinalIgnoreCase))otherPhysicalBytes=checked(otherPhysicalBytes+otherPlan.AdditionalBytes);
            }
        var drive=new DriveInfo(volume);
        // Free space must cover this plan's requirement plus the others' reserved bytes. For
        // example, 50 GiB free with 30 required and 25 reserved elsewhere gives 55 > 50, so the
        // request is rejected. A drive that is not ready also rejects.
        if(!drive.IsReady||drive.AvailableFreeSpace<checked(plan.RequiredPhysicalFreeBytes+otherPhysicalBytes))throw new AgentConflictException("STORAGE_PHYSICAL_SPACE_INSUFFICIENT","Physical headroom is already reserved by another disk expansion.");
        // With capacity tracking disabled, the quota totals are skipped and only the checks above
        // apply.
        if(!profile.Capacity.Enabled)return;
        var sum=connection.CreateCommand();sum.Transaction=transaction;
        // Totals committed allocations plus reserved increments for the profile. The row inserted
        // above is included, so the sums already count this request.
        sum.CommandText="SELECT COALESCE(SUM(system_bytes),0),COALESCE(SUM(data_bytes),0)\nFROM (SELECT storage_profile_id,system_bytes,data_bytes,state FROM storage_allocations\n  UNION ALL SELECT storage_profile_id,system_bytes,data_bytes,state FROM disk_expansion_reservations)\nWHERE storage_profile_id=$profile AND state IN ('committed','reserved')";
        sum.Parameters.AddWithValue("$profile",vm.StorageProfileId);
        await using var reader=await sum.ExecuteReaderAsync(cancellationToken);await reader.ReadAsync(cancellationToken);
        // A quota applies only when ToBytes yields a value. The comparison is strictly greater, so
        // a total exactly at the quota passes.
        if(ToBytes(profile.Capacity.SystemDiskQuotaGB) is { } s&&reader.GetInt64(0)>s)throw new AgentConflictException("STORAGE_SYSTEM_QUOTA_EXCEEDED","System disk quota exhausted.");
        if(ToBytes(profile.Capacity.DataDiskQuotaGB) is { } d&&reader.GetInt64(1)>d)throw new AgentConflictException("STORAGE_DATA_QUOTA_EXCEEDED","Data disk quota exhausted.");
    }

    /// <summary>
    /// Commits a reservation from a worker result. With reconciliationTaskId set, it also closes
    /// that reconcile task. With unchanged = true, a verified untouched disk is recorded and the
    /// task is marked failed.
    /// </summary>
    public async Task CompleteDiskExpansionAsync(string taskId, ManagementResult result, string resultJson, CancellationToken cancellationToken, string? reconciliationTaskId = null, bool unchanged = false)
    {
        var details=JsonSerializer.SerializeToElement(result.Details,new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // This is checked before any database work. GetBoolean throws if "verified" is not a JSON
        // boolean.
        if(!details.TryGetProperty("verified",out var verified)||!verified.GetBoolean())throw new InvalidDataException("Disk worker did not verify its result.");

        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        DiskExpansionPlan plan;string vmId;
        {
            var search=connection.CreateCommand();search.Transaction=transaction;
            search.CommandText="SELECT plan_json,vm_id FROM disk_expansion_reservations WHERE task_id=$task AND state='reserved'";
            search.Parameters.AddWithValue("$task",taskId);
            await using var reader=await search.ExecuteReaderAsync(cancellationToken);
            // Only 'reserved' rows match, so a second completion for the same task fails here once
            // the state has moved on.
            if(!await reader.ReadAsync(cancellationToken))throw new InvalidDataException("Disk reservation is missing.");
            plan=JsonSerializer.Deserialize<DiskExpansionPlan>(reader.GetString(0),new JsonSerializerOptions(JsonSerializerDefaults.Web))!;vmId=reader.GetString(1);
        }
        // The size check is skipped for the unchanged case, because the disk keeps its old size.
        // An unchanged outcome is accepted only through reconciliation.
        if((!unchanged&&details.GetProperty("sizeBytes").GetInt64()!=plan.TargetSizeBytes)||result.Operation!=plan.Action||!string.Equals(result.HyperVVmId,plan.HyperVVmId,StringComparison.OrdinalIgnoreCase)||(unchanged&&reconciliationTaskId is null))throw new InvalidDataException("Disk verification result does not match the reserved plan.");
        // A normal completion of an auto-power-cycle plan also needs the VM running and the power
        // cycle verified. Reconciliation skips this check and reports it through powerUnconfirmed
        // instead.
        if(reconciliationTaskId is null&&plan.AutoPowerCycle&&(result.State!="Running"||!details.TryGetProperty("powerCycleVerified",out var recovered)||!recovered.GetBoolean()))throw new InvalidDataException("Disk task cannot complete before automatic startup is verified.");
        // Builds the post-expansion layout. A disk-add appends a SCSI data disk, and a resize
        // replaces the size of the matching disk. Single throws when none or several disks match.
        var disks=plan.ExpectedDisks.ToList();
        if(!unchanged)
        {
            if(plan.Action=="disk-add")disks.Add(new("data",plan.DiskIndex,plan.TargetPath,plan.TargetSizeBytes,"SCSI",0,0,""));
            else disks[disks.FindIndex(x=>x.Role==plan.Role&&x.DiskIndex==plan.DiskIndex)]=disks.Single(x=>x.Role==plan.Role&&x.DiskIndex==plan.DiskIndex)with{SizeBytes=plan.TargetSizeBytes};
        }
        var systemBytes=disks.Single(x=>x.Role=="system").SizeBytes;
        // A reconciliation that did apply the change cannot confirm restart. The capacity is still
        // committed, but the task ends failed at progress 95 with DISK_POWER_RECOVERY_REQUIRED.
        var powerUnconfirmed = plan.AutoPowerCycle && reconciliationTaskId is not null && !unchanged;
        var update=connection.CreateCommand();update.Transaction=transaction;
        // The statements run as one batch in the transaction. Per-disk rows are deleted here and
        // recreated by the loop below from the new layout.
        update.CommandText="UPDATE storage_allocations SET system_bytes=$sys,data_bytes=$data,updated_at=$now WHERE vm_id=$vm;\nUPDATE disk_expansion_reservations SET state='committed_to_allocation' WHERE task_id=$task;\nDELETE FROM storage_allocation_disks WHERE vm_id=$vm;\nUPDATE vms SET disk_gb=$diskGb,state=$state,updated_at=$now WHERE id=$vm;\nUPDATE tasks SET status=$status,stage=$stage,progress=$progress,result_json=$result,error_code=$error,error_message=NULL,updated_at=$now WHERE id=$task;";
        update.Parameters.AddWithValue("$sys",systemBytes);
        update.Parameters.AddWithValue("$data",disks.Where(x=>x.Role=="data").Sum(x=>x.SizeBytes));
        update.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));update.Parameters.AddWithValue("$vm",vmId);update.Parameters.AddWithValue("$task",taskId);
        // disk_gb is the system size in whole GiB by integer division. For example, 42949672960
        // bytes gives 40, and 1.5 GiB gives 1.
        update.Parameters.AddWithValue("$diskGb",systemBytes/1073741824);update.Parameters.AddWithValue("$state",result.State);update.Parameters.AddWithValue("$result",resultJson);
        // Outcomes: unchanged gives failed/reconciled_unchanged/100, powerUnconfirmed gives
        // failed/disk_reconciled_start_unconfirmed/95, and every other case gives
        // succeeded/completed/100.
        update.Parameters.AddWithValue("$status",unchanged||powerUnconfirmed?"failed":"succeeded");update.Parameters.AddWithValue("$stage",unchanged?"reconciled_unchanged":powerUnconfirmed?"disk_reconciled_start_unconfirmed":"completed");update.Parameters.AddWithValue("$progress",powerUnconfirmed?95:100);
        update.Parameters.AddWithValue("$error",unchanged?"DISK_UNCHANGED_VERIFIED":powerUnconfirmed?"DISK_POWER_RECOVERY_REQUIRED":DBNull.Value);
        await update.ExecuteNonQueryAsync(cancellationToken);
        // Labels are one-based from the zero-based index, so index 0 becomes "data1".
        foreach(var d in disks.Where(x=>x.Role=="data"))
        {
            var row=connection.CreateCommand();row.Transaction=transaction;
            row.CommandText="INSERT INTO storage_allocation_disks(vm_id,disk_index,label,size_bytes) VALUES($vm,$index,$label,$size)";
            row.Parameters.AddWithValue("$vm",vmId);row.Parameters.AddWithValue("$index",d.DiskIndex);row.Parameters.AddWithValue("$label","data"+(d.DiskIndex+1));row.Parameters.AddWithValue("$size",d.SizeBytes);
            await row.ExecuteNonQueryAsync(cancellationToken);
        }
        if(reconciliationTaskId is not null)
        {
            var recon=connection.CreateCommand();recon.Transaction=transaction;
            // The reconcile task must belong to this VM, have action disk-reconcile and still be
            // running. Any other count throws, the commit is never reached, and disposing the
            // uncommitted transaction discards all the writes above.
            recon.CommandText="UPDATE tasks SET status='succeeded',stage='completed',progress=100,result_json=$result,updated_at=$now WHERE id=$id AND vm_id=$vm AND action='disk-reconcile' AND status='running'";
            recon.Parameters.AddWithValue("$id",reconciliationTaskId);recon.Parameters.AddWithValue("$vm",vmId);recon.Parameters.AddWithValue("$result",resultJson);recon.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));
            if(await recon.ExecuteNonQueryAsync(cancellationToken)!=1)throw new InvalidDataException("Reconciliation task lock is missing.");
        }
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Opens its own connection and delegates to the overload with no transaction.
    /// </summary>
    public async Task<bool> HasPendingIpExpansionReviewAsync(string vmId,CancellationToken ct){
 await using var connection=await OpenAsync(ct);return await HasPendingIpExpansionReviewAsync(connection,null,vmId,ct);
 }
}
