/*
 * Stores two kinds of agent state in SQLite: queued IP-expansion tasks that reserve extra
 * addresses on a VM's external NIC, and request nonces used to spot repeated requests.
 * SubmitIpExpansionAsync does all its work in one transaction on a single connection. It checks
 * the idempotency key, then the VM's state, then that no task is active, then the NIC. It then
 * validates and inserts each address, enforces the 16-address limit, and inserts the task before
 * committing. Any throw before the commit leaves the transaction uncommitted, so the address rows
 * it inserted are discarded. TryRecordNonceAsync commits only when its insert adds a row.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using ZenriZa.HyperV.Agent.Contracts;
using Microsoft.Data.Sqlite;

namespace ZenriZa.HyperV.Agent.Infrastructure;

public sealed partial class AgentRepository
{
    public async Task<SubmissionResult> SubmitIpExpansionAsync(string key, string vmId, string hash, int nicIndex,
        IReadOnlyList<AdditionalIpAddress> additions, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        // A known key short-circuits everything below: no address checks or inserts run, and the
        // stored task is returned.
        var existing = await GetTaskByIdempotencyAsync(connection, transaction, key, cancellationToken);
        if (existing != null)
        {
            if (existing.VmId != vmId || existing.Action != "ip-expand") throw new AgentConflictException("IDEMPOTENCY_SCOPE_MISMATCH", "The idempotency key belongs to another VM or operation.");
            var existingVm = await GetVmAsync(connection, transaction, vmId, cancellationToken) ?? throw new AgentNotFoundException("VM_NOT_FOUND", "The VM does not exist.");
            // The result is flagged as a repeat, and the last flag is true when the stored request
            // hash differs from the new one. Both hashes must be hex strings. FixedTimeEquals
            // compares them in constant time and returns false when their lengths differ.
            return new SubmissionResult(existing, existingVm, true, !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Convert.FromHexString(hash), Convert.FromHexString(existing.RequestHash)));
        }
        var vm = await GetVmAsync(connection, transaction, vmId, cancellationToken);
        // The pattern binds the non-null VM record to current, which is later returned with the
        // new task.
        if (vm is not (var current and not null)) throw new AgentNotFoundException("VM_NOT_FOUND", "The VM does not exist.");
        if (current.State is "Deleted" or "Cleaned" or "Migrated") throw new AgentConflictException("VM_UNAVAILABLE", "The VM is unavailable for IP expansion.");
        {
            var cmd = connection.CreateCommand();
            // The VM can have only one operation at a time, so any queued or running task of any
            // action blocks the submission.
            cmd.Transaction = transaction; cmd.CommandText = "SELECT COUNT(*) FROM tasks WHERE vm_id=$vm AND status IN ('queued','running')";
            cmd.Parameters.AddWithValue("$vm", vmId);
            if (Convert.ToInt64(await cmd.ExecuteScalarAsync(cancellationToken)) != 0) throw new AgentConflictException("VM_OPERATION_CONFLICT", "Another VM operation is queued or running.");
        }
        VmNicRecord nic;
        {
            var cmd = connection.CreateCommand();
            // The NIC must still exist at the same index with the external role; otherwise the
            // request no longer matches what was previewed.
            cmd.Transaction = transaction; cmd.CommandText = "SELECT * FROM vm_nics WHERE vm_id=$vm AND nic_index=$nic AND network_role='external'";
            cmd.Parameters.AddWithValue("$vm", vmId); cmd.Parameters.AddWithValue("$nic", nicIndex);
            await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
            if (!await r.ReadAsync(cancellationToken)) throw new AgentConflictException("EXTERNAL_NIC_INVALID", "The external NIC changed after preview.");
            nic = ReadVmNic(r);
        }
        try
        {
            // Addresses already stored on the NIC are checked again together with the new ones, so
            // a changed primary address or gateway is also caught here.
            foreach (var item in nic.AdditionalIpAddresses.Concat(additions))
            {
                if (item.IpAddress == nic.IpAddress) throw new AgentConflictException("IP_PRIMARY_CONFLICT", "The primary IP address cannot be appended.");
                if (item.IpAddress == nic.Gateway) throw new AgentConflictException("IP_GATEWAY_CONFLICT", "The configured gateway cannot be assigned to the guest.");
                if (await HasPersistedIpConflictAsync(connection, transaction, vmId, nicIndex, item, cancellationToken)) throw new AgentConflictException("IP_ADDRESS_CONFLICT", "The IP is already persisted for another VM/NIC or with a different prefix.");
                var ipCmd = connection.CreateCommand();
                ipCmd.Transaction = transaction; ipCmd.CommandText = "SELECT vm_id,nic_index,prefix_length,is_primary FROM vm_nic_ip_addresses WHERE ip_address=$ip";
                ipCmd.Parameters.AddWithValue("$ip", item.IpAddress);
                bool sameExists = false;
                await using (var ipReader = await ipCmd.ExecuteReaderAsync(cancellationToken))
                {
                    if (await ipReader.ReadAsync(cancellationToken))
                    {
                        // A stored row is accepted only if it is on this VM and NIC, has the same
                        // prefix and is not primary; any other row means the address belongs
                        // elsewhere.
                        if (ipReader.GetString(0) != vmId || ipReader.GetInt32(1) != nicIndex || ipReader.GetInt32(2) != item.PrefixLength || ipReader.GetInt32(3) != 0) throw new AgentConflictException("IP_ADDRESS_CONFLICT", "An IP is already assigned/reserved or has a different prefix.");
                        sameExists = true;
                    }
                }
                // Rows already stored are skipped rather than inserted again. A duplicate inside
                // additions is skipped on its second pass because the first pass inserted it in
                // this same transaction.
                if (sameExists) continue;
                var insert = connection.CreateCommand();
                insert.Transaction = transaction;
                // The new ip_index is one above the highest index on this VM and NIC. With indices
                // 1 and 2 present it becomes 3, and with no rows COALESCE gives 0 + 1 = 1.
                insert.CommandText = "INSERT INTO vm_nic_ip_addresses(vm_id,nic_index,ip_index,ip_address,prefix_length,is_primary) SELECT $vm,$nic,COALESCE(MAX(ip_index),0)+1,$ip,$prefix,0 FROM vm_nic_ip_addresses WHERE vm_id=$vm AND nic_index=$nic";
                insert.Parameters.AddWithValue("$vm", vmId); insert.Parameters.AddWithValue("$nic", nicIndex);
                insert.Parameters.AddWithValue("$ip", item.IpAddress); insert.Parameters.AddWithValue("$prefix", item.PrefixLength);
                await insert.ExecuteNonQueryAsync(cancellationToken);
            }
            {
                var countCmd = connection.CreateCommand();
                countCmd.Transaction = transaction;
                countCmd.CommandText = "SELECT COUNT(*) FROM vm_nic_ip_addresses WHERE vm_id=$vm AND nic_index=$nic AND is_primary=0";
                countCmd.Parameters.AddWithValue("$vm", vmId);
                countCmd.Parameters.AddWithValue("$nic", nicIndex);
                // The count runs after the inserts, so it covers old and new addresses together.
                // For example, 14 stored plus 3 new gives 17, which throws and discards all three
                // inserts.
                if (Convert.ToInt64(await countCmd.ExecuteScalarAsync(cancellationToken)) > 16)
                    throw new AgentConflictException("IP_ADDRESS_LIMIT", "Confirmed and reserved additional IP addresses together cannot exceed 16.");
            }
            var now = DateTimeOffset.UtcNow; var id = Guid.NewGuid().ToString();
            // The task starts queued with attempt 0 and a maximum of one attempt. It stores the
            // idempotency key and hash so a repeated submission finds it at the idempotency check.
            var task = new TaskRecord(id, vmId, "ip-expand", "queued", "queued_ip_expansion", 0, 0, 1, null, null, null, key, hash, now, now);
            var taskCmd = connection.CreateCommand();
            taskCmd.Transaction = transaction;
            taskCmd.CommandText = "INSERT INTO tasks(id,vm_id,action,status,stage,progress,attempt,max_attempts,error_code,error_message,result_json,idempotency_key,request_hash,created_at,updated_at) VALUES($id,$vmId,$action,$status,$stage,$progress,$attempt,$maxAttempts,NULL,NULL,NULL,$idempotencyKey,$requestHash,$createdAt,$updatedAt)";
            AddTaskParameters(taskCmd, task);
            await taskCmd.ExecuteNonQueryAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return new SubmissionResult(task, current, false, false);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            throw new AgentConflictException("IP_ADDRESS_CONFLICT", "The IP address or idempotency key is already reserved.", ex);
        }
    }

    // ── Agent Auth: Nonce 管理 ──────────────────────────────────────

    /// <summary>
    /// 使用 INSERT OR IGNORE 尝试登记 Nonce。
    /// 返回 true 表示 Nonce 首次出现（可以接受请求）；
    /// 返回 false 表示 Nonce 已存在（重放攻击，应拒绝请求）。
    /// </summary>
    public async Task<bool> TryRecordNonceAsync(
        long timestamp,
        string apiKey,
        string nonce,
        int retentionSeconds,
        CancellationToken cancellationToken)
    {
        // The nonce row expires retentionSeconds after now; for example, 300 gives a time five
        // minutes ahead.
        var expireAt = DateTimeOffset.UtcNow.AddSeconds(retentionSeconds);
        // apiKey 的 SHA-256 不可逆脱敏存储，避免日志泄漏
        var apiKeySha256 = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(apiKey)));

        await using var connection = await OpenAsync(cancellationToken);
        // The cast is needed because BeginTransactionAsync returns a general DbTransaction, while
        // the command's Transaction property takes a SqliteTransaction.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);

        var command = connection.CreateCommand();
        command.Transaction = transaction;
        // INSERT OR IGNORE reports zero affected rows instead of failing when the row hits a
        // uniqueness or other ignorable constraint, so the affected count alone tells first sight
        // from repeat.
        command.CommandText = """
            INSERT OR IGNORE INTO agent_request_nonces(request_id, api_key_sha256, timestamp, expire_at, created_at)
            VALUES($requestId, $apiKeySha256, $timestamp, $expireAt, $createdAt)
            """;
        command.Parameters.AddWithValue("$requestId", nonce);
        command.Parameters.AddWithValue("$apiKeySha256", apiKeySha256);
        command.Parameters.AddWithValue("$timestamp", timestamp);
        // Both times are stored as round-trip ISO 8601 text in UTC.
        command.Parameters.AddWithValue("$expireAt", expireAt.ToString("o"));
        command.Parameters.AddWithValue("$createdAt", DateTimeOffset.UtcNow.ToString("o"));
        var affected = await command.ExecuteNonQueryAsync(cancellationToken);
        if (affected > 0)
        {
            await transaction.CommitAsync(cancellationToken);
            return true;
        }

        // Nothing was written, so the transaction is rolled back and the caller gets false.
        await transaction.RollbackAsync(cancellationToken);
        return false;
    }
}
