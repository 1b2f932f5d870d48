/*
 * Records task outcomes and the VM, NIC, IP, security-policy and storage-allocation rows they
 * affect in SQLite. The completion and failure methods update the tasks row first and then the VM
 * found through that task's vm_id, both in one transaction, so the two rows commit together.
 * AdoptMigratedVmAsync inserts a migrated VM's full record set in one transaction and turns
 * uniqueness or constraint failures into AgentConflictException. The shorter updates go through
 * ExecuteAsync and find the VM with a subquery on tasks. Their lambdas bind every parameter except
 * $updated, which is left to ExecuteAsync.
 */
using System.Data.Common;
using System.Text;
using System.Text.Json;
using ZenriZa.HyperV.Agent.Contracts;
using Microsoft.Data.Sqlite;

namespace ZenriZa.HyperV.Agent.Infrastructure;

public sealed partial class AgentRepository
{
    /// <summary>Completes the source side of an offline migration while preserving the relocated VM record.</summary>
    public async Task CompleteOfflineMigrationAsync(string taskId, ManagementResult result, string resultJson, CancellationToken cancellationToken)
    {
        // The task row and the VM row are changed in one transaction. A failure before the commit
        // leaves neither changed, because a disposed transaction that was never committed rolls
        // back.
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        // One round-trip ("O") timestamp is shared by both statements, so the task and the VM
        // carry the same updated_at.
        var now = DateTimeOffset.UtcNow.ToString("O");
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Success also clears any error left by an earlier requeue, so a retried task does not
            // end up succeeded with a stale error code.
            command.CommandText = "UPDATE tasks SET status='succeeded',stage='completed',progress=100,result_json=$result,error_code=NULL,error_message=NULL,updated_at=$updated WHERE id=$id";
            command.Parameters.AddWithValue("$result", resultJson);
            command.Parameters.AddWithValue("$updated", now);
            command.Parameters.AddWithValue("$id", taskId);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The VM row is kept and marked Migrated, while its Hyper-V id is cleared so it no
            // longer points at a local VM. If the task has no vm_id, the subquery yields NULL and
            // no row matches. No error is raised in that case.
            command.CommandText = "UPDATE vms SET state='Migrated',hyperv_vm_id=NULL,updated_at=$updated WHERE id=(SELECT vm_id FROM tasks WHERE id=$taskId)";
            command.Parameters.AddWithValue("$updated", now);
            command.Parameters.AddWithValue("$taskId", taskId);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // Both updates take effect only here.
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>Writes a destination VM, NIC, and source-VM controller security state atomically.</summary>
    public async Task AdoptMigratedVmAsync(VmRecord source, IReadOnlyList<VmNicRecord> nics, SecurityPolicyRecord? policy, string hyperVVmId, string state, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        // Looks the source VM up by name, then by order id, then by id, all inside this
        // transaction. The || short-circuits, so later lookups are skipped once one matches, and
        // any match aborts before anything is inserted.
        var recordExists = await ResolveVmAsync(connection, transaction, source.Name, cancellationToken) is not null || await ResolveVmAsync(connection, transaction, source.OrderId, cancellationToken) is not null || await ResolveVmAsync(connection, transaction, source.Id, cancellationToken) is not null;
        if (recordExists)
        {
            throw new AgentConflictException("MIGRATION_DESTINATION_VM_CONFLICT", "A destination Agent VM record already uses this VM name.", null);
        }

        var now = DateTimeOffset.UtcNow;
        // The try covers every insert and the commit, so a constraint failure anywhere in the
        // record set is rolled back and reported as a conflict.
        try
        {
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "INSERT INTO vms(id,order_id,customer_id,name,plan_code,image_code,storage_profile_id,guest_os,admin_username,provisioning_mode,cpu,memory_mb,disk_gb,network_id,ip_address,remote_protocol,remote_port,remote_allowed_source_cidrs_json,ssh_host_key_algorithm,ssh_host_key_fingerprint_sha256,ssh_host_key_observed_at,state,hyperv_vm_id,created_at,updated_at)\nVALUES($id,$orderId,$customerId,$name,$planCode,$imageCode,$storageProfileId,$guestOs,$adminUsername,$provisioningMode,$cpu,$memoryMb,$diskGb,$networkId,$ipAddress,$remoteProtocol,$remotePort,$remoteAllowedSourceCidrsJson,$sshAlgorithm,$sshFingerprint,$sshObservedAt,$state,$hyperVVmId,$createdAt,$updatedAt)";
                // AddVmParameters binds the shared vms columns from source. The lines below add
                // the SSH and Hyper-V parameters the INSERT also names. $state and $updatedAt are
                // then overwritten by name, which only works if AddVmParameters already added
                // them.
                AddVmParameters(command, source);
                command.Parameters.AddWithValue("$sshAlgorithm", (object?)source.SshHostKeyAlgorithm ?? DBNull.Value);
                command.Parameters.AddWithValue("$sshFingerprint", (object?)source.SshHostKeyFingerprintSha256 ?? DBNull.Value);
                // Optional timestamps are stored as round-trip strings, and a missing value
                // becomes SQL NULL rather than an empty string.
                command.Parameters.AddWithValue("$sshObservedAt", source.SshHostKeyObservedAt.HasValue ? source.SshHostKeyObservedAt.Value.ToString("O") : DBNull.Value);
                command.Parameters["$state"].Value = state;
                command.Parameters["$updatedAt"].Value = now.ToString("O");
                // The VM keeps source.Id but takes the Hyper-V id the caller supplies for the VM
                // on this host.
                command.Parameters.AddWithValue("$hyperVVmId", hyperVVmId);
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            // NICs are written in NicIndex order and all keyed to source.Id, so the adopted VM
            // keeps its id across hosts. An empty list inserts no NIC rows.
            foreach (var nic in nics.OrderBy(x => x.NicIndex))
            {
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "INSERT INTO vm_nics(vm_id,nic_index,adapter_name,network_id,network_role,ip_address,prefix_length,gateway,dns_servers_json,additional_ip_addresses_json)\nVALUES($vmId,$nicIndex,$adapterName,$networkId,$networkRole,$ipAddress,$prefixLength,$gateway,$dns,$additional)";
                command.Parameters.AddWithValue("$vmId", source.Id);
                command.Parameters.AddWithValue("$nicIndex", nic.NicIndex);
                command.Parameters.AddWithValue("$adapterName", nic.AdapterName);
                command.Parameters.AddWithValue("$networkId", nic.NetworkId);
                command.Parameters.AddWithValue("$networkRole", nic.NetworkRole);
                command.Parameters.AddWithValue("$ipAddress", nic.IpAddress);
                command.Parameters.AddWithValue("$prefixLength", nic.PrefixLength);
                command.Parameters.AddWithValue("$gateway", (object?)nic.Gateway ?? DBNull.Value);
                // DNS servers and additional addresses are kept as JSON text on the NIC row. The
                // additional addresses are also expanded into vm_nic_ip_addresses just below.
                command.Parameters.AddWithValue("$dns", JsonSerializer.Serialize(nic.DnsServers));
                command.Parameters.AddWithValue("$additional", JsonSerializer.Serialize(nic.AdditionalIpAddresses));
                await command.ExecuteNonQueryAsync(cancellationToken);
                var addresses = new[] { new AdditionalIpAddress(nic.IpAddress, nic.PrefixLength) }.Concat(nic.AdditionalIpAddresses).ToArray();
                for (var index = 0; index < addresses.Length; index++)
                {
                    await using var inventory = connection.CreateCommand();
                    inventory.Transaction = transaction;
                    inventory.CommandText = "INSERT INTO vm_nic_ip_addresses(vm_id,nic_index,ip_index,ip_address,prefix_length,is_primary) VALUES($vmId,$nicIndex,$ipIndex,$ipAddress,$prefixLength,$isPrimary)";
                    inventory.Parameters.AddWithValue("$vmId", source.Id);
                    inventory.Parameters.AddWithValue("$nicIndex", nic.NicIndex);
                    inventory.Parameters.AddWithValue("$ipIndex", index);
                    inventory.Parameters.AddWithValue("$ipAddress", addresses[index].IpAddress);
                    inventory.Parameters.AddWithValue("$prefixLength", addresses[index].PrefixLength);
                    inventory.Parameters.AddWithValue("$isPrimary", index == 0 ? 1 : 0);
                    await inventory.ExecuteNonQueryAsync(cancellationToken);
                }
            }

            // With no policy, the VM is adopted without a vm_security_policies row.
            if (policy is not null)
            {
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // The copied policy keeps its revision, hashes, rule count and status.
                // last_task_id is written as NULL.
                command.CommandText = "INSERT INTO vm_security_policies(vm_id,security_group_id,revision,default_inbound_action,default_outbound_action,preserve_remote_access,rules_json,policy_hash,managed_acl_hash,applied_rule_count,status,last_task_id,applied_at,updated_at)\nVALUES($vmId,$securityGroupId,$revision,$defaultInbound,$defaultOutbound,$preserve,$rules,$policyHash,$managedHash,$count,$status,NULL,$appliedAt,$updatedAt)";
                command.Parameters.AddWithValue("$vmId", source.Id);
                command.Parameters.AddWithValue("$securityGroupId", policy.SecurityGroupId);
                command.Parameters.AddWithValue("$revision", policy.Revision);
                command.Parameters.AddWithValue("$defaultInbound", policy.DefaultInboundAction);
                command.Parameters.AddWithValue("$defaultOutbound", policy.DefaultOutboundAction);
                // PreserveRemoteAccess is compared with false, so true and null both store 1. Only
                // an explicit false stores 0.
                command.Parameters.AddWithValue("$preserve", policy.PreserveRemoteAccess != false ? 1 : 0);
                command.Parameters.AddWithValue("$rules", JsonSerializer.Serialize(policy.Rules));
                command.Parameters.AddWithValue("$policyHash", policy.PolicyHash);
                command.Parameters.AddWithValue("$managedHash", policy.ManagedAclHash);
                command.Parameters.AddWithValue("$count", policy.AppliedRuleCount);
                command.Parameters.AddWithValue("$status", policy.Status);
                // AppliedAt is copied from the policy, while updated_at takes this adoption's
                // time.
                command.Parameters.AddWithValue("$appliedAt", policy.AppliedAt.HasValue ? policy.AppliedAt.Value.ToString("O") : DBNull.Value);
                command.Parameters.AddWithValue("$updatedAt", now.ToString("O"));
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            // The explicit rollback runs before the exception is wrapped. The original
            // SqliteException is kept as the inner exception.
            await transaction.RollbackAsync(cancellationToken);
            throw new AgentConflictException("MIGRATION_DESTINATION_RESOURCE_CONFLICT", "The destination Agent already reserves the VM order, name, or IP address.", exception);
        }
    }

    /// <summary>Updates the destination VM state without changing identity or IP reservations.</summary>
    public Task UpdateMigratedVmStateAsync(string vmId, string state, CancellationToken cancellationToken) => ExecuteAsync("UPDATE vms SET state=$state,updated_at=$updated WHERE id=$vmId", command =>
    {
        // Only state and updated_at change. The Hyper-V id, name, IP and NIC rows stay as adoption
        // wrote them.
        command.Parameters.AddWithValue("$state", state);
        command.Parameters.AddWithValue("$vmId", vmId);
    }, cancellationToken);

    /// <summary>Removes a temporary destination VM row before any ownership marker is activated.</summary>
    public Task RemoveUnactivatedMigratedVmAsync(string vmId, CancellationToken cancellationToken) => ExecuteAsync("DELETE FROM storage_allocations WHERE vm_id=$vmId; DELETE FROM vms WHERE id=$vmId", command => command.Parameters.AddWithValue("$vmId", vmId), cancellationToken);

    /// <summary>
    /// The VM is found through the task, so a task without a vm_id updates nothing.
    /// </summary>
    public Task UpdateVmImageCodeAsync(string taskId, string imageCode, CancellationToken cancellationToken) => ExecuteAsync("UPDATE vms SET image_code=$imageCode,updated_at=$updated WHERE id=(SELECT vm_id FROM tasks WHERE id=$taskId)", command =>
    {
        command.Parameters.AddWithValue("$imageCode", imageCode);
        command.Parameters.AddWithValue("$taskId", taskId);
    }, cancellationToken);

    /// <summary>
    /// The guest OS is compared case-insensitively. For 'Linux' or 'linux' the three SSH host-key
    /// columns keep their values, and for any other value, such as 'Windows', all three are set to
    /// NULL.
    /// </summary>
    public Task UpdateVmTemplateMetadataAsync(string taskId, string imageCode, string guestOs, string adminUsername, string provisioningMode, CancellationToken cancellationToken) => ExecuteAsync(@"UPDATE vms SET image_code=$imageCode,guest_os=$guestOs,admin_username=$adminUsername,provisioning_mode=$provisioningMode,ssh_host_key_algorithm=CASE WHEN lower($guestOs)='linux' THEN ssh_host_key_algorithm ELSE NULL END,ssh_host_key_fingerprint_sha256=CASE WHEN lower($guestOs)='linux' THEN ssh_host_key_fingerprint_sha256 ELSE NULL END,ssh_host_key_observed_at=CASE WHEN lower($guestOs)='linux' THEN ssh_host_key_observed_at ELSE NULL END,updated_at=$updated WHERE id=(SELECT vm_id FROM tasks WHERE id=$taskId)", command =>
    {
        command.Parameters.AddWithValue("$imageCode", imageCode);
        command.Parameters.AddWithValue("$guestOs", guestOs);
        command.Parameters.AddWithValue("$adminUsername", adminUsername);
        command.Parameters.AddWithValue("$provisioningMode", provisioningMode);
        command.Parameters.AddWithValue("$taskId", taskId);
    }, cancellationToken);

    public Task UpdateVmRemoteAccessAsync(string taskId, string protocol, int port, string[] allowedSourceCidrs, CancellationToken cancellationToken) => ExecuteAsync("UPDATE vms SET remote_protocol=$protocol,remote_port=$port,remote_allowed_source_cidrs_json=$allowedSourceCidrs,updated_at=$updated WHERE id=(SELECT vm_id FROM tasks WHERE id=$taskId)", command =>
    {
        command.Parameters.AddWithValue("$protocol", protocol);
        command.Parameters.AddWithValue("$port", port);
        // Allowed CIDRs are stored as a JSON array, so an empty array is stored as "[]" rather
        // than NULL.
        command.Parameters.AddWithValue("$allowedSourceCidrs", JsonSerializer.Serialize(allowedSourceCidrs));
        command.Parameters.AddWithValue("$taskId", taskId);
    }, cancellationToken);

    /// <summary>
    /// Only cpu and memory_mb change. disk_gb and the storage allocation are not touched here.
    /// </summary>
    public Task UpdateVmHardwareAsync(string taskId, int cpu, int memoryMb, CancellationToken cancellationToken) => ExecuteAsync("UPDATE vms SET cpu=$cpu,memory_mb=$memoryMb,updated_at=$updated WHERE id=(SELECT vm_id FROM tasks WHERE id=$taskId)", command =>
    {
        command.Parameters.AddWithValue("$cpu", cpu);
        command.Parameters.AddWithValue("$memoryMb", memoryMb);
        command.Parameters.AddWithValue("$taskId", taskId);
    }, cancellationToken);

    /// <summary>Marks a task retryable, choosing the wait stage mainly from its action.</summary>
    public Task RequeueAsync(string taskId, string errorCode, string safeError, CancellationToken cancellationToken) => ExecuteAsync(@"UPDATE tasks
SET status='queued',
    stage=CASE
        WHEN action='network-lock-update' AND instr(lower(stage),'network_unlock') > 0 THEN 'retry_wait_network_unlock'
        WHEN action='network-lock-update' AND instr(lower(stage),'network_lock') > 0 THEN 'retry_wait_network_lock'
        WHEN action='power-start' THEN 'retry_wait_power_start'
        WHEN action='power-stop' THEN 'retry_wait_power_stop'
        WHEN action='power-restart' THEN 'retry_wait_power_restart'
        ELSE 'retry_wait'
    END,
    error_code=$code,error_message=$message,updated_at=$updated
WHERE id=$id", command =>
{
    // The task returns to status 'queued' with its error code and message kept. Progress and
    // result are left as they were. For network-lock-update, the current stage is matched
    // case-insensitively as a substring: 'Apply_Network_Unlock' becomes retry_wait_network_unlock,
    // and a stage naming neither network_unlock nor network_lock falls through to 'retry_wait'.
    command.Parameters.AddWithValue("$code", errorCode);
    command.Parameters.AddWithValue("$message", safeError);
    command.Parameters.AddWithValue("$id", taskId);
}, cancellationToken);

    /// <summary>
    /// Marks the task failed and, only when the task's action is 'create', marks its VM Failed.
    /// Failures of other actions leave the VM state as it was.
    /// </summary>
    public async Task FailAsync(string taskId, string errorCode, string safeError, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // As with completion, the task and VM updates commit together or not at all.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow.ToString("O");
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "UPDATE tasks SET status='failed',stage='failed',error_code=$code,error_message=$message,updated_at=$updated WHERE id=$id";
            command.Parameters.AddWithValue("$code", errorCode);
            command.Parameters.AddWithValue("$message", safeError);
            command.Parameters.AddWithValue("$updated", now);
            command.Parameters.AddWithValue("$id", taskId);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Both subqueries read the same task row. If the action is not 'create' or the task
            // has no VM, the WHERE clause matches nothing.
            command.CommandText = "UPDATE vms SET state='Failed',updated_at=$updated WHERE id=(SELECT vm_id FROM tasks WHERE id=$taskId) AND (SELECT action FROM tasks WHERE id=$taskId)='create'";
            command.Parameters.AddWithValue("$updated", now);
            command.Parameters.AddWithValue("$taskId", taskId);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Marks a management task succeeded and then applies its result to the VM, either tearing down
    /// the VM's records on deletion or refreshing its state.
    /// </summary>
    public async Task CompleteManagementAsync(string taskId, ManagementResult result, string resultJson, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow.ToString("O");
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "UPDATE tasks SET status='succeeded',stage='completed',progress=100,result_json=$result,error_code=NULL,error_message=NULL,updated_at=$updated WHERE id=$id";
            command.Parameters.AddWithValue("$result", resultJson);
            command.Parameters.AddWithValue("$updated", now);
            command.Parameters.AddWithValue("$id", taskId);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // 'Deleted' is matched case-insensitively, so 'deleted' from a result also takes the
            // teardown branch.
            if (result.State.Equals("Deleted", StringComparison.OrdinalIgnoreCase))
            {
                // NIC, IP, lock and policy rows are removed, but the VM row stays with its Hyper-V
                // id cleared. Its name and IP are replaced by id-based values, so VM 'abc' becomes
                // name 'deleted-abc' and IP 'deleted:abc', freeing the original values. Its
                // storage allocation is marked released.
                command.CommandText = "DELETE FROM vm_network_locks WHERE vm_id=(SELECT vm_id FROM tasks WHERE id=$taskId);\nDELETE FROM vm_security_policies WHERE vm_id=(SELECT vm_id FROM tasks WHERE id=$taskId);\nDELETE FROM vm_nic_ip_addresses WHERE vm_id=(SELECT vm_id FROM tasks WHERE id=$taskId);\nDELETE FROM vm_nics WHERE vm_id=(SELECT vm_id FROM tasks WHERE id=$taskId);\nUPDATE vms\nSET state='Deleted',hyperv_vm_id=NULL,name='deleted-' || id,ip_address='deleted:' || id,updated_at=$updated\nWHERE id=(SELECT vm_id FROM tasks WHERE id=$taskId);\nUPDATE storage_allocations\nSET state='released',updated_at=$updated\nWHERE vm_id=(SELECT vm_id FROM tasks WHERE id=$taskId);";
            }
            else
            {
                // Each COALESCE keeps the stored value when the result gives NULL, so a result
                // without a Hyper-V id or SSH key never erases existing ones.
                command.CommandText = "UPDATE vms SET state=$state,hyperv_vm_id=COALESCE($hypervVmId,hyperv_vm_id),ssh_host_key_algorithm=COALESCE($sshAlgorithm,ssh_host_key_algorithm),ssh_host_key_fingerprint_sha256=COALESCE($sshFingerprint,ssh_host_key_fingerprint_sha256),ssh_host_key_observed_at=COALESCE($sshObservedAt,ssh_host_key_observed_at),updated_at=$updated WHERE id=(SELECT vm_id FROM tasks WHERE id=$taskId)";
                command.Parameters.AddWithValue("$state", result.State);
                command.Parameters.AddWithValue("$hypervVmId", result.HyperVVmId ?? (object)DBNull.Value);
                // An empty algorithm or fingerprint string is sent as NULL, so COALESCE keeps the
                // stored value instead of writing an empty string.
                command.Parameters.AddWithValue("$sshAlgorithm", result.SshHostKey?.Algorithm is { Length: > 0 } algorithm ? algorithm : DBNull.Value);
                command.Parameters.AddWithValue("$sshFingerprint", result.SshHostKey?.FingerprintSha256 is { Length: > 0 } fingerprint ? fingerprint : DBNull.Value);
                // When SshHostKey is null the whole expression is null and NULL is bound.
                // Otherwise ObservedAt is always written as a round-trip string.
                command.Parameters.AddWithValue("$sshObservedAt", (object?)result.SshHostKey?.ObservedAt.ToString("O") ?? DBNull.Value);
                // The storage reserved for a VM is committed once the VM stands, by the rule the
                // start applies to the ledger: provisioning and failed VMs keep their reservation.
                command.CommandText += ";\nUPDATE storage_allocations SET state='committed',updated_at=$updated WHERE vm_id=(SELECT vm_id FROM tasks WHERE id=$taskId) AND state='reserved' AND lower($state) NOT IN ('provisioning','failed')";
            }
            // $updated and $taskId are bound after the branch because both command texts use them.
            // In the non-delete branch the appended allocation statement reuses $state, so
            // 'Running' commits a reserved allocation while 'PROVISIONING' does not.
            command.Parameters.AddWithValue("$updated", now);
            command.Parameters.AddWithValue("$taskId", taskId);
            // All statements in the command text run in this one call, inside the transaction
            // opened above.
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the VM's storage allocation, or null if it has none. Only the first matching row is
    /// read.
    /// </summary>
    public async Task<StorageAllocationRecord?> GetStorageAllocationAsync(string vmId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT vm_id,task_id,storage_profile_id,system_bytes,data_bytes,state,created_at,updated_at FROM storage_allocations WHERE vm_id=$vmId";
        command.Parameters.AddWithValue("$vmId", vmId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // An empty result means no allocation exists for this VM, and null is returned instead of
        // throwing.
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        // Ordinals follow the SELECT column order, so reordering the SELECT requires matching
        // changes here. The timestamps are parsed from the strings stored in created_at and
        // updated_at.
        return new StorageAllocationRecord(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetInt64(3),
            reader.GetInt64(4),
            reader.GetString(5),
            DateTimeOffset.Parse(reader.GetString(6)),
            DateTimeOffset.Parse(reader.GetString(7)));
    }
}
