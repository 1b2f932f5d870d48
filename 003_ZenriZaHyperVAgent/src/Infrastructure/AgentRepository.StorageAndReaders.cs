/*
 * Stores and reads the agent's SQLite state: per-VM storage allocations and their data disks,
 * capacity totals per storage profile, and rows of tasks, VMs, NICs, metric samples, security
 * policies and network locks mapped into records. Each public method here opens its own connection
 * through OpenAsync and disposes it on return. The private lookups instead take the caller's
 * connection and transaction, so they can run inside a larger unit of work.
 * GetStorageReconciliationTargetsAsync picks the allocations that ReconcileStorageAllocationAsync
 * may rewrite, and that method updates an allocation's totals and its disk rows together in one
 * transaction.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenriZa.HyperV.Agent.Contracts;
using Microsoft.Data.Sqlite;

namespace ZenriZa.HyperV.Agent.Infrastructure;

public sealed partial class AgentRepository
{
    /// <summary>
    /// Returns one record per data disk of the VM, sorted by disk_index, so index 0 ("data1" as
    /// written by reconciliation) comes first. A VM with no disk rows yields an empty list, not
    /// null.
    /// </summary>
    public async Task<IReadOnlyList<StorageAllocationDiskRecord>> GetStorageAllocationDisksAsync(
        string vmId,
        CancellationToken cancellationToken = default)
    {
        // The reader is declared after the connection, so the await using declarations dispose the
        // reader first and the connection last.
        await using var connection = await OpenAsync(
            cancellationToken);
        var command = connection.CreateCommand();
        command.CommandText =
            "SELECT vm_id,disk_index,label,size_bytes FROM storage_allocation_disks " +
            "WHERE vm_id=$vmId ORDER BY disk_index";
        command.Parameters.AddWithValue("$vmId", vmId);
        var result =
            new List<StorageAllocationDiskRecord>();
        await using var reader =
            await command.ExecuteReaderAsync(
                cancellationToken);
        while (await reader.ReadAsync(
            cancellationToken))
        {
            result.Add(
                new StorageAllocationDiskRecord(
                    reader.GetString(0),
                    reader.GetInt32(1),
                    reader.GetString(2),
                    reader.GetInt64(3)));
        }

        return result;
    }

    /// <summary>
    /// Selects allocations in the committed state whose VM row exists and is not deleted, cleaned
    /// or migrated, skipping any VM that still has a disk expansion reservation in the 'reserved'
    /// state. The inner join drops allocations that have no matching vms row. Allocation and VM
    /// states are compared through lower(), but the reservation state is compared exactly as
    /// stored. Results are ordered by VM name.
    /// </summary>
    public async Task<IReadOnlyList<StorageReconciliationTarget>>
        GetStorageReconciliationTargetsAsync(
            CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(
            cancellationToken);
        var command = connection.CreateCommand();
        command.CommandText = """
            SELECT a.vm_id,v.name,a.storage_profile_id,a.state
            FROM storage_allocations a
            JOIN vms v ON v.id=a.vm_id
            WHERE lower(a.state)='committed' AND lower(v.state) NOT IN ('deleted','cleaned','migrated')
              AND NOT EXISTS(SELECT 1 FROM disk_expansion_reservations r WHERE r.vm_id=a.vm_id AND r.state='reserved')
            ORDER BY v.name
            """;
        var result =
            new List<StorageReconciliationTarget>();
        await using var reader =
            await command.ExecuteReaderAsync(
                cancellationToken);
        while (await reader.ReadAsync(
            cancellationToken))
        {
            result.Add(
                new(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3)));
        }

        return result;
    }

    /// <summary>
    /// Replaces the committed allocation's byte totals and its full set of data disk rows in one
    /// transaction. Example: systemBytes 40 GiB and dataDiskBytes [100 GiB, 200 GiB] give
    /// data_bytes 300 GiB and two disk rows: index 0 labelled data1 and index 1 labelled data2. An
    /// empty list is accepted: data_bytes becomes 0 and every disk row for the VM is removed.
    /// </summary>
    public async Task ReconcileStorageAllocationAsync(
        string vmId,
        long systemBytes,
        IReadOnlyList<long> dataDiskBytes,
        CancellationToken cancellationToken = default)
    {
        // A zero or negative system size or any non-positive disk size is rejected before the
        // database is touched; both cases are reported under the systemBytes parameter name.
        if (systemBytes <= 0 || dataDiskBytes.Any(x => x <= 0))
        {
            throw new ArgumentOutOfRangeException(
                nameof(systemBytes));
        }

        await using var connection = await OpenAsync(
            cancellationToken);
        await using var transaction =
            (SqliteTransaction)await connection
                .BeginTransactionAsync(
                    cancellationToken);
        // Round-trip "O" format keeps the offset and full precision, which DateTimeOffset.Parse in
        // the readers below reads back.
        var updated =
            DateTimeOffset.UtcNow.ToString("O");
        {
            var command =
                connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "UPDATE storage_allocations SET system_bytes=$systemBytes,data_bytes=$dataBytes,updated_at=$updated " +
                "WHERE vm_id=$vmId AND lower(state)='committed'";
            command.Parameters.AddWithValue(
                "$systemBytes",
                systemBytes);
            command.Parameters.AddWithValue(
                "$dataBytes",
                dataDiskBytes.Sum());
            command.Parameters.AddWithValue(
                "$updated",
                updated);
            command.Parameters.AddWithValue(
                "$vmId",
                vmId);
            // Exactly one updated row is required. Zero rows means no committed allocation exists
            // for the VM. On throw the transaction is disposed without commit, so nothing from
            // this call persists.
            if (await command.ExecuteNonQueryAsync(
                cancellationToken) != 1)
            {
                throw new InvalidOperationException(
                    "Committed storage allocation " +
                    "was not found during " +
                    "reconciliation.");
            }
        }

        {
            // Deleting all existing disk rows before inserting means disks no longer in the list
            // disappear and indexes are renumbered from 0 without key clashes.
            var command =
                connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "DELETE FROM storage_allocation_disks " +
                "WHERE vm_id=$vmId";
            command.Parameters.AddWithValue(
                "$vmId",
                vmId);
            await command.ExecuteNonQueryAsync(
                cancellationToken);
        }

        for (var index = 0;
             index < dataDiskBytes.Count;
             index++)
        {
            var command =
                connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "INSERT INTO " +
                "storage_allocation_disks(" +
                "vm_id,disk_index,label,size_bytes) " +
                "VALUES($vmId,$index,$label," +
                "$sizeBytes)";
            command.Parameters.AddWithValue(
                "$vmId",
                vmId);
            command.Parameters.AddWithValue(
                "$index",
                index);
            // Labels are 1-based while disk_index is 0-based: index 2 becomes "data3".
            command.Parameters.AddWithValue(
                "$label",
                "data" + (index + 1));
            command.Parameters.AddWithValue(
                "$sizeBytes",
                dataDiskBytes[index]);
            await command.ExecuteNonQueryAsync(
                cancellationToken);
        }

        // Until this commit neither the update, the delete nor the inserts are visible;
        // cancellation or failure earlier rolls back all three together.
        await transaction.CommitAsync(
            cancellationToken);
    }

    /// <summary>
    /// Sums sizes for one storage profile across allocations and disk expansion reservations,
    /// keeping system and data bytes apart and splitting each into reserved and committed. In each
    /// StorageCapacityUsage the first value is the reserved sum and the second the committed sum.
    /// Example: a committed allocation with 40 system and 100 data bytes, plus a reserved expansion
    /// with 0 system and 50 data bytes, gives System(0, 40) and Data(50, 100).
    /// </summary>
    public async Task<(StorageCapacityUsage
        System, StorageCapacityUsage Data)>
        GetStorageCapacityUsageAsync(
            string storageProfileId,
            CancellationToken cancellationToken =
                default)
    {
        await using var connection = await OpenAsync(
            cancellationToken);
        var command = connection.CreateCommand();
        command.CommandText = """
            SELECT
              COALESCE(SUM(CASE WHEN lower(state)='reserved' THEN system_bytes ELSE 0 END),0),
              COALESCE(SUM(CASE WHEN lower(state)='committed' THEN system_bytes ELSE 0 END),0),
              COALESCE(SUM(CASE WHEN lower(state)='reserved' THEN data_bytes ELSE 0 END),0),
              COALESCE(SUM(CASE WHEN lower(state)='committed' THEN data_bytes ELSE 0 END),0)
            FROM (SELECT storage_profile_id,system_bytes,data_bytes,state FROM storage_allocations
                  UNION ALL SELECT storage_profile_id,system_bytes,data_bytes,state FROM disk_expansion_reservations)
            WHERE storage_profile_id=$profileId AND lower(state) IN ('reserved','committed')
            """;
        command.Parameters.AddWithValue(
            "$profileId",
            storageProfileId);
        await using var reader =
            await command.ExecuteReaderAsync(
                cancellationToken);
        // An aggregate without GROUP BY always yields exactly one row, and COALESCE turns an empty
        // match into 0, so the row can be read without checking the result of ReadAsync.
        await reader.ReadAsync(cancellationToken);
        return new(
            new StorageCapacityUsage(
                reader.GetInt64(0),
                reader.GetInt64(1)),
            new StorageCapacityUsage(
                reader.GetInt64(2),
                reader.GetInt64(3)));
    }

    /// <summary>
    /// Converts gibibytes to bytes, passing null through. Example: 2 becomes 2,147,483,648. checked
    /// makes values beyond long's range throw OverflowException instead of wrapping.
    /// </summary>
    private static long? ToBytes(long? valueGb)
        => valueGb is null
            ? null
            : checked(valueGb.Value * 1024L * 1024L * 1024L);

    /// <summary>
    /// The connection is returned already open; the caller owns it and must dispose it.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    private static async Task EnsureColumnAsync(
        SqliteConnection connection,
        string table,
        string column,
        string definition,
        CancellationToken cancellationToken)
    {
        var inspect = connection.CreateCommand();
        inspect.CommandText = $"PRAGMA table_info({table})";
        var found = false;
        // The reader is closed by this block before the ALTER TABLE command runs on the same
        // connection.
        await using (var reader = await inspect.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                if (reader.GetString(reader.GetOrdinal("name")).Equals(
                    column,
                    StringComparison.OrdinalIgnoreCase))
                {
                    found = true;
                    break;
                }
            }
        }

        if (found)
        {
            return;
        }

        var migrate = connection.CreateCommand();
        migrate.CommandText = $"ALTER TABLE {table} " +
                              $"ADD COLUMN {column} {definition}";
        await migrate.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Runs one statement on a fresh connection without a transaction. $updated is always bound to
    /// the current UTC time in "O" format before the caller's callback adds its own parameters, so
    /// any SQL passed here can refer to $updated without binding it.
    /// </summary>
    private async Task ExecuteAsync(
        string sql,
        Action<SqliteCommand> addParameters,
        CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        addParameters(command);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Looks up a task by idempotency key inside the caller's transaction. Only the first row is
    /// read, and null means no task has that key yet.
    /// </summary>
    private static async Task<TaskRecord?> GetTaskByIdempotencyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string key,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT * FROM tasks WHERE idempotency_key=$key";
        command.Parameters.AddWithValue("$key", key);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadTask(reader) : null;
    }

    /// <summary>
    /// Fetches one task by id within the caller's transaction, returning null when no row matches.
    /// </summary>
    private static async Task<TaskRecord?> GetTaskAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string id,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT * FROM tasks WHERE id=$id";
        command.Parameters.AddWithValue("$id", id);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadTask(reader) : null;
    }

    /// <summary>
    /// Fetches one VM by exact id within the caller's transaction, returning null when no row
    /// matches.
    /// </summary>
    private static async Task<VmRecord?> GetVmAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string id,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT * FROM vms WHERE id=$id";
        command.Parameters.AddWithValue("$id", id);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadVm(reader) : null;
    }

    /// <summary>
    /// Accepts an id, an order id or a name. The id must match exactly, while order id and name
    /// match with NOCASE, which in SQLite folds only ASCII letters. When several rows match, the
    /// ORDER BY ranks an id match first, then an order id match, then a name match, and LIMIT 1
    /// keeps the best. For example, if "web1" is one VM's order_id and another VM's name, the first
    /// VM is returned.
    /// </summary>
    private static async Task<VmRecord?> ResolveVmAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string reference,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT * FROM vms
            WHERE id=$reference OR order_id=$reference COLLATE NOCASE OR name=$reference COLLATE NOCASE
            ORDER BY CASE
                WHEN id=$reference THEN 0
                WHEN order_id=$reference COLLATE NOCASE THEN 1
                WHEN name=$reference COLLATE NOCASE THEN 2
                ELSE 3
            END
            LIMIT 1
            """;
        command.Parameters.AddWithValue("$reference", reference);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadVm(reader) : null;
    }

    /// <summary>
    /// Columns are found by name through GetOrdinal, so the column order of SELECT * does not
    /// matter, but every named column must be present. Timestamps are stored as text and parsed
    /// back into DateTimeOffset.
    /// </summary>
    private static TaskRecord ReadTask(SqliteDataReader reader) =>
        new(
            reader.GetString(reader.GetOrdinal("id")),
            reader.GetString(reader.GetOrdinal("vm_id")),
            reader.GetString(reader.GetOrdinal("action")),
            reader.GetString(reader.GetOrdinal("status")),
            reader.GetString(reader.GetOrdinal("stage")),
            reader.GetInt32(reader.GetOrdinal("progress")),
            reader.GetInt32(reader.GetOrdinal("attempt")),
            reader.GetInt32(reader.GetOrdinal("max_attempts")),
            GetNullable(reader, "error_code"),
            GetNullable(reader, "error_message"),
            GetNullable(reader, "result_json"),
            reader.GetString(reader.GetOrdinal("idempotency_key")),
            reader.GetString(reader.GetOrdinal("request_hash")),
            DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("created_at"))),
            DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("updated_at"))));

    /// <summary>
    /// A stored JSON null for the allowed source CIDRs becomes an empty array, so the record never
    /// holds a null list.
    /// </summary>
    private static VmRecord ReadVm(SqliteDataReader reader) =>
        new(
            reader.GetString(reader.GetOrdinal("id")),
            reader.GetString(reader.GetOrdinal("order_id")),
            reader.GetInt64(reader.GetOrdinal("customer_id")),
            reader.GetString(reader.GetOrdinal("name")),
            reader.GetString(reader.GetOrdinal("plan_code")),
            reader.GetString(reader.GetOrdinal("image_code")),
            reader.GetString(reader.GetOrdinal("storage_profile_id")),
            reader.GetString(reader.GetOrdinal("guest_os")),
            reader.GetString(reader.GetOrdinal("admin_username")),
            reader.GetString(reader.GetOrdinal("provisioning_mode")),
            reader.GetInt32(reader.GetOrdinal("cpu")),
            reader.GetInt32(reader.GetOrdinal("memory_mb")),
            reader.GetInt32(reader.GetOrdinal("disk_gb")),
            reader.GetString(reader.GetOrdinal("network_id")),
            reader.GetString(reader.GetOrdinal("ip_address")),
            reader.GetString(reader.GetOrdinal("remote_protocol")),
            reader.GetInt32(reader.GetOrdinal("remote_port")),
            JsonSerializer.Deserialize<string[]>(
                reader.GetString(reader.GetOrdinal("remote_allowed_source_cidrs_json"))) ?? [],
            reader.GetString(reader.GetOrdinal("state")),
            GetNullable(reader, "hyperv_vm_id"),
            DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("created_at"))),
            DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("updated_at"))),
            GetNullable(reader, "ssh_host_key_algorithm"),
            GetNullable(reader, "ssh_host_key_fingerprint_sha256"),
            GetNullableDateTimeOffset(reader, "ssh_host_key_observed_at"));

    /// <summary>
    /// DNS servers and additional addresses are stored as JSON text; a JSON null for either becomes
    /// an empty array.
    /// </summary>
    private static VmNicRecord ReadVmNic(SqliteDataReader reader) =>
        new(
            reader.GetString(reader.GetOrdinal("vm_id")),
            reader.GetInt32(reader.GetOrdinal("nic_index")),
            reader.GetString(reader.GetOrdinal("adapter_name")),
            reader.GetString(reader.GetOrdinal("network_id")),
            reader.GetString(reader.GetOrdinal("network_role")),
            reader.GetString(reader.GetOrdinal("ip_address")),
            reader.GetInt32(reader.GetOrdinal("prefix_length")),
            GetNullable(reader, "gateway"),
            JsonSerializer.Deserialize<string[]>(
                reader.GetString(reader.GetOrdinal("dns_servers_json"))) ?? [],
            JsonSerializer.Deserialize<AdditionalIpAddress[]>(
                reader.GetString(reader.GetOrdinal("additional_ip_addresses_json"))) ?? []);

    /// <summary>
    /// Unlike the other readers this one reads by position, so the caller's SELECT must return its
    /// twelve columns in exactly this order. Column 1 holds Unix milliseconds, column 3 is an
    /// integer flag where any nonzero value means true, columns 4 to 6 may be NULL, and column 11
    /// is a JSON string array.
    /// </summary>
    private static VmMetricSample ReadVmMetricSample(SqliteDataReader reader)
    {
        var vmId = reader.GetString(0);
        var observedAt = DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1));
        var state = reader.GetString(2);
        var uptimeSufficient = reader.GetInt32(3) != 0;
        var cpu = reader.IsDBNull(4) ? (double?)null : reader.GetDouble(4);
        var memory = reader.IsDBNull(5) ? (long?)null : reader.GetInt64(5);
        var availableMemory = reader.IsDBNull(6) ? (long?)null : reader.GetInt64(6);
        return new(
            vmId,
            observedAt,
            state,
            uptimeSufficient,
            cpu,
            memory,
            availableMemory,
            reader.GetInt64(7),
            reader.GetInt64(8),
            reader.GetInt64(9),
            reader.GetInt64(10),
            JsonSerializer.Deserialize<string[]>(reader.GetString(11)) ?? []);
    }

    /// <summary>
    /// preserve_remote_access is stored as an integer, and any nonzero value reads as true.
    /// rules_json holding a JSON null yields an empty rule list.
    /// </summary>
    private static SecurityPolicyRecord ReadSecurityPolicy(SqliteDataReader reader) =>
        new(
            reader.GetString(reader.GetOrdinal("vm_id")),
            reader.GetString(reader.GetOrdinal("security_group_id")),
            reader.GetInt32(reader.GetOrdinal("revision")),
            reader.GetString(reader.GetOrdinal("default_inbound_action")),
            reader.GetString(reader.GetOrdinal("default_outbound_action")),
            reader.GetInt32(reader.GetOrdinal("preserve_remote_access")) != 0,
            JsonSerializer.Deserialize<List<SecurityPolicyRuleDefinition>>(
                reader.GetString(reader.GetOrdinal("rules_json"))) ?? [],
            reader.GetString(reader.GetOrdinal("policy_hash")),
            reader.GetString(reader.GetOrdinal("managed_acl_hash")),
            reader.GetInt32(reader.GetOrdinal("applied_rule_count")),
            reader.GetString(reader.GetOrdinal("status")),
            GetNullable(reader, "last_task_id"),
            GetNullableDateTimeOffset(reader, "applied_at"),
            DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("updated_at"))));

    /// <summary>
    /// The enabled flag follows the same integer convention, where nonzero means true. The last
    /// task, error code, error message and applied time are optional and may be null.
    /// </summary>
    private static NetworkLockRecord ReadNetworkLock(SqliteDataReader reader) =>
        new(
            reader.GetString(reader.GetOrdinal("vm_id")),
            reader.GetInt32(reader.GetOrdinal("enabled")) != 0,
            reader.GetString(reader.GetOrdinal("reason")),
            reader.GetString(reader.GetOrdinal("status")),
            GetNullable(reader, "last_task_id"),
            GetNullable(reader, "last_error_code"),
            GetNullable(reader, "last_error_message"),
            GetNullableDateTimeOffset(reader, "applied_at"),
            DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("updated_at"))));

    /// <summary>
    /// Resolves the column by name and maps a database NULL to a C# null. A non-NULL value is read
    /// with GetString.
    /// </summary>
    private static string? GetNullable(SqliteDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }
}
