/*
 * Persists and queries the agent's task records in SQLite: it creates VM management tasks with
 * idempotent replay and conflict checks, looks up active or latest tasks, cleans up failed
 * VM-creation tasks, and reads VM, NIC and metric-target data. Each public method opens its own
 * connection through OpenAsync. The two write paths run every check and write inside one SQLite
 * transaction, so the checks and the writes see the same state. Both write paths store an outcome
 * that a repeated call with the same inputs gets back: the task row found by its idempotency key,
 * or the failed_task_cleanups row found by its task id.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZenriZa.HyperV.Agent.Contracts;
using Microsoft.Data.Sqlite;

namespace ZenriZa.HyperV.Agent.Infrastructure;
public sealed partial class AgentRepository{

    /// <summary>
    /// Returns the stored task when idempotencyKey was seen before, or inserts a new queued task
    /// after rejecting missing or deleted VMs, overlapping operations, a pending IP-expansion
    /// review and, for destructive actions, reserved disk expansions. The third SubmissionResult
    /// flag marks a replay, and the fourth marks a replay whose request hash differs.
    /// </summary>
    public async Task<SubmissionResult> CreateManagementTaskOrReplayAsync(string vmId,string action,string idempotencyKey,string requestHash,int maxAttempts,CancellationToken cancellationToken,string initialStage="queued",DiskExpansionPlan? diskPlan=null)
    {
        await using var connection=await OpenAsync(cancellationToken);
        // One transaction covers the lookup, the checks and the insert, so a replay check and a
        // new row cannot interleave with another writer on this connection's view.
        await using var transaction=(SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        var existing=await GetTaskByIdempotencyAsync(connection,transaction,idempotencyKey,cancellationToken);
        if(existing is not null)
        {
            // A key that is reused for a different VM or action is rejected, not replayed; the
            // comparison ignores case.
            if(!existing.VmId.Equals(vmId,StringComparison.OrdinalIgnoreCase)
                ||!existing.Action.Equals(action,StringComparison.OrdinalIgnoreCase))
                throw new AgentConflictException("IDEMPOTENCY_SCOPE_MISMATCH","The idempotency key belongs to another VM or operation.");
            var existingVm=await GetVmAsync(connection,transaction,existing.VmId,cancellationToken)
                ??throw new InvalidDataException("Task points to a missing VM record.");
            await transaction.CommitAsync(cancellationToken);
            // Convert.FromHexString throws FormatException on an odd length or a non-hex
            // character, so both hashes must be hex strings. FixedTimeEquals takes time that does
            // not depend on where the bytes differ; a false result marks the replay as a changed
            // request.
            return new(existing,existingVm,true,!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Convert.FromHexString(existing.RequestHash),Convert.FromHexString(requestHash)));
        }
        var vm=await GetVmAsync(connection,transaction,vmId,cancellationToken)
            ?? throw new AgentNotFoundException("VM_NOT_FOUND","The requested VM does not exist.");
        if(vm.State.Equals("Deleted",StringComparison.OrdinalIgnoreCase))
            throw new AgentConflictException("VM_DELETED","The requested VM has been deleted.");
        var activeCommand=connection.CreateCommand();
        activeCommand.Transaction=transaction;
        // The eight listed actions conflict with any queued or running task on the VM. Any other
        // action conflicts only with an active resize, disk-add, disk-reconcile or ip-expand.
        // Example: "power-stop" while "create" is queued matches the first query and is rejected.
        // "delete" while "power-start" is queued matches neither list and continues.
        activeCommand.CommandText=action is "hardware-resize" or "disk-add" or "disk-resize"
            or "power-start" or "disk-reconcile" or "ip-expand"
            or "power-stop" or "power-restart"
            ?"SELECT action FROM tasks WHERE vm_id=$vmId AND status IN ('queued','running') ORDER BY created_at LIMIT 1"
            :"SELECT action FROM tasks WHERE vm_id=$vmId AND action IN ('hardware-resize','disk-add','disk-resize','disk-reconcile','ip-expand') AND status IN ('queued','running') ORDER BY created_at LIMIT 1";
        activeCommand.Parameters.AddWithValue("$vmId",vmId);
        // The query yields null when no row matches, and "as string" also turns a non-string into
        // null, so only a non-blank action name raises VM_OPERATION_CONFLICT.
        var activeAction=await activeCommand.ExecuteScalarAsync(cancellationToken) as string;
        if(!string.IsNullOrWhiteSpace(activeAction))
            throw new AgentConflictException("VM_OPERATION_CONFLICT",$"VM operation '{activeAction}' is already queued or running.");
        // ip-expand and disk-reconcile stay allowed during an unconfirmed IP expansion so the
        // state can be retried or repaired; every other action is blocked until then.
        if(action is not ("ip-expand" or "disk-reconcile") &&
           await HasPendingIpExpansionReviewAsync(connection,transaction,vmId,cancellationToken))
            throw new AgentConflictException(
                "IP_EXPANSION_REVIEW_REQUIRED",
                "A previous IP expansion has unconfirmed guest state. Inspect /network/ips and safely retry the same VM/addresses before other VM mutations.");
        // These four actions may not start while any disk expansion reservation for the VM is
        // still in state 'reserved'.
        if(action is "delete" or "reinstall" or "migration" or "snapshot-restore")
        {
            var reservationCommand=connection.CreateCommand();
            reservationCommand.Transaction=transaction;
            reservationCommand.CommandText="SELECT COUNT(*) FROM disk_expansion_reservations WHERE vm_id=$vm AND state='reserved'";
            reservationCommand.Parameters.AddWithValue("$vm",vmId);
            if(Convert.ToInt64(await reservationCommand.ExecuteScalarAsync(cancellationToken))>0)
                throw new AgentConflictException(
                    "DISK_RECONCILIATION_REQUIRED",
                    "Reconcile the pending disk expansion before destructive or migration operations.");
        }
        var now=DateTimeOffset.UtcNow;
        // A new task always starts with status "queued", progress 0, attempt 0 and no error or
        // result; only its stage comes from initialStage.
        var task=new TaskRecord(Guid.NewGuid().ToString(),vm.Id,action,"queued",initialStage,0,0,maxAttempts,null,null,null,idempotencyKey,requestHash,now,now);
        try
        {
            var insert=connection.CreateCommand();
            insert.Transaction=transaction;
            insert.CommandText="""
INSERT INTO tasks(id,vm_id,action,status,stage,progress,attempt,max_attempts,error_code,error_message,result_json,idempotency_key,request_hash,created_at,updated_at)
VALUES($id,$vmId,$action,$status,$stage,$progress,$attempt,$maxAttempts,NULL,NULL,NULL,$idempotencyKey,$requestHash,$createdAt,$updatedAt)
""";
            AddTaskParameters(insert,task);
            await insert.ExecuteNonQueryAsync(cancellationToken);
            // The reservation is written in the same transaction. If it throws, the transaction is
            // disposed without a commit and the task insert is rolled back with it.
            if(diskPlan is not null)
                await ReserveDiskExpansionAsync(connection,transaction,task,vm,diskPlan,cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return new(task,vm,false,false);
        }
        catch(SqliteException exception) when(exception.SqliteErrorCode==SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            // Any SQLite constraint violation raised by the insert or the reservation is reported
            // as IDEMPOTENCY_CONFLICT, for example another writer committing the same key after
            // the lookup.
            await transaction.RollbackAsync(cancellationToken);
            throw new AgentConflictException("IDEMPOTENCY_CONFLICT","The idempotency key is already in use.",exception);
        }
    }
    /// <summary>
    /// Returns null when no task has this id.
    /// </summary>
    public async Task<TaskRecord?> GetTaskAsync(string id,CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(cancellationToken);
        var command=connection.CreateCommand();
        command.CommandText="SELECT * FROM tasks WHERE id=$id";
        command.Parameters.AddWithValue("$id",id);
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken)?ReadTask(reader):null;
    }
    public async Task<TaskRecord?> GetActiveTaskAsync(
        string vmId,
        string action,
        CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(cancellationToken);
        var command=connection.CreateCommand();
        // Prefers a running task over a queued one, then the newest by created_at, so a queued
        // duplicate never hides the task in progress.
        command.CommandText="""
SELECT * FROM tasks
WHERE vm_id=$vmId AND action=$action AND status IN ('queued','running')
ORDER BY CASE status WHEN 'running' THEN 0 ELSE 1 END, created_at DESC
LIMIT 1
""";
        command.Parameters.AddWithValue("$vmId",vmId);
        command.Parameters.AddWithValue("$action",action);
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken)?ReadTask(reader):null;
    }
    public async Task<TaskRecord?> GetActiveVmOperationTaskAsync(
        string vmId,
        CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(cancellationToken);
        var command=connection.CreateCommand();
        // This action list also covers create and network-lock-update, which
        // CreateManagementTaskOrReplayAsync does not treat as blocking for non-listed actions.
        command.CommandText="""
SELECT * FROM tasks
WHERE vm_id=$vmId
  AND action IN ('create','power-start','power-stop','power-restart','network-lock-update','hardware-resize','disk-add','disk-resize','disk-reconcile','ip-expand')
  AND status IN ('queued','running')
ORDER BY CASE status WHEN 'running' THEN 0 ELSE 1 END, created_at DESC
LIMIT 1
""";
        command.Parameters.AddWithValue("$vmId",vmId);
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken)?ReadTask(reader):null;
    }
    public async Task<TaskRecord?> GetActiveVmPowerTaskAsync(string vmId,CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(cancellationToken);
        var command=connection.CreateCommand();
        command.CommandText="""
SELECT * FROM tasks
WHERE vm_id=$vmId
  AND action IN ('power-start','power-stop','power-restart')
  AND status IN ('queued','running')
ORDER BY CASE status WHEN 'running' THEN 0 ELSE 1 END, created_at DESC
LIMIT 1
""";
        command.Parameters.AddWithValue("$vmId",vmId);
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken)?ReadTask(reader):null;
    }
    /// <summary>
    /// Unlike GetActiveVmPowerTaskAsync, there is no status filter, so the newest power task is
    /// returned even when it has finished or failed.
    /// </summary>
    public async Task<TaskRecord?> GetLatestVmPowerTaskAsync(string vmId,CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(cancellationToken);
        var command=connection.CreateCommand();
        command.CommandText="""
SELECT * FROM tasks
WHERE vm_id=$vmId
  AND action IN ('power-start','power-stop','power-restart')
ORDER BY created_at DESC
LIMIT 1
""";
        command.Parameters.AddWithValue("$vmId",vmId);
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken)?ReadTask(reader):null;
    }
    /// <summary>
    /// The state&lt;&gt;$state filter leaves updated_at unchanged when the VM is already in that
    /// state, so repeated calls do not count as changes.
    /// </summary>
    public Task UpdateVmStateAsync(string vmId,string state,CancellationToken cancellationToken=default)=>
        ExecuteAsync("UPDATE vms SET state=$state,updated_at=$updated WHERE id=$vmId AND state<>$state",command=>{command.Parameters.AddWithValue("$vmId",vmId);command.Parameters.AddWithValue("$state",state);},cancellationToken);
    public async Task<FailedTaskCleanupResult?> GetFailedTaskCleanupAsync(string taskId,CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(cancellationToken);
        var command=connection.CreateCommand();
        command.CommandText="SELECT task_id,vm_id,order_id,vm_name,cleaned_at FROM failed_task_cleanups WHERE task_id=$taskId";
        command.Parameters.AddWithValue("$taskId",taskId);
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        if(!await reader.ReadAsync(cancellationToken))return null;
        // cleaned_at is stored in round-trip "O" format and parsed back here. The final true marks
        // the result as an earlier cleanup, not a new one.
        return new(reader.GetString(0),reader.GetString(1),reader.GetString(2),reader.GetString(3),DateTimeOffset.Parse(reader.GetString(4)),true);
    }
    /// <summary>
    /// Releases a failed creation task's VM record once. A first call checks the confirmation
    /// values, writes a tombstone, deletes network rows and renames identifying columns. A repeat
    /// call with matching values returns the stored tombstone.
    /// </summary>
    public async Task<FailedTaskCleanupResult> CleanupFailedCreateTaskAsync(string taskId,string expectedInternalVmId,string expectedOrderId,string expectedVmName,CancellationToken cancellationToken)
    {
        await using var connection=await OpenAsync(cancellationToken);
        await using var transaction=(SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        var existingCommand=connection.CreateCommand();existingCommand.Transaction=transaction;
        existingCommand.CommandText="SELECT task_id,vm_id,order_id,vm_name,cleaned_at FROM failed_task_cleanups WHERE task_id=$taskId";
        existingCommand.Parameters.AddWithValue("$taskId",taskId);
        FailedTaskCleanupResult? existingResult=null;
        await using(var existingReader=await existingCommand.ExecuteReaderAsync(cancellationToken))
            if(await existingReader.ReadAsync(cancellationToken)) existingResult=new(existingReader.GetString(0),existingReader.GetString(1),existingReader.GetString(2),existingReader.GetString(3),DateTimeOffset.Parse(existingReader.GetString(4)),true);
        if(existingResult is not null)
        {
            // On a repeat call the confirmation values are checked against the tombstone, because
            // the VM row has already had its order id and name rewritten.
            if(!existingResult.InternalVmId.Equals(expectedInternalVmId,StringComparison.OrdinalIgnoreCase)
                ||!existingResult.OrderId.Equals(expectedOrderId,StringComparison.OrdinalIgnoreCase)
                ||!existingResult.VmName.Equals(expectedVmName,StringComparison.OrdinalIgnoreCase))
                throw new AgentConflictException("CLEANUP_CONFIRMATION_MISMATCH","Cleanup confirmation values do not match the original failed task.");
            await transaction.CommitAsync(cancellationToken);
            return existingResult;
        }
        var task=await GetTaskAsync(connection,transaction,taskId,cancellationToken)
            ?? throw new AgentNotFoundException("TASK_NOT_FOUND","The requested task does not exist.");
        var vm=await GetVmAsync(connection,transaction,task.VmId,cancellationToken)
            ?? throw new InvalidDataException("Task points to a missing VM record.");
        // The values are checked against the live task and VM before any state check. A caller
        // therefore has to name the task's VM id, order id and VM name exactly, ignoring case.
        if(!task.Id.Equals(taskId,StringComparison.OrdinalIgnoreCase)
            || !task.VmId.Equals(expectedInternalVmId,StringComparison.OrdinalIgnoreCase)
            || !vm.OrderId.Equals(expectedOrderId,StringComparison.OrdinalIgnoreCase)
            || !vm.Name.Equals(expectedVmName,StringComparison.OrdinalIgnoreCase))
            throw new AgentConflictException("CLEANUP_CONFIRMATION_MISMATCH","Cleanup confirmation values do not match the failed task.");
        // Cleanup needs the task to be a failed "create" and the VM record itself to be in state
        // "failed".
        if(!task.Action.Equals("create",StringComparison.OrdinalIgnoreCase)
            || !task.Status.Equals("failed",StringComparison.OrdinalIgnoreCase)
            || !vm.State.Equals("failed",StringComparison.OrdinalIgnoreCase))
            throw new AgentConflictException("TASK_NOT_CLEANABLE","Only a failed VM creation task can be cleaned.");
        // A recorded Hyper-V identifier means a VM may still exist on the host, so the database
        // record is not released.
        if(!string.IsNullOrWhiteSpace(vm.HyperVVmId))
            throw new AgentConflictException("VM_RESOURCE_STILL_PRESENT","The failed VM record still has a Hyper-V VM identifier.");
        var activeChildCommand=connection.CreateCommand();activeChildCommand.Transaction=transaction;
        // lower() makes the status match ignore case, and 'retrying' also counts as active here,
        // unlike the task queries above.
        activeChildCommand.CommandText="SELECT COUNT(*) FROM tasks\nWHERE vm_id=$vmId AND lower(status) IN ('queued','running','retrying')";
        activeChildCommand.Parameters.AddWithValue("$vmId",vm.Id);
        if(Convert.ToInt64(await activeChildCommand.ExecuteScalarAsync(cancellationToken))!=0)
            throw new AgentConflictException("ACTIVE_CHILD_TASK_EXISTS","A queued or running task still references this VM record.");
        var now=DateTimeOffset.UtcNow;
        // The tombstone stores the original order id and name before the UPDATE below replaces
        // them, so later repeat calls can still confirm against them.
        var tombstone=connection.CreateCommand();tombstone.Transaction=transaction;
        tombstone.CommandText="INSERT INTO failed_task_cleanups(task_id,vm_id,order_id,vm_name,cleaned_at)\nVALUES($taskId,$vmId,$orderId,$vmName,$cleanedAt)";
        tombstone.Parameters.AddWithValue("$taskId",task.Id);tombstone.Parameters.AddWithValue("$vmId",vm.Id);tombstone.Parameters.AddWithValue("$orderId",vm.OrderId);
        tombstone.Parameters.AddWithValue("$vmName",vm.Name);
        tombstone.Parameters.AddWithValue("$cleanedAt",now.ToString("O"));
        await tombstone.ExecuteNonQueryAsync(cancellationToken);
        var command=connection.CreateCommand();
        command.Transaction=transaction;
        // Child network rows are deleted. The task key and the VM's order id, name and address are
        // rewritten to values derived from the row id, so the original values no longer appear on
        // these rows. Storage allocations are marked released, not deleted.
        command.CommandText="""
DELETE FROM vm_network_locks WHERE vm_id=$vmId;
DELETE FROM vm_security_policies WHERE vm_id=$vmId;
DELETE FROM vm_nic_ip_addresses WHERE vm_id=$vmId;
DELETE FROM vm_nics WHERE vm_id=$vmId;
UPDATE tasks
SET idempotency_key='released:' || id, updated_at=$updated
WHERE id=$taskId;
UPDATE vms
SET order_id='released:' || id,
    name='released-' || id,
    ip_address='released:' || id,
    state='Cleaned',
    updated_at=$updated
WHERE id=$vmId;
UPDATE storage_allocations SET state='released',updated_at=$updated WHERE vm_id=$vmId;
""";
        command.Parameters.AddWithValue("$vmId",vm.Id);command.Parameters.AddWithValue("$taskId",task.Id);
        command.Parameters.AddWithValue("$updated",now.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        // vm was read before the UPDATE, so the result carries the original order id and name;
        // false marks a new cleanup.
        return new(task.Id,vm.Id,vm.OrderId,vm.Name,now,false);
    }
    public async Task<VmRecord?> GetVmAsync(string id,CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(cancellationToken);
        // A null transaction runs the lookup on its own on this connection.
        return await GetVmAsync(connection,null,id,cancellationToken);
    }
    public async Task<VmRecord?> ResolveVmAsync(
        string reference,
        CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(cancellationToken);
        return await ResolveVmAsync(connection,null,reference,cancellationToken);
    }
    public async Task<IReadOnlyList<VmNicRecord>> GetVmNicsAsync(
        string vmId,
        CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(cancellationToken);
        var command=connection.CreateCommand();
        // NICs come back in nic_index order.
        command.CommandText="SELECT * FROM vm_nics WHERE vm_id=$vmId ORDER BY nic_index";
        command.Parameters.AddWithValue("$vmId",vmId);
        var result=new List<VmNicRecord>();
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        while(await reader.ReadAsync(cancellationToken))result.Add(ReadVmNic(reader));
        return result;
    }
    public async Task<IReadOnlyList<VmMetricCollectionTarget>> GetVmMetricCollectionTargetsAsync(
        CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(cancellationToken);
        var command=connection.CreateCommand();
        // Only VMs with exactly one external NIC are returned, so MIN simply yields that single
        // adapter name. A VM with two external NICs has COUNT(*)=2 and is skipped. Deleted,
        // cleaned and migrated VMs are excluded, and state and role are compared in lower case.
        command.CommandText="""
SELECT v.id,v.name,MIN(n.adapter_name),v.memory_mb
FROM vms v
INNER JOIN vm_nics n ON n.vm_id=v.id AND lower(n.network_role)='external'
WHERE lower(v.state) NOT IN ('deleted','cleaned','migrated')
GROUP BY v.id,v.name,v.memory_mb
HAVING COUNT(*)=1
ORDER BY v.name COLLATE NOCASE
""";
        var result=new List<VmMetricCollectionTarget>();
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        // memory_mb is converted to bytes, so 4096 becomes 4096*1024*1024 = 4294967296. checked
        // raises OverflowException instead of wrapping if the product exceeds a long.
        while(await reader.ReadAsync(cancellationToken))result.Add(new(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            checked(reader.GetInt64(3)*1024*1024)));
        return result;
    }
}
