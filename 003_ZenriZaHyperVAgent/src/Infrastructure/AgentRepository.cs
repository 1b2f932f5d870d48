/*
 * Keeps the Hyper-V agent's state in a single SQLite file: virtual machines, their NICs and IP
 * assignments, queued tasks, storage reservations, metric samples and used request nonces. The
 * constructor fixes one pooled, shared-cache connection string, and each public method opens its
 * own connection through OpenAsync. InitializeAsync creates the schema, brings older databases up
 * to date and backfills derived tables, so it is expected to run before the other methods that
 * read and write those tables. CreateOrReplayAsync either returns the task already stored for an
 * idempotency key or writes a new VM, NICs, addresses, create task and storage reservation in one
 * transaction, checking capacity quotas before commit. TryRegisterNonceAsync records each (api
 * key, nonce) pair once within a retention window.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using ZenriZa.HyperV.Agent.Contracts;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenriZa.HyperV.Agent.Infrastructure;

public sealed partial class AgentRepository
{
    /// <summary>
    /// Built once in the constructor and reused for every connection, so all methods share the same
    /// file, cache mode and pool.
    /// </summary>
    private readonly string connectionString;
    /// <summary>
    /// Snapshot of the agent options taken at construction; CreateOrReplayAsync reads its
    /// configured networks and storage profiles.
    /// </summary>
    private readonly AgentOptions options;

    /// <summary>
    /// Reads options.Value once, so this instance keeps the values it saw at construction. The
    /// database directory is created eagerly, so opening the file later does not fail on a missing
    /// folder.
    /// </summary>
    public AgentRepository(IOptions<AgentOptions> options)
    {
        this.options = options.Value;
        var path = this.options.DatabasePath;
        // Directory.CreateDirectory does nothing when the folder already exists; a path with no
        // parent directory, such as a root, gets the InvalidOperationException instead.
        Directory.CreateDirectory(Path.GetDirectoryName(path)
            ?? throw new InvalidOperationException("DatabasePath has no parent directory."));

        // ReadWriteCreate creates the database file on first open; shared cache with pooling lets
        // this repository's connections reuse one in-process cache for the file.
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = true
        }.ToString();
    }

    /// <summary>
    /// Safe to run at every start: tables and indexes use IF NOT EXISTS, missing columns are added
    /// one by one, and the data steps use INSERT OR IGNORE or guarded updates. The order matters,
    /// because the backfill and ledger statements read columns that EnsureColumnAsync may have just
    /// added.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        var command = connection.CreateCommand();
        command.CommandText = """
        PRAGMA journal_mode=WAL;
        PRAGMA foreign_keys=ON;
        CREATE TABLE IF NOT EXISTS nonces(
            api_key TEXT NOT NULL,
            nonce TEXT NOT NULL,
            created_at INTEGER NOT NULL,
            PRIMARY KEY(api_key, nonce)
        );
        CREATE TABLE IF NOT EXISTS vms(
            id TEXT PRIMARY KEY,
            order_id TEXT NOT NULL UNIQUE,
            customer_id INTEGER NOT NULL,
            name TEXT NOT NULL UNIQUE,
            plan_code TEXT NOT NULL,
            image_code TEXT NOT NULL,
            storage_profile_id TEXT NOT NULL DEFAULT 'default',
            guest_os TEXT NOT NULL DEFAULT 'windows',
            admin_username TEXT NOT NULL DEFAULT 'Administrator',
            provisioning_mode TEXT NOT NULL DEFAULT 'windows-unattend',
            cpu INTEGER NOT NULL,
            memory_mb INTEGER NOT NULL,
            disk_gb INTEGER NOT NULL,
            network_id TEXT NOT NULL,
            ip_address TEXT NOT NULL UNIQUE,
            remote_protocol TEXT NOT NULL DEFAULT 'rdp',
            remote_port INTEGER NOT NULL DEFAULT 3389,
            remote_allowed_source_cidrs_json TEXT NOT NULL DEFAULT '[]',
            ssh_host_key_algorithm TEXT,
            ssh_host_key_fingerprint_sha256 TEXT,
            ssh_host_key_observed_at TEXT,
            state TEXT NOT NULL,
            hyperv_vm_id TEXT,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS vm_nics(
            vm_id TEXT NOT NULL,
            nic_index INTEGER NOT NULL,
            adapter_name TEXT NOT NULL,
            network_id TEXT NOT NULL,
            network_role TEXT NOT NULL,
            ip_address TEXT NOT NULL,
            prefix_length INTEGER NOT NULL,
            gateway TEXT,
            dns_servers_json TEXT NOT NULL,
            additional_ip_addresses_json TEXT NOT NULL DEFAULT '[]',
            PRIMARY KEY(vm_id, nic_index),
            UNIQUE(vm_id, adapter_name),
            UNIQUE(network_id, ip_address),
            FOREIGN KEY(vm_id) REFERENCES vms(id) ON DELETE CASCADE
        );
        CREATE TABLE IF NOT EXISTS vm_nic_ip_addresses(
            vm_id TEXT NOT NULL,
            nic_index INTEGER NOT NULL,
            ip_index INTEGER NOT NULL,
            ip_address TEXT NOT NULL COLLATE NOCASE UNIQUE,
            prefix_length INTEGER NOT NULL,
            is_primary INTEGER NOT NULL,
            PRIMARY KEY(vm_id, nic_index, ip_index),
            FOREIGN KEY(vm_id, nic_index) REFERENCES vm_nics(vm_id, nic_index) ON DELETE CASCADE
        );
        CREATE TABLE IF NOT EXISTS vm_security_policies(
            vm_id TEXT PRIMARY KEY,
            security_group_id TEXT NOT NULL,
            revision INTEGER NOT NULL,
            default_inbound_action TEXT NOT NULL,
            default_outbound_action TEXT NOT NULL,
            preserve_remote_access INTEGER NOT NULL,
            rules_json TEXT NOT NULL,
            policy_hash TEXT NOT NULL,
            managed_acl_hash TEXT NOT NULL,
            applied_rule_count INTEGER NOT NULL,
            status TEXT NOT NULL,
            last_task_id TEXT,
            applied_at TEXT,
            updated_at TEXT NOT NULL,
            FOREIGN KEY(vm_id) REFERENCES vms(id) ON DELETE CASCADE
        );
        CREATE TABLE IF NOT EXISTS vm_network_locks(
            vm_id TEXT PRIMARY KEY,
            enabled INTEGER NOT NULL,
            reason TEXT NOT NULL,
            status TEXT NOT NULL,
            last_task_id TEXT,
            last_error_code TEXT,
            last_error_message TEXT,
            applied_at TEXT,
            updated_at TEXT NOT NULL,
            FOREIGN KEY(vm_id) REFERENCES vms(id) ON DELETE CASCADE
        );
        CREATE TABLE IF NOT EXISTS tasks(
            id TEXT PRIMARY KEY,
            vm_id TEXT NOT NULL,
            action TEXT NOT NULL,
            status TEXT NOT NULL,
            stage TEXT NOT NULL,
            progress INTEGER NOT NULL,
            attempt INTEGER NOT NULL,
            max_attempts INTEGER NOT NULL,
            error_code TEXT,
            error_message TEXT,
            result_json TEXT,
            idempotency_key TEXT NOT NULL UNIQUE,
            request_hash TEXT NOT NULL,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL,
            FOREIGN KEY(vm_id) REFERENCES vms(id)
        );
        CREATE TABLE IF NOT EXISTS failed_task_cleanups(
            task_id TEXT PRIMARY KEY,
            vm_id TEXT NOT NULL,
            order_id TEXT NOT NULL,
            vm_name TEXT NOT NULL,
            cleaned_at TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS storage_allocations(
            vm_id TEXT PRIMARY KEY,
            task_id TEXT NOT NULL UNIQUE,
            storage_profile_id TEXT NOT NULL,
            system_bytes INTEGER NOT NULL,
            data_bytes INTEGER NOT NULL,
            state TEXT NOT NULL,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL,
            FOREIGN KEY(vm_id) REFERENCES vms(id)
        );
        CREATE TABLE IF NOT EXISTS storage_allocation_disks(
            vm_id TEXT NOT NULL,
            disk_index INTEGER NOT NULL,
            label TEXT NOT NULL,
            size_bytes INTEGER NOT NULL,
            PRIMARY KEY(vm_id,disk_index),
            FOREIGN KEY(vm_id) REFERENCES storage_allocations(vm_id) ON DELETE CASCADE
        );
        CREATE TABLE IF NOT EXISTS vm_metric_samples(
            vm_id TEXT NOT NULL,
            sampled_at INTEGER NOT NULL,
            vm_state TEXT NOT NULL,
            metrics_available INTEGER NOT NULL,
            cpu_percent REAL,
            memory_used_bytes INTEGER,
            memory_total_bytes INTEGER,
            network_in_bytes_per_second INTEGER NOT NULL,
            network_out_bytes_per_second INTEGER NOT NULL,
            network_in_total_bytes INTEGER NOT NULL,
            network_out_total_bytes INTEGER NOT NULL,
            unavailable_metrics_json TEXT NOT NULL DEFAULT '[]',
            PRIMARY KEY(vm_id,sampled_at),
            FOREIGN KEY(vm_id) REFERENCES vms(id) ON DELETE CASCADE
        );
        CREATE INDEX IF NOT EXISTS ix_tasks_status ON tasks(status, created_at);
        CREATE TABLE IF NOT EXISTS disk_expansion_reservations(
            task_id TEXT PRIMARY KEY, vm_id TEXT NOT NULL, storage_profile_id TEXT NOT NULL,
            system_bytes INTEGER NOT NULL, data_bytes INTEGER NOT NULL, plan_json TEXT NOT NULL,
            state TEXT NOT NULL DEFAULT 'reserved', created_at TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_storage_allocations_profile_state ON storage_allocations(storage_profile_id,state);
        CREATE INDEX IF NOT EXISTS ix_vm_metric_samples_time ON vm_metric_samples(sampled_at);
        """;
        // The whole script goes through one ExecuteNonQueryAsync call; Microsoft.Data.Sqlite runs
        // the statements in sequence and stops at the first error.
        await command.ExecuteNonQueryAsync(cancellationToken);
        // CREATE TABLE IF NOT EXISTS leaves an existing table alone, so columns added to vms after
        // a database was first created are added here. The definitions repeat the CREATE TABLE
        // defaults, so old and new files end up with the same values for rows that predate the
        // column.
        await EnsureColumnAsync(connection, "vms", "storage_profile_id", "TEXT NOT NULL DEFAULT 'default'", cancellationToken);
        await EnsureColumnAsync(connection, "vms", "guest_os", "TEXT NOT NULL DEFAULT 'windows'", cancellationToken);
        await EnsureColumnAsync(connection, "vms", "admin_username", "TEXT NOT NULL DEFAULT 'Administrator'", cancellationToken);
        await EnsureColumnAsync(connection, "vms", "provisioning_mode", "TEXT NOT NULL DEFAULT 'windows-unattend'", cancellationToken);
        await EnsureColumnAsync(connection, "vms", "remote_protocol", "TEXT NOT NULL DEFAULT 'rdp'", cancellationToken);
        await EnsureColumnAsync(connection, "vms", "remote_port", "INTEGER NOT NULL DEFAULT 3389", cancellationToken);
        await EnsureColumnAsync(connection, "vms", "remote_allowed_source_cidrs_json", "TEXT NOT NULL DEFAULT '[]'", cancellationToken);
        await EnsureColumnAsync(connection, "vms", "ssh_host_key_algorithm", "TEXT", cancellationToken);
        await EnsureColumnAsync(connection, "vms", "ssh_host_key_fingerprint_sha256", "TEXT", cancellationToken);
        await EnsureColumnAsync(connection, "vms", "ssh_host_key_observed_at", "TEXT", cancellationToken);
        await EnsureColumnAsync(connection, "vm_nics", "additional_ip_addresses_json", "TEXT NOT NULL DEFAULT '[]'", cancellationToken);
        // Backfills one address row per NIC from the vm_nics primary address, as ip_index 0 with
        // is_primary 1. INSERT OR IGNORE skips NICs that already have that row and also any
        // address that would break the NOCASE UNIQUE ip_address column.
        var migrate = connection.CreateCommand();
        migrate.CommandText = """
        INSERT OR IGNORE INTO vm_nic_ip_addresses(vm_id,nic_index,ip_index,ip_address,prefix_length,is_primary)
        SELECT vm_id,nic_index,0,ip_address,prefix_length,1 FROM vm_nics;
        """;
        await migrate.ExecuteNonQueryAsync(cancellationToken);
        // For machines whose state is deleted in any letter case, this drops NIC and address rows
        // and rewrites the UNIQUE name and ip_address to 'deleted-' or 'deleted:' plus the id, so
        // a later order can reuse the hostname and address. The NOT LIKE 'deleted:%' guard makes
        // the rename apply once per machine.
        var cleanupDeletedAttachments = connection.CreateCommand();
        cleanupDeletedAttachments.CommandText = """
        DELETE FROM vm_nic_ip_addresses WHERE vm_id IN (SELECT id FROM vms WHERE lower(state)='deleted');
        DELETE FROM vm_nics WHERE vm_id IN (SELECT id FROM vms WHERE lower(state)='deleted');
        UPDATE vms
        SET name='deleted-' || id, ip_address='deleted:' || id
        WHERE lower(state)='deleted' AND ip_address NOT LIKE 'deleted:%';
        """;
        await cleanupDeletedAttachments.ExecuteNonQueryAsync(cancellationToken);
        // Gives every VM without a ledger row a storage_allocations entry. task_id is the VM's
        // earliest create task, or 'legacy:' plus the id when there is none. system_bytes is
        // disk_gb times 1073741824 (2^30), so 40 GB gives 42949672960, and data_bytes is 0. INSERT
        // OR IGNORE skips VMs that already have a row, since vm_id is the key.
        var migrateLedger = connection.CreateCommand();
        migrateLedger.CommandText = """
        INSERT OR IGNORE INTO storage_allocations(vm_id,task_id,storage_profile_id,system_bytes,data_bytes,state,created_at,updated_at)
        SELECT v.id,
               COALESCE((SELECT id FROM tasks WHERE vm_id=v.id AND action='create' ORDER BY created_at LIMIT 1),'legacy:' || v.id),
               v.storage_profile_id,
               v.disk_gb * 1073741824,
               0,
               CASE WHEN lower(v.state) IN ('deleted','cleaned') THEN 'released' WHEN lower(v.state) IN ('provisioning','failed') THEN 'reserved' ELSE 'committed' END,
               v.created_at,
               v.updated_at
        FROM vms v;
        """;
        await migrateLedger.ExecuteNonQueryAsync(cancellationToken);
        // Runs at every start and re-derives the state of every ledger row that still has a VM
        // from that VM's current state: deleted or cleaned gives released, provisioning or failed
        // gives reserved, and any other state gives committed. For example, a VM in Running
        // becomes committed. updated_at is copied from the VM, and rows whose VM is gone are left
        // untouched.
        var reconcileLegacyLedger = connection.CreateCommand();
        reconcileLegacyLedger.CommandText = """
        UPDATE storage_allocations
        SET state=CASE
            WHEN lower((SELECT state FROM vms WHERE id=storage_allocations.vm_id)) IN ('deleted','cleaned') THEN 'released'
            WHEN lower((SELECT state FROM vms WHERE id=storage_allocations.vm_id)) IN ('provisioning','failed') THEN 'reserved'
            ELSE 'committed'
        END,
        updated_at=COALESCE((SELECT updated_at FROM vms WHERE id=storage_allocations.vm_id),updated_at)
        WHERE EXISTS(SELECT 1 FROM vms WHERE id=storage_allocations.vm_id);
        """;
        await reconcileLegacyLedger.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns true the first time an (apiKey, nonce) pair is stored and false when the primary key
    /// already holds it. The purge and the insert share one transaction, so on the false path the
    /// uncommitted transaction is rolled back when disposed, and that call's purge is undone too.
    /// Other SQLite errors propagate.
    /// </summary>
    public async Task<bool> TryRegisterNonceAsync(string apiKey, string nonce, long timestamp, int retentionSeconds, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        // The cutoff uses the server clock, while the row stores the caller's timestamp. With
        // retention 300 at server time 1000, the cutoff is 700, and rows whose timestamp is below
        // 700 are removed, including ones inserted moments ago with an older timestamp.
        var cutoff = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - retentionSeconds;
        await using (var purge = connection.CreateCommand())
        {
            // BeginTransactionAsync returns a DbTransaction, so it is cast for
            // SqliteCommand.Transaction. Microsoft.Data.Sqlite refuses to run a command on a
            // connection with a pending transaction unless the command is enlisted in it.
            purge.Transaction = (SqliteTransaction)transaction;
            purge.CommandText = "DELETE FROM nonces WHERE created_at < $cutoff";
            purge.Parameters.AddWithValue("$cutoff", cutoff);
            await purge.ExecuteNonQueryAsync(cancellationToken);
        }
        await using var insert = connection.CreateCommand();
        insert.Transaction = (SqliteTransaction)transaction;
        insert.CommandText = "INSERT INTO nonces(api_key,nonce,created_at) VALUES($apiKey,$nonce,$timestamp)";
        insert.Parameters.AddWithValue("$apiKey", apiKey);
        insert.Parameters.AddWithValue("$nonce", nonce);
        insert.Parameters.AddWithValue("$timestamp", timestamp);
        try
        {
            await insert.ExecuteNonQueryAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return true;
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            return false;
        }
    }

    /// <summary>
    /// Works in one transaction: it first looks up the idempotency key, then either replays or
    /// reserves new rows. beforeNewReservation runs only on the new path, after the lookup misses
    /// and before any insert. An exception from it, from Single, from an overflow or from a quota
    /// check escapes without the constraint catch, and the uncommitted transaction is rolled back
    /// on disposal.
    /// </summary>
    public async Task<SubmissionResult> CreateOrReplayAsync(
        CreateVmRequest request,
        string guestOs,
        string adminUsername,
        string provisioningMode,
        string idempotencyKey,
        string requestHash,
        int maxAttempts,
        CancellationToken cancellationToken,
        Action? beforeNewReservation = null)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        // On a replay with a different body, the stored task is still returned, and the caller
        // sees HashConflict. Both hashes must be even-length hex, or FromHexString
        // throws. Hashes of different lengths compare as unequal.
        var existing = await GetTaskByIdempotencyAsync(connection, transaction, idempotencyKey, cancellationToken);
        // Replay path: nothing is written. The stored VM is reloaded so the caller gets the same
        // ids as the first call, and a task whose VM row is gone is treated as corrupt data.
        if (existing is not null)
        {
            var existingVm = await GetVmAsync(connection, transaction, existing.VmId, cancellationToken)
                ?? throw new InvalidDataException("Task points to a missing VM record.");
            await transaction.CommitAsync(cancellationToken);
            return new SubmissionResult(
                existing, existingVm,
                Replayed: true,
                HashConflict:
                    !CryptographicOperations.FixedTimeEquals(
                        Convert.FromHexString(existing.RequestHash),
                        Convert.FromHexString(requestHash)));
        }
        // Invoked before any new row is written, so whatever it throws leaves the database
        // unchanged.
        beforeNewReservation?.Invoke();

        // A single timestamp is shared by the VM, the task and the storage reservation, so their
        // created_at and updated_at values match exactly.
        var now = DateTimeOffset.UtcNow;
        // New machines start in Provisioning with no Hyper-V id. The VM's own IpAddress comes from
        // request.IpAddress, apart from the per-NIC list, and it fills the UNIQUE vms.ip_address
        // column.
        var vm = new VmRecord(
            Id: Guid.NewGuid().ToString(),
            OrderId: request.OrderId,
            CustomerId: request.CustomerId,
            Name: request.Hostname,
            PlanCode: request.PlanCode,
            ImageCode: request.ImageCode,
            StorageProfileId: request.StorageProfileId,
            GuestOs: guestOs,
            AdminUsername: adminUsername,
            ProvisioningMode: provisioningMode,
            Cpu: request.Cpu,
            MemoryMb: request.MemoryMb,
            DiskGb: request.DiskGb,
            NetworkId: request.NetworkId,
            IpAddress: request.IpAddress,
            request.RemoteAccess.Protocol,
            request.RemoteAccess.Port,
            request.RemoteAccess.AllowedSourceCidrs,
            State: "Provisioning",
            HyperVVmId: null,
            CreatedAt: now,
            UpdatedAt: now,
            null,
            null,
            null);

        // The create task starts queued at attempt 0 and progress 0, and keeps the idempotency key
        // and request hash that later replays compare against.
        var task = new TaskRecord(
            Id: Guid.NewGuid().ToString(),
            VmId: vm.Id,
            Action: "create",
            Status: "queued",
            Stage: "queued",
            Progress: 0,
            Attempt: 0,
            MaxAttempts: maxAttempts,
            ErrorCode: null,
            ErrorMessage: null,
            ResultJson: null,
            IdempotencyKey: idempotencyKey,
            RequestHash: requestHash,
            CreatedAt: now,
            UpdatedAt: now);

        // Every insert is inside this try, so a UNIQUE or foreign-key violation in any of them
        // becomes the same ORDER_OR_RESOURCE_CONFLICT error after an explicit rollback.
        try
        {
            var insertVm = connection.CreateCommand();
            insertVm.Transaction = transaction;
            insertVm.CommandText = """
            INSERT INTO vms(id,order_id,customer_id,name,plan_code,image_code,storage_profile_id,guest_os,admin_username,provisioning_mode,cpu,memory_mb,disk_gb,network_id,ip_address,remote_protocol,remote_port,remote_allowed_source_cidrs_json,state,hyperv_vm_id,created_at,updated_at)
            VALUES($id,$orderId,$customerId,$name,$planCode,$imageCode,$storageProfileId,$guestOs,$adminUsername,$provisioningMode,$cpu,$memoryMb,$diskGb,$networkId,$ipAddress,$remoteProtocol,$remotePort,$remoteAllowedSourceCidrsJson,$state,NULL,$createdAt,$updatedAt)
            """;
            AddVmParameters(insertVm, vm);
            await insertVm.ExecuteNonQueryAsync(cancellationToken);

            // A NIC's position in request.Nics becomes its nic_index, which the composite keys of
            // vm_nics and vm_nic_ip_addresses use.
            for (var index = 0; index < request.Nics.Count; index++)
            {
                var nic = request.Nics[index];
                // Single throws InvalidOperationException when zero or more than one configured
                // network has this id, and that exception is not mapped to a conflict.
                var network = options.Networks.Single(item => item.NetworkId == nic.NetworkId);
                var insertNic = connection.CreateCommand();
                insertNic.Transaction = transaction;
                insertNic.CommandText = """
                INSERT INTO vm_nics(vm_id,nic_index,adapter_name,network_id,network_role,ip_address,prefix_length,gateway,dns_servers_json,additional_ip_addresses_json)
                VALUES($vmId,$nicIndex,$adapterName,$networkId,$networkRole,$ipAddress,$prefixLength,$gateway,$dnsServersJson,$additionalIpAddressesJson)
                """;
                insertNic.Parameters.AddWithValue("$vmId", vm.Id);
                insertNic.Parameters.AddWithValue("$nicIndex", index);
                insertNic.Parameters.AddWithValue("$adapterName", nic.AdapterName);
                insertNic.Parameters.AddWithValue("$networkId", nic.NetworkId);
                // The role comes from configuration, not the request, and is stored lowercased.
                insertNic.Parameters.AddWithValue("$networkRole", network.NetworkRole.ToLowerInvariant());
                insertNic.Parameters.AddWithValue("$ipAddress", nic.IpAddress);
                insertNic.Parameters.AddWithValue("$prefixLength", nic.PrefixLength);
                // A null, empty or whitespace gateway is stored as SQL NULL, not as text.
                insertNic.Parameters.AddWithValue("$gateway", string.IsNullOrWhiteSpace(nic.Gateway) ? DBNull.Value : nic.Gateway);
                // DNS servers and additional addresses are kept as JSON text on the NIC row as
                // well as in the per-address rows below.
                insertNic.Parameters.AddWithValue("$dnsServersJson", JsonSerializer.Serialize(nic.DnsServers));
                insertNic.Parameters.AddWithValue("$additionalIpAddressesJson", JsonSerializer.Serialize(nic.AdditionalIpAddresses));
                await insertNic.ExecuteNonQueryAsync(cancellationToken);

                // The primary address is ip_index 0 and is_primary 1, followed by the additional
                // addresses in request order. The UNIQUE ip_address column with NOCASE rejects an
                // address already held by any machine, through the SQLITE_CONSTRAINT catch below.
                var allAssignments = new[] { new AdditionalIpAddressRequest { IpAddress = nic.IpAddress, PrefixLength = nic.PrefixLength } }
                    .Concat(nic.AdditionalIpAddresses);
                // Restarts at 0 for each NIC, so ip_index numbers addresses within one adapter
                // only.
                var ipIndex = 0;
                foreach (var assignment in allAssignments)
                {
                    var insertAssignment = connection.CreateCommand();
                    insertAssignment.Transaction = transaction;
                    insertAssignment.CommandText = """
                    INSERT INTO vm_nic_ip_addresses(vm_id,nic_index,ip_index,ip_address,prefix_length,is_primary)
                    VALUES($vmId,$nicIndex,$ipIndex,$ipAddress,$prefixLength,$isPrimary)
                    """;
                    insertAssignment.Parameters.AddWithValue("$vmId", vm.Id);
                    insertAssignment.Parameters.AddWithValue("$nicIndex", index);
                    insertAssignment.Parameters.AddWithValue("$ipIndex", ipIndex);
                    insertAssignment.Parameters.AddWithValue("$ipAddress", assignment.IpAddress);
                    insertAssignment.Parameters.AddWithValue("$prefixLength", assignment.PrefixLength);
                    // A NIC with a primary and two additional addresses gives ip_index 0, 1, 2
                    // with is_primary 1, 0, 0.
                    insertAssignment.Parameters.AddWithValue("$isPrimary", ipIndex == 0 ? 1 : 0);
                    await insertAssignment.ExecuteNonQueryAsync(cancellationToken);
                    ipIndex++;
                }
            }

            // Besides the lookup above, the UNIQUE idempotency_key also rejects a duplicate key
            // when the row is inserted, which ends in the constraint catch below.
            var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = """
            INSERT INTO tasks(id,vm_id,action,status,stage,progress,attempt,max_attempts,error_code,error_message,result_json,idempotency_key,request_hash,created_at,updated_at)
            VALUES($id,$vmId,$action,$status,$stage,$progress,$attempt,$maxAttempts,NULL,NULL,NULL,$idempotencyKey,$requestHash,$createdAt,$updatedAt)
            """;
            AddTaskParameters(insert, task);
            await insert.ExecuteNonQueryAsync(cancellationToken);
            // checked turns an overflow into OverflowException, not a wrapped value; 100 GB gives
            // 100 × 1073741824 = 107374182400 bytes.
            var systemBytes = checked(request.DiskGb * 1024L * 1024L * 1024L);
            // Each size is widened to long before summing; data disks of 50 and 200 GB give 250 ×
            // 2^30 = 268435456000 bytes.
            var dataBytes = checked(request.DataDisks.Sum(disk => (long)disk.SizeGb) * 1024L * 1024L * 1024L);
            // The profile is resolved after the VM and task rows are written; when it is unknown,
            // the conflict exception leaves the transaction uncommitted, so those rows are
            // discarded.
            var profile = options.FindStorageProfile(request.StorageProfileId)
                          ?? throw new AgentConflictException("STORAGE_PROFILE_UNAVAILABLE", "The requested storage profile is unavailable.");
            // The new allocation starts as reserved, which the capacity query below counts along
            // with committed rows.
            var reserve = connection.CreateCommand();
            reserve.Transaction = transaction;
            reserve.CommandText = """
            INSERT INTO storage_allocations(vm_id,task_id,storage_profile_id,system_bytes,data_bytes,state,created_at,updated_at)
            VALUES($vmId,$taskId,$profileId,$systemBytes,$dataBytes,'reserved',$createdAt,$updatedAt)
            """;
            reserve.Parameters.AddWithValue("$vmId", vm.Id);
            reserve.Parameters.AddWithValue("$taskId", task.Id);
            reserve.Parameters.AddWithValue("$profileId", profile.StorageProfileId);
            reserve.Parameters.AddWithValue("$systemBytes", systemBytes);
            reserve.Parameters.AddWithValue("$dataBytes", dataBytes);
            reserve.Parameters.AddWithValue("$createdAt", now.ToString("O"));
            reserve.Parameters.AddWithValue("$updatedAt", now.ToString("O"));
            await reserve.ExecuteNonQueryAsync(cancellationToken);
            // Each data disk gets its own row keyed by list position, and a missing label is
            // stored as an empty string, not NULL.
            for (var diskIndex = 0; diskIndex < request.DataDisks.Count; diskIndex++)
            {
                var disk = request.DataDisks[diskIndex];
                var reserveDisk = connection.CreateCommand();
                reserveDisk.Transaction = transaction;
                reserveDisk.CommandText = "INSERT INTO storage_allocation_disks(vm_id,disk_index,label,size_bytes) VALUES($vmId,$diskIndex,$label,$sizeBytes)";
                reserveDisk.Parameters.AddWithValue("$vmId", vm.Id);
                reserveDisk.Parameters.AddWithValue("$diskIndex", diskIndex);
                reserveDisk.Parameters.AddWithValue("$label", disk.Label ?? string.Empty);
                reserveDisk.Parameters.AddWithValue("$sizeBytes", checked(disk.SizeGb * 1024L * 1024L * 1024L));
                await reserveDisk.ExecuteNonQueryAsync(cancellationToken);
            }
            // The check runs after this request's reservation is inserted, so the sums already
            // include it, and the comparison is strictly greater. With a 1000 GB system quota and
            // 900 GB in use, a 100 GB disk reaches exactly 1000 GB and passes, while a 101 GB disk
            // fails. Pending disk-expansion reservations count against the same quotas.
            if (profile.Capacity.Enabled)
            {
                var usage = connection.CreateCommand();
                usage.Transaction = transaction;
                usage.CommandText = """
                SELECT COALESCE(SUM(system_bytes),0),COALESCE(SUM(data_bytes),0)
                FROM (SELECT storage_profile_id,system_bytes,data_bytes,state FROM storage_allocations
                      UNION ALL SELECT storage_profile_id,system_bytes,data_bytes,state FROM disk_expansion_reservations)
                WHERE storage_profile_id=$profileId AND lower(state) IN ('reserved','committed')
                """;
                usage.Parameters.AddWithValue("$profileId", profile.StorageProfileId);
                await using var usageReader = await usage.ExecuteReaderAsync(cancellationToken);
                // An aggregate with no GROUP BY always returns exactly one row, and COALESCE turns
                // an empty set into 0, so the result is not checked.
                await usageReader.ReadAsync(cancellationToken);
                var allocatedSystem = usageReader.GetInt64(0);
                var allocatedData = usageReader.GetInt64(1);
                // A null quota skips that check through the pattern below, so only configured
                // limits are enforced.
                var systemQuota = ToBytes(profile.Capacity.SystemDiskQuotaGB);
                var dataQuota = ToBytes(profile.Capacity.DataDiskQuotaGB);
                if (systemQuota is { } maximumSystem && allocatedSystem > maximumSystem)
                    throw new AgentConflictException("STORAGE_SYSTEM_QUOTA_EXCEEDED", "The system-disk sellable capacity for this storage profile has been exhausted.");
                if (dataQuota is { } maximumData && allocatedData > maximumData)
                    throw new AgentConflictException("STORAGE_DATA_QUOTA_EXCEEDED", "The data-disk sellable capacity for this storage profile has been exhausted.");
            }
            // The commit is the only point where any of the new rows become visible, after every
            // insert and quota check has passed.
            await transaction.CommitAsync(cancellationToken);
            return new SubmissionResult(task, vm, Replayed: false, HashConflict: false);
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            // The rollback is explicit before the exception is rethrown. The message covers the
            // UNIQUE columns order_id, name, ip_address and idempotency_key, but NIC and address
            // uniqueness or a foreign-key failure produce the same code.
            await transaction.RollbackAsync(cancellationToken);
            throw new AgentConflictException(
                "ORDER_OR_RESOURCE_CONFLICT",
                "The order id, hostname, IP address, or idempotency key already exists.",
                exception);
        }
    }
}
