/*
 * Keeps each receive session as an object in memory whose State moves from created to receiving,
 * importing, then imported or failed, and activated. Aborting is possible at any point before
 * activation. Every public call passes Authorize first and reads or changes the session only
 * inside lock(session), while slow work such as reading a chunk body or running PowerShell happens
 * outside the lock. The calls rely on their order: CreateAsync, PutManifestAsync, AppendChunkAsync
 * for each file from offset zero, CommitAsync, then ActivateAsync or AbortAsync.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;
using ZenriZa.HyperV.Agent.Security;

namespace ZenriZa.HyperV.Agent.Services;

/// <summary>
/// Destination side of an offline migration. A signed, licensed call opens a receive session and
/// gets a one-time transfer token; the source Agent then authenticates every transfer call with
/// that token (X-Transfer-Token), sends the manifest and the exported files in hashed chunks,
/// commits (Hyper-V imports the VM in place and this Agent adopts its record), and activates
/// (starts it) or aborts (removes an unactivated import). Sessions live in this process.
/// </summary>
public sealed class OfflineMigrationReceiveService(
    AgentRepository repository,
    ILogger<OfflineMigrationReceiveService> logger)
{
    /// <summary>
    /// 16 MiB is 16,777,216 bytes; AppendChunkAsync refuses a larger chunk, judged by its declared
    /// length or by the bytes it reads.
    /// </summary>
    private const int MaxChunkBytes = 16 * 1024 * 1024;
    private readonly ConcurrentDictionary<string, ReceiveSession> sessions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Entries stay after their session is removed; CreateAsync then finds no session for the key
    /// and opens a new one.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> sessionsByIdempotencyKey = new(StringComparer.Ordinal);

    public async Task<MigrationReceiveSessionCreated> CreateAsync(
        CreateMigrationReceiveSessionRequest request,
        string idempotencyKey,
        string bodyHash,
        CancellationToken cancellationToken)
    {
        // A key of 7 or 161 characters is refused, as is a blank body hash.
        if (idempotencyKey.Length is < 8 or > 160 || string.IsNullOrWhiteSpace(bodyHash))
            throw new ProvisioningException("IDEMPOTENCY_KEY_REQUIRED", "A stable Idempotency-Key header and an authenticated body are required.");
        // A repeat with the same body hash, compared ignoring case, returns the first Created
        // record with its token, so a retried create opens no second session.
        if (sessionsByIdempotencyKey.TryGetValue(idempotencyKey, out var existingId) && sessions.TryGetValue(existingId, out var existing))
        {
            if (!existing.BodyHash.Equals(bodyHash, StringComparison.OrdinalIgnoreCase))
                throw new AgentConflictException("IDEMPOTENCY_BODY_MISMATCH", "The idempotency key was already used with a different request body.");
            return existing.Created;
        }
        // Each allowed source CIDR goes through ParseCidr before any session or directory exists;
        // the parsed values are not kept.
        foreach (var source in request.AllowedSourceCidrs)
            RemoteAddressPolicy.ParseCidr(source);
        // The VM name and the order id are each resolved, so either one already known on this node
        // blocks the session.
        if (await repository.ResolveVmAsync(request.VmName, cancellationToken) is not null
            || await repository.ResolveVmAsync(request.OrderId, cancellationToken) is not null)
            throw new AgentConflictException("MIGRATION_DESTINATION_VM_CONFLICT", "A VM with this name or order already exists on this node.");
        // This normalized path is the prefix that TargetPath checks every received file against.
        var path = Path.GetFullPath(request.DestinationStoragePath);
        // An existing empty directory is accepted and reused; one holding any file or folder is
        // refused.
        if (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any())
            throw new AgentConflictException("MIGRATION_DESTINATION_PATH_NOT_EMPTY", "The destination storage path already holds files.");
        Directory.CreateDirectory(path);
        // 32 random bytes become a 64-character lower-case hex token. Authorize compares only its
        // SHA-256 hash, and the plain token is kept only inside Created for repeated creates.
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        var now = DateTimeOffset.UtcNow;
        // ExpiresAt counts from now, so an ExpiresInMinutes of 60 gives an hour; after that,
        // Authorize refuses the session unless it is already imported.
        var session = new ReceiveSession
        {
            Id = Guid.NewGuid().ToString(),
            TokenHash = SHA256.HashData(Encoding.UTF8.GetBytes(token)),
            BodyHash = bodyHash,
            VmName = request.VmName,
            OrderId = request.OrderId,
            DestinationStoragePath = path,
            SwitchMappings = new Dictionary<string, string>(request.SwitchMappings, StringComparer.OrdinalIgnoreCase),
            AllowedSourceCidrs = request.AllowedSourceCidrs,
            CreatedAt = now,
            ExpiresAt = now.AddMinutes(request.ExpiresInMinutes),
        };
        // Created records State as "created", and a repeated create returns this same record even
        // after the session has moved on.
        session.Created = new MigrationReceiveSessionCreated(session.Id, token, session.ExpiresAt, session.State, path);
        sessions[session.Id] = session;
        sessionsByIdempotencyKey[idempotencyKey] = session.Id;
        logger.LogInformation("event=migration_receive_session_created session={SessionId} vm={VmName}", session.Id, session.VmName);
        return session.Created;
    }

    public Task<MigrationReceiveSessionStatus> GetStatusAsync(string sessionId, string token, IPAddress? remote, CancellationToken cancellationToken)
    {
        var session = Authorize(sessionId, token, remote);
        lock (session) return Task.FromResult(Status(session));
    }

    public Task<MigrationReceiveSessionStatus> PutManifestAsync(string sessionId, string token, IPAddress? remote, MigrationTransferManifest manifest, CancellationToken cancellationToken)
    {
        var session = Authorize(sessionId, token, remote);
        lock (session)
        {
            if (!manifest.VmName.Equals(session.VmName, StringComparison.OrdinalIgnoreCase)
                || !manifest.OrderId.Equals(session.OrderId, StringComparison.OrdinalIgnoreCase)
                || manifest.Vm is null
                || !manifest.Vm.Name.Equals(session.VmName, StringComparison.OrdinalIgnoreCase))
                throw new AgentConflictException("MIGRATION_MANIFEST_MISMATCH", "The manifest names a different VM than the receive session.");
            foreach (var file in manifest.Files)
            {
                // A file id must be the first 32 hex characters of the SHA-256 of its relative
                // path as sent, so one path cannot carry another file's id.
                var expectedId = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(file.RelativePath)))[..32];
                if (!file.FileId.Equals(expectedId, StringComparison.OrdinalIgnoreCase))
                    throw new AgentConflictException("MIGRATION_MANIFEST_INVALID", "A manifest file id does not match its relative path.");
                // Called only for its check: a path that leaves the destination fails the whole
                // manifest before anything is stored.
                TargetPath(session, file.RelativePath);
            }
            // Only the Files lists are compared, as serialized JSON. An identical repeat returns
            // the status without touching the counters or the files.
            if (session.Manifest is not null)
            {
                // The same manifest may be sent again by a retrying source; another one may not.
                if (JsonSerializer.Serialize(session.Manifest.Files) != JsonSerializer.Serialize(manifest.Files))
                    throw new AgentConflictException("MIGRATION_MANIFEST_CONFLICT", "A different manifest was already accepted for this session.");
                return Task.FromResult(Status(session));
            }
            // With no manifest stored, only a session still in the created state may take one.
            if (session.State != "created")
                throw new AgentConflictException("MIGRATION_SESSION_STATE_INVALID", "The receive session no longer accepts a manifest.");
            // The manifest is stored, and every target file is created or emptied to zero bytes
            // with its counter at zero, so chunks always build a file from its start.
            session.Manifest = manifest;
            foreach (var file in manifest.Files)
            {
                var path = TargetPath(session, file.RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, []);
                session.Received[file.FileId] = 0;
            }
            // State moves to receiving only after every file exists, which FileMode.Open in
            // AppendChunkAsync depends on.
            session.State = "receiving";
            return Task.FromResult(Status(session));
        }
    }

    public Task<MigrationTransferFileStatus> GetFileStatusAsync(string sessionId, string fileId, string token, IPAddress? remote, CancellationToken cancellationToken)
    {
        var session = Authorize(sessionId, token, remote);
        lock (session)
        {
            var file = ManifestFile(session, fileId);
            var received = session.Received[file.FileId];
            // A file is complete when its counter equals its declared length, so a zero-length
            // file is complete at once.
            return Task.FromResult(new MigrationTransferFileStatus(file.FileId, file.Length, received, received == file.Length));
        }
    }

    /// <summary>
    /// A chunk must start exactly where the file's received bytes end, fit in the file's declared
    /// length, and hash to the X-Chunk-SHA256 value; otherwise nothing is written.
    /// </summary>
    public async Task<MigrationTransferFileStatus> AppendChunkAsync(
        string sessionId,
        string fileId,
        long offset,
        string chunkSha256,
        string token,
        IPAddress? remote,
        Stream body,
        long? contentLength,
        CancellationToken cancellationToken)
    {
        var session = Authorize(sessionId, token, remote);
        MigrationTransferFile file;
        // A first check under the lock rejects a wrong state or offset before the body is read.
        lock (session)
        {
            file = ManifestFile(session, fileId);
            if (session.State != "receiving")
                throw new AgentConflictException("MIGRATION_SESSION_STATE_INVALID", "The receive session does not accept file data now.");
            if (offset != session.Received[file.FileId])
                throw new AgentConflictException("MIGRATION_CHUNK_OFFSET_MISMATCH", "The chunk offset does not continue the received data.");
        }
        // Content-Length is checked only when it is sent; without it, the read loop enforces the
        // same limit.
        if (contentLength is > MaxChunkBytes)
            throw new ProvisioningException("MIGRATION_CHUNK_TOO_LARGE", "A chunk may hold at most 16 MiB.");
        // The body is read into memory in 81,920-byte blocks, and the loop throws as soon as the
        // total would pass MaxChunkBytes.
        using var buffer = new MemoryStream();
        var block = new byte[81920];
        int read;
        while ((read = await body.ReadAsync(block, cancellationToken)) > 0)
        {
            if (buffer.Length + read > MaxChunkBytes)
                throw new ProvisioningException("MIGRATION_CHUNK_TOO_LARGE", "A chunk may hold at most 16 MiB.");
            buffer.Write(block, 0, read);
        }
        var data = buffer.ToArray();
        // The hash covers the whole chunk and is compared, trimmed and ignoring case, before
        // anything is written.
        if (!Convert.ToHexStringLower(SHA256.HashData(data)).Equals(chunkSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new AgentConflictException("MIGRATION_CHUNK_HASH_MISMATCH", "The chunk does not match its X-Chunk-SHA256 value.");
        // The offset is checked again because the lock was released during the read. Of two chunks
        // sent for the same offset, the first to write moves the counter, and the other is
        // refused.
        lock (session)
        {
            var received = session.Received[file.FileId];
            if (offset != received)
                throw new AgentConflictException("MIGRATION_CHUNK_OFFSET_MISMATCH", "The chunk offset does not continue the received data.");
            // With a declared length of 100 and 90 bytes received, a 20-byte chunk would end at
            // 110 and is refused.
            if (received + data.Length > file.Length)
                throw new AgentConflictException("MIGRATION_CHUNK_LENGTH_EXCEEDED", "The chunk runs past the file length in the manifest.");
            // Writing under the session lock keeps two chunks of one session from writing at the
            // same time.
            using (var stream = new FileStream(TargetPath(session, file.RelativePath), FileMode.Open, FileAccess.Write))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                stream.Write(data);
            }
            // After a 16 MiB chunk at offset 0, the counter is 16,777,216, which is the offset the
            // next chunk must use.
            session.Received[file.FileId] = received + data.Length;
            return new MigrationTransferFileStatus(file.FileId, file.Length, received + data.Length, received + data.Length == file.Length);
        }
    }

    /// <summary>
    /// With every file complete, Hyper-V registers the exported VM in place, its adapters
    /// connected to the mapped switches first (Import-VM refuses a VM whose switch this host
    /// lacks, so the mapping goes into the compatibility report it imports), and the VM's record is
    /// adopted here, still Off. A repeated commit returns the recorded result.
    /// </summary>
    public async Task<MigrationReceiveCommitResult> CommitAsync(string sessionId, string token, IPAddress? remote, CancellationToken cancellationToken)
    {
        var session = Authorize(sessionId, token, remote);
        MigrationTransferManifest manifest;
        lock (session)
        {
            // Once imported, a repeated commit returns the recorded result without running
            // Import-VM again.
            if (session.Imported) return Commit(session);
            manifest = session.Manifest ?? throw new AgentConflictException("MIGRATION_MANIFEST_REQUIRED", "No manifest was received for this session.");
            if (manifest.Files.Any(x => session.Received[x.FileId] != x.Length))
                throw new AgentConflictException("MIGRATION_TRANSFER_INCOMPLETE", "Not every file of the manifest has been received.");
            // State becomes importing before the lock is released, so status calls show the import
            // while PowerShell runs.
            session.State = "importing";
        }
        try
        {
            // The search covers the whole destination tree. Two .vmcx files make SingleOrDefault
            // throw, and the catch records that as MIGRATION_IMPORT_FAILED.
            var vmcx = Directory.EnumerateFiles(session.DestinationStoragePath, "*.vmcx", SearchOption.AllDirectories).SingleOrDefault()
                ?? throw new ProvisioningException("MIGRATION_EXPORT_INVALID", "The received files hold no single VM configuration (.vmcx).");
            // Compare-VM with -Register prepares registering the VM where its files lie. Each
            // adapter with a switch name is reconnected when the mapping has that name, and every
            // other adapter stays as exported.
            var output = await OfflineMigrationExecutor.RunPowerShellAsync("""
param($vmcx,$mappingsJson)
Import-Module Hyper-V -ErrorAction Stop
$report=Compare-VM -Path $vmcx -Register -ErrorAction Stop
$mappings=$mappingsJson|ConvertFrom-Json
foreach($adapter in @($report.VM.NetworkAdapters|Where-Object{$_.SwitchName})){
  $target=$mappings.([string]$adapter.SwitchName)
  if($target){Connect-VMNetworkAdapter -VMNetworkAdapter $adapter -SwitchName ([string]$target) -ErrorAction Stop}
}
$vm=Import-VM -CompatibilityReport $report -ErrorAction Stop
[PSCustomObject]@{hyperVVmId=[string]$vm.Id;state=[string]$vm.State}|ConvertTo-Json -Compress
""", [vmcx, JsonSerializer.Serialize(session.SwitchMappings)], cancellationToken);
            // The script's last line is one compressed JSON object, and only hyperVVmId is read
            // from it.
            using var document = JsonDocument.Parse(output);
            var hyperVVmId = document.RootElement.GetProperty("hyperVVmId").GetString()!;
            // The record is built from the manifest's VM, NICs and security policy, with the state
            // Off.
            await repository.AdoptMigratedVmAsync(manifest.Vm!, manifest.Nics, manifest.SecurityPolicy, hyperVVmId, "Off", cancellationToken);
            // Imported, the Hyper-V id and the state are set together, and only after both the
            // import and the adoption have returned.
            lock (session)
            {
                session.Imported = true;
                session.HyperVVmId = hyperVVmId;
                session.State = "imported";
                return Commit(session);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The failure is recorded for GetStatusAsync with the exception's own code where it
            // carries one. A cancellation skips this block and leaves the state at importing.
            lock (session)
            {
                session.State = "failed";
                session.LastErrorCode = exception is ProvisioningException provisioning ? provisioning.Code
                    : exception is AgentConflictException conflict ? conflict.Code : "MIGRATION_IMPORT_FAILED";
                session.LastErrorMessage = exception.Message;
            }
            throw;
        }
    }

    public async Task<MigrationReceiveCommitResult> ActivateAsync(string sessionId, string token, IPAddress? remote, CancellationToken cancellationToken)
    {
        var session = Authorize(sessionId, token, remote);
        lock (session)
        {
            // A repeated activate returns the recorded result, and activation requires a finished
            // import.
            if (session.Activated) return Commit(session);
            if (!session.Imported)
                throw new AgentConflictException("MIGRATION_NOT_IMPORTED", "The VM has not been imported yet.");
        }
        // Start-VM runs only when the VM is not already running, so repeating this step after a
        // later failure does not fail on a started VM.
        await OfflineMigrationExecutor.RunPowerShellAsync(
            "param($id) Import-Module Hyper-V -ErrorAction Stop; $vm=Get-VM -Id $id -ErrorAction Stop; if($vm.State -ne 'Running'){Start-VM -VM $vm -ErrorAction Stop}",
            [session.HyperVVmId!], cancellationToken);
        // Activated is set only after both the start and this record update have returned.
        await repository.UpdateMigratedVmStateAsync(session.Manifest!.Vm!.Id, "Running", cancellationToken);
        lock (session)
        {
            session.Activated = true;
            session.State = "activated";
            return Commit(session);
        }
    }

    /// <summary>
    /// Removes what the session received: an imported but unactivated VM is unregistered and its
    /// record dropped, and the received files are deleted. An activated VM is never removed.
    /// </summary>
    public async Task AbortAsync(string sessionId, string token, IPAddress? remote, CancellationToken cancellationToken)
    {
        var session = Authorize(sessionId, token, remote);
        lock (session)
        {
            // After activation nothing is removed. The aborting state is set under the lock so
            // that Status shows it.
            if (session.Activated)
                throw new AgentConflictException("MIGRATION_SESSION_ACTIVATED", "An activated migration cannot be aborted.");
            session.State = "aborting";
        }
        // A VM that Hyper-V no longer knows is skipped; one that exists is turned off if needed
        // and removed, and its record is dropped.
        if (session.Imported)
        {
            await OfflineMigrationExecutor.RunPowerShellAsync(
                "param($id) Import-Module Hyper-V -ErrorAction Stop; $vm=Get-VM -Id $id -ErrorAction SilentlyContinue; if($vm){if($vm.State -ne 'Off'){Stop-VM -VM $vm -TurnOff -Force -ErrorAction Stop}; Remove-VM -VM $vm -Force -ErrorAction Stop}",
                [session.HyperVVmId!], cancellationToken);
            await repository.RemoveUnactivatedMigratedVmAsync(session.Manifest!.Vm!.Id, cancellationToken);
        }
        if (Directory.Exists(session.DestinationStoragePath))
            Directory.Delete(session.DestinationStoragePath, recursive: true);
        sessions.TryRemove(session.Id, out _);
        logger.LogInformation("event=migration_receive_session_aborted session={SessionId}", session.Id);
    }

    /// <summary>
    /// The token is compared by hash in fixed time; a session that names source networks accepts
    /// transfer calls only from them.
    /// </summary>
    private ReceiveSession Authorize(string sessionId, string token, IPAddress? remote)
    {
        if (!sessions.TryGetValue(sessionId, out var session))
            throw new AgentNotFoundException("MIGRATION_SESSION_NOT_FOUND", "The receive session does not exist.");
        // A null token is hashed as an empty string. Both sides are SHA-256 digests of equal
        // length, so FixedTimeEquals compares them in full.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(Encoding.UTF8.GetBytes(token ?? string.Empty)), session.TokenHash))
            throw new AgentUnauthorizedException("MIGRATION_TRANSFER_TOKEN_INVALID", "The transfer token is not valid for this session.");
        // An empty list places no limit on the source address.
        if (session.AllowedSourceCidrs.Length > 0 && !RemoteAddressPolicy.IsAllowed(remote, session.AllowedSourceCidrs))
            throw new AgentUnauthorizedException("MIGRATION_SOURCE_FORBIDDEN", "This source may not use the receive session.");
        // Expiry is checked after the token. An imported session stays usable past ExpiresAt, so
        // it can still be activated or aborted.
        if (session.ExpiresAt <= DateTimeOffset.UtcNow && !session.Imported)
            throw new AgentConflictException("MIGRATION_SESSION_EXPIRED", "The receive session has expired.");
        return session;
    }

    private static MigrationTransferFile ManifestFile(ReceiveSession session, string fileId) =>
        session.Manifest?.Files.FirstOrDefault(x => x.FileId.Equals(fileId, StringComparison.OrdinalIgnoreCase))
        ?? throw new AgentNotFoundException("MIGRATION_FILE_NOT_FOUND", "The file is not part of the session manifest.");

    /// <summary>
    /// Relative paths are '/'-separated and must stay inside the destination storage path.
    /// </summary>
    private static string TargetPath(ReceiveSession session, string relativePath)
    {
        // Forward slashes become the platform separator, and GetFullPath resolves any ".."
        // segments before the check, so "../other/disk.vhdx" lands outside and is refused.
        var path = Path.GetFullPath(Path.Combine(session.DestinationStoragePath, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // The separator appended to the prefix stops a sibling such as vm-a2 passing for vm-a. It
        // also refuses a path that resolves to the destination itself.
        if (Path.IsPathRooted(relativePath) || !path.StartsWith(session.DestinationStoragePath + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new AgentConflictException("MIGRATION_MANIFEST_INVALID", "A manifest path leaves the destination storage path.");
        return path;
    }

    private static MigrationReceiveSessionStatus Status(ReceiveSession session) => new(
        session.Id,
        session.VmName,
        session.OrderId,
        session.State,
        session.CreatedAt,
        session.ExpiresAt,
        session.Manifest?.Files.Sum(x => x.Length) ?? 0,
        session.Received.Values.Sum(),
        session.Manifest?.Files.Count ?? 0,
        session.Imported,
        session.Activated,
        session.HyperVVmId,
        session.LastErrorCode,
        session.LastErrorMessage);

    private static MigrationReceiveCommitResult Commit(ReceiveSession session) => new(
        session.Id, session.State, session.VmName, session.HyperVVmId, session.Imported, session.Activated, session.DestinationStoragePath);

    /// <summary>
    /// Each session object also serves as the lock for its own fields.
    /// </summary>
    private sealed class ReceiveSession
    {
        public required string Id { get; init; }
        public required byte[] TokenHash { get; init; }
        public required string BodyHash { get; init; }
        public required string VmName { get; init; }
        public required string OrderId { get; init; }
        public required string DestinationStoragePath { get; init; }
        public required Dictionary<string, string> SwitchMappings { get; init; }
        public required string[] AllowedSourceCidrs { get; init; }
        public DateTimeOffset CreatedAt { get; init; }
        public DateTimeOffset ExpiresAt { get; init; }
        public MigrationReceiveSessionCreated Created { get; set; } = null!;
        public string State { get; set; } = "created";
        public MigrationTransferManifest? Manifest { get; set; }
        /// <summary>
        /// Bytes received per file id, keyed ignoring case to match ManifestFile.
        /// </summary>
        public Dictionary<string, long> Received { get; } = new(StringComparer.OrdinalIgnoreCase);
        public bool Imported { get; set; }
        public bool Activated { get; set; }
        public string? HyperVVmId { get; set; }
        public string? LastErrorCode { get; set; }
        public string? LastErrorMessage { get; set; }
    }
}
