/*
 * Moves a Hyper-V VM from this host to a destination Agent while the VM is powered off. RunAsync
 * checks the task parameters and the destination receive session, then stops and exports the
 * source VM into a staging directory marked as its own. It registers a file manifest, uploads each
 * file in hashed chunks that resume from the offset the destination reports, commits the import,
 * removes the source registration, and can then start the VM on the destination. Local flags
 * record how far the run got, so the catch block knows what to roll back. PowerShell scripts run
 * as child processes do the Hyper-V work, and SafeError flattens and redacts every message it
 * passes on.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ZenriZa.HyperV.Agent.Services;

public sealed class OfflineMigrationExecutor
{
    /// <summary>
    /// Web defaults with case-insensitive names, used both to read the task parameters and for
    /// every JSON body sent to or read from the destination.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    private readonly AgentOptions options;
    private readonly AgentRepository repository;
    private readonly ILogger<OfflineMigrationExecutor> logger;

    public OfflineMigrationExecutor(IOptions<AgentOptions> configured, AgentRepository repository, ILogger<OfflineMigrationExecutor> logger)
    {
        options = configured.Value;
        this.repository = repository;
        this.logger = logger;
    }

    public async Task<ManagementResult> RunAsync(ManagementTaskEnvelope envelope, Func<ProvisionProgress, Task> onProgress, CancellationToken cancellationToken)
    {
        // A JSON null payload becomes PAYLOAD_INVALID; only offline mode is accepted.
        MigrationExecuteRequest request = JsonSerializer.Deserialize<MigrationExecuteRequest>(envelope.ParametersJson, JsonOptions) ?? throw new ProvisioningException("PAYLOAD_INVALID", "Offline migration task parameters are invalid.");
        if (!request.Mode.Equals("offline", StringComparison.OrdinalIgnoreCase)) throw new ProvisioningException("MIGRATION_MODE_INVALID", "OfflineMigrationExecutor accepts only mode=offline.");
        if (!Uri.TryCreate(request.DestinationAgentBaseUrl, UriKind.Absolute, out Uri? destinationBase) || (destinationBase.Scheme != Uri.UriSchemeHttps && (destinationBase.Scheme != Uri.UriSchemeHttp || !destinationBase.IsLoopback)))
            throw new ProvisioningException("MIGRATION_DESTINATION_AGENT_INVALID", "Offline migration requires an HTTPS destination Agent URL; HTTP is allowed only for loopback testing.");
        if (!Guid.TryParse(request.DestinationSessionId, out _) || string.IsNullOrWhiteSpace(request.DestinationTransferToken)) throw new ProvisioningException("MIGRATION_RECEIVE_SESSION_REQUIRED", "A valid destination receive session and one-time transfer token are required.");

        // The staging directory is unique per VM and session, e.g. StateRoot C:\state, VM web01,
        // session S gives C:\state\migration-export\web01-S.
        string stagingRoot = Path.Combine(options.StateRoot, "migration-export", envelope.Vm.Name + "-" + request.DestinationSessionId);
        // The marker proves this executor created the directory; both the pre-run delete and the
        // finally cleanup require it before removing anything.
        string ownerMarker = Path.Combine(stagingRoot, ".zenriza-migration-export-owner");
        // Decides whether a rollback restarts the source VM.
        bool originallyRunning = false;
        // Once true, the catch block skips all rollback, because the source registration is
        // already gone.
        bool sourceUnregistered = false;
        // Tells the catch block that the destination holds an imported VM whose session must be
        // deleted if the source is still registered.
        bool destinationImported = false;
        using HttpClient client = new() { BaseAddress = new Uri(destinationBase.GetLeftPart(UriPartial.Authority)), Timeout = Timeout.InfiniteTimeSpan };
        string sessionBase = CombinePath(destinationBase, "/api/v1/migration-receive-sessions/" + request.DestinationSessionId);
        try
        {
            await onProgress(new("checking_destination_session", 8, "Validating the one-time destination receive session."));
            MigrationReceiveSessionStatus destinationStatus = await SendAsync<MigrationReceiveSessionStatus>(client, HttpMethod.Get, sessionBase, request.DestinationTransferToken, null, cancellationToken);
            // A failed session aborts with the destination's own error code and message when it
            // supplies them.
            if (destinationStatus.State.Equals("failed", StringComparison.OrdinalIgnoreCase)) throw new ProvisioningException(destinationStatus.LastErrorCode ?? "MIGRATION_DESTINATION_FAILED", destinationStatus.LastErrorMessage ?? "The destination receive session is in a failed state.");

            // A confirmed import with a VM id skips export and transfer. If stopping or
            // unregistering the source throws here, the catch block sees an import without
            // unregistration and deletes the destination session.
            if (destinationStatus.Imported && !string.IsNullOrWhiteSpace(destinationStatus.HyperVVmId))
            {
                // Retry after source finalization: the destination already owns the imported VM.
                destinationImported = true;
                (bool SourceRunning, string State)? existingSource = await TryGetSourceVmStateAsync(envelope.Vm.Name, cancellationToken);
                // The source may already be unregistered by an earlier attempt, in which case
                // there is nothing left to stop or remove.
                if (existingSource.HasValue)
                {
                    EnsureSupportedSourceState(existingSource.Value.State);
                    originallyRunning = existingSource.Value.SourceRunning;
                    if (existingSource.Value.SourceRunning) await StopVmAsync(envelope.Vm.Name, request.ShutdownTimeoutSeconds, cancellationToken);
                    await RemoveSourceRegistrationAsync(envelope.Vm.Name, cancellationToken);
                }
                // Set even when the source VM was absent, so a later failure never triggers a
                // rollback.
                sourceUnregistered = true;
                bool resumedActivated = destinationStatus.Activated;
                string? resumedActivationWarning = null;
                // Activation is retried only when requested and not yet done; its failure becomes
                // a warning in the result, not a task failure.
                if (request.StartAfterMigration && !resumedActivated)
                {
                    try { resumedActivated = (await SendAsync<MigrationReceiveCommitResult>(client, HttpMethod.Post, sessionBase + "/activate", request.DestinationTransferToken, new { }, cancellationToken)).Activated; }
                    catch (Exception ex) { resumedActivationWarning = SafeError(ex.Message); }
                }
                // Totals come from the destination's status, since no files were listed locally on
                // this path.
                return new("Migrated", "migration-offline", null, new OfflineMigrationResultDetails(request.DestinationHost, request.DestinationAgentBaseUrl, request.DestinationSessionId, request.DestinationStoragePath, destinationStatus.TotalBytes, destinationStatus.FileCount, destinationStatus.HyperVVmId, true, true, resumedActivated, resumedActivationWarning));
            }

            await onProgress(new("preparing_source_vm", 12, "Checking source VM state and storage."));
            (bool SourceRunning, string State)? source = await TryGetSourceVmStateAsync(envelope.Vm.Name, cancellationToken);
            // Without a registered source and without a confirmed import there is nothing to
            // migrate.
            if (source is null) throw new ProvisioningException("MIGRATION_SOURCE_VM_NOT_FOUND", "The source VM is not registered on this host and the destination has not confirmed an import.");
            EnsureSupportedSourceState(source.Value.State);
            originallyRunning = source.Value.SourceRunning;
            // A leftover directory from an earlier attempt is removed only when it carries the
            // marker; an unmarked directory stops the run instead of being deleted recursively.
            if (Directory.Exists(stagingRoot))
            {
                if (!File.Exists(ownerMarker)) throw new ProvisioningException("MIGRATION_EXPORT_PATH_UNSAFE", "The migration export staging path exists without an ownership marker.");
                Directory.Delete(stagingRoot, true);
            }
            Directory.CreateDirectory(stagingRoot);
            // The marker holds the session id and is excluded from the transferred files below.
            await File.WriteAllTextAsync(ownerMarker, request.DestinationSessionId, Encoding.ASCII, cancellationToken);

            // A VM that is already Off is exported as is.
            if (source.Value.SourceRunning)
            {
                await onProgress(new("shutting_down_vm", 18, "Requesting a graceful shutdown before offline export."));
                await StopVmAsync(envelope.Vm.Name, request.ShutdownTimeoutSeconds, cancellationToken);
            }

            await onProgress(new("exporting_vm", 25, "Exporting the powered-off VM to an owned staging directory."));
            await ExportVmAsync(envelope.Vm.Name, stagingRoot, cancellationToken);
            // Each file's id is the first 32 hex characters of the SHA-256 of its forward-slash
            // relative path, so a retry reproduces the same ids and can resume; sorting makes the
            // order repeatable.
            List<MigrationTransferFile> files = Directory.EnumerateFiles(stagingRoot, "*", SearchOption.AllDirectories)
                .Where(x => !x.Equals(ownerMarker, StringComparison.OrdinalIgnoreCase))
                .Select(path => new MigrationTransferFile { RelativePath = Path.GetRelativePath(stagingRoot, path).Replace('\\', '/'), Length = new FileInfo(path).Length, FileId = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetRelativePath(stagingRoot, path).Replace('\\', '/')))).Substring(0, 32) })
                .OrderBy(x => x.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();
            // An export with no files other than the marker is treated as a failure.
            if (files.Count == 0) throw new ProvisioningException("MIGRATION_EXPORT_EMPTY", "Hyper-V export produced no transferable files.");
            // The policy may be null; it travels in the manifest with the VM, its NICs and the
            // file list.
            SecurityPolicyRecord? policy = await repository.GetSecurityPolicyAsync(envelope.Vm.Id, cancellationToken);
            MigrationTransferManifest manifest = new() { VmName = envelope.Vm.Name, OrderId = envelope.Vm.OrderId, Vm = envelope.Vm, Nics = envelope.Nics.ToList(), SecurityPolicy = policy, Files = files };

            await onProgress(new("registering_manifest", 32, $"Registering {files.Count} exported files with the destination Agent."));
            // Only success is checked here; the returned status is not used.
            await SendAsync<MigrationReceiveSessionStatus>(client, HttpMethod.Put, sessionBase + "/manifest", request.DestinationTransferToken, manifest, cancellationToken);
            // Zero-length files count toward the file list but add nothing to the byte total.
            long totalBytes = files.Sum(x => x.Length);
            long transferred = 0;
            foreach (MigrationTransferFile file in files)
            {
                // Asking the destination how much of each file it holds lets an interrupted upload
                // resume; those bytes count as already transferred for progress.
                MigrationTransferFileStatus remote = await SendAsync<MigrationTransferFileStatus>(client, HttpMethod.Get, sessionBase + "/files/" + file.FileId, request.DestinationTransferToken, null, cancellationToken);
                transferred += remote.ReceivedBytes;
                if (remote.Complete) continue;
                // Converts the forward-slash manifest path back to a local path under the staging
                // root.
                string filePath = Path.GetFullPath(Path.Combine(stagingRoot, file.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
                await using FileStream input = new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
                // Skips the bytes the destination already has; a complete file is skipped entirely
                // above.
                input.Position = remote.ReceivedBytes;
                // One 16 MiB buffer per file, reused for every chunk read from it.
                byte[] buffer = new byte[16 * 1024 * 1024];
                while (input.Position < input.Length)
                {
                    int count = await input.ReadAsync(buffer, cancellationToken);
                    if (count == 0) break;
                    // Copies exactly count bytes, so the request body and its hash cover only the
                    // data read and not stale bytes left in the buffer.
                    byte[] chunk = buffer.AsMemory(0, count).ToArray();
                    // The hash goes in a header so the destination can verify each chunk.
                    string chunkHash = Convert.ToHexStringLower(SHA256.HashData(chunk));
                    using ByteArrayContent content = new(chunk);
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    using HttpRequestMessage message = new(HttpMethod.Put, sessionBase + "/files/" + file.FileId + "?offset=" + (input.Position - count).ToString());
                    message.Headers.TryAddWithoutValidation("X-Transfer-Token", request.DestinationTransferToken);
                    message.Headers.TryAddWithoutValidation("X-Chunk-SHA256", chunkHash);
                    message.Content = content;
                    using HttpResponseMessage response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                    // A non-success status throws here, leaving the destination's received count
                    // as the resume point for a retry.
                    await EnsureSuccessAsync(response, cancellationToken);
                    transferred += count;
                    // Maps transfer progress onto 35 to 83 percent: 30 of 120 bytes gives
                    // 30*48/120 = 12, so 47; Min caps it at 83, and an all-empty export reports
                    // 83.
                    int percent = 35 + (int)Math.Min(48, totalBytes == 0 ? 48 : (transferred * 48 / totalBytes));
                    await onProgress(new("transferring_vm", percent, $"Transferred {transferred} of {totalBytes} bytes."));
                }
            }

            await onProgress(new("importing_destination_vm", 86, "Committing the verified export on the destination Agent."));
            // Commit asks the destination to import the uploaded files; the VM id is required as
            // proof of a completed import.
            MigrationReceiveCommitResult committed = await SendAsync<MigrationReceiveCommitResult>(client, HttpMethod.Post, sessionBase + "/commit", request.DestinationTransferToken, new { }, cancellationToken);
            if (!committed.Imported || string.IsNullOrWhiteSpace(committed.HyperVVmId)) throw new ProvisioningException("MIGRATION_DESTINATION_IMPORT_INCOMPLETE", "The destination Agent did not confirm a completed VM import.");
            // From here, a failure before unregistration deletes the destination session during
            // rollback.
            destinationImported = true;

            // Unregister only. The destination import has complete files, so source disks are retained for controlled recovery.
            await onProgress(new("unregistering_source_vm", 93, "Removing only the source Hyper-V registration; source disk files are retained for controlled recovery."));
            // The script refuses to unregister unless the VM is Off, which also guards the resume
            // path.
            await RemoveSourceRegistrationAsync(envelope.Vm.Name, cancellationToken);
            sourceUnregistered = true;

            bool activated = false;
            string? activationWarning = null;
            // The VM already lives on the destination, so an activation error is logged and
            // reported as a warning.
            if (request.StartAfterMigration)
            {
                try
                {
                    await onProgress(new("starting_destination_vm", 97, "Starting the imported VM on the destination Agent."));
                    MigrationReceiveCommitResult activation = await SendAsync<MigrationReceiveCommitResult>(client, HttpMethod.Post, sessionBase + "/activate", request.DestinationTransferToken, new { }, cancellationToken);
                    activated = activation.Activated;
                }
                catch (Exception ex)
                {
                    activationWarning = SafeError(ex.Message);
                    logger.LogWarning("event=migration_destination_activation_failed sessionId={SessionId} vmName={VmName} reason={Reason}", request.DestinationSessionId, envelope.Vm.Name, activationWarning);
                }
            }
            // Reports the locally computed byte total and file count with the destination's VM id.
            OfflineMigrationResultDetails json = new(request.DestinationHost, request.DestinationAgentBaseUrl, request.DestinationSessionId, request.DestinationStoragePath, totalBytes, files.Count, committed.HyperVVmId, true, true, activated, activationWarning);
            return new("Migrated", "migration-offline", null, json);
        }
        catch
        {
            // Rollback runs only while the source is still registered; afterwards the destination
            // copy is the only registered VM.
            if (!sourceUnregistered)
            {
                if (destinationImported)
                {
                    // Cleanup errors are logged and not thrown, so the original exception is still
                    // the one rethrown below. The rollback calls do not take the task's token, which
                    // may be the very cancellation that brought the task here.
                    try { await SendNoResultAsync(client, HttpMethod.Delete, sessionBase, request.DestinationTransferToken, null, CancellationToken.None); }
                    catch (Exception cleanupEx) { logger.LogError(cleanupEx, "Destination migration rollback failed for session {SessionId}.", request.DestinationSessionId); }
                }
                // StartSourceVmAsync starts the VM only if it is Off, so a VM that never stopped
                // is left alone.
                if (originallyRunning)
                {
                    try { await StartSourceVmAsync(envelope.Vm.Name, CancellationToken.None); }
                    catch (Exception startEx) { logger.LogError(startEx, "Source VM restart failed during offline migration rollback for {VmName}.", envelope.Vm.Name); }
                }
            }
            // The bare rethrow keeps the original exception and stack trace.
            throw;
        }
        finally
        {
            // Remove only the owned source export staging directory; never any destination or source VM path.
            if (Directory.Exists(stagingRoot) && File.Exists(ownerMarker))
            {
                // Runs after success, after the resumed return and after failures; a cleanup error
                // only logs a warning.
                try { Directory.Delete(stagingRoot, true); }
                catch (Exception cleanupEx) { logger.LogWarning(cleanupEx, "Owned migration export staging cleanup failed for {VmName}.", envelope.Vm.Name); }
            }
        }
    }

    private static string CombinePath(Uri baseUri, string path) => baseUri.GetLeftPart(UriPartial.Authority).TrimEnd('/') + path;
    /// <summary>
    /// Sends the transfer token header and an optional JSON body, throws on non-success, then reads
    /// the JSON reply; a JSON null reply throws InvalidDataException.
    /// </summary>
    private static async Task<T> SendAsync<T>(HttpClient client, HttpMethod method, string url, string token, object? body, CancellationToken cancellationToken)
    {
        using HttpRequestMessage message = new(method, url);
        message.Headers.TryAddWithoutValidation("X-Transfer-Token", token);
        if (body is not null) message.Content = JsonContent.Create(body, options: JsonOptions);
        using HttpResponseMessage response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        T? value = await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken);
        return value ?? throw new InvalidDataException("The destination Agent returned an empty migration response.");
    }

    /// <summary>
    /// Used where no reply body is needed; only the status is checked.
    /// </summary>
    private static async Task SendNoResultAsync(HttpClient client, HttpMethod method, string url, string token, object? body, CancellationToken cancellationToken)
    {
        using HttpRequestMessage message = new(method, url);
        message.Headers.TryAddWithoutValidation("X-Transfer-Token", token);
        if (body is not null) message.Content = JsonContent.Create(body, options: JsonOptions);
        using HttpResponseMessage response = await client.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Raises a ProvisioningException carrying the status code and the sanitized response body,
    /// passing whether the status is 500 or above as its third argument.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        string body = SafeError(await response.Content.ReadAsStringAsync(cancellationToken));
        throw new ProvisioningException("MIGRATION_DESTINATION_HTTP_FAILED", $"Destination Agent returned HTTP {(int)response.StatusCode}: {body}", (int)response.StatusCode >= 500);
    }

    /// <summary>
    /// The script prints null when no VM has that name, otherwise compact JSON with a running flag
    /// and the state as text; a null state string becomes Unknown.
    /// </summary>
    private static async Task<(bool SourceRunning, string State)?> TryGetSourceVmStateAsync(string vmName, CancellationToken cancellationToken)
    {
        string output = await RunPowerShellAsync("param($n) Import-Module Hyper-V -ErrorAction Stop; $vm=Get-VM -Name $n -ErrorAction SilentlyContinue; if(-not $vm){'null';return}; [PSCustomObject]@{running=($vm.State -eq 'Running');state=[string]$vm.State}|ConvertTo-Json -Compress", [vmName], cancellationToken);
        if (output.Trim().Equals("null", StringComparison.OrdinalIgnoreCase)) return null;
        using JsonDocument document = JsonDocument.Parse(output);
        return (document.RootElement.GetProperty("running").GetBoolean(), document.RootElement.GetProperty("state").GetString() ?? "Unknown");
    }

    /// <summary>
    /// Only Running and Off pass; states such as Saved or Paused throw.
    /// </summary>
    private static void EnsureSupportedSourceState(string state)
    {
        if (!state.Equals("Running", StringComparison.OrdinalIgnoreCase) && !state.Equals("Off", StringComparison.OrdinalIgnoreCase))
            throw new ProvisioningException("MIGRATION_SOURCE_STATE_UNSUPPORTED", "Offline migration requires the source VM to be Running or Off; current state is " + state + ".");
    }

    /// <summary>
    /// Returns at once if the VM is Off; otherwise it requests a guest shutdown and polls every 2
    /// seconds until Off or the timeout, so 120 seconds allows about 60 polls, then throws if the
    /// VM is still not Off.
    /// </summary>
    private static Task StopVmAsync(string vmName, int timeoutSeconds, CancellationToken cancellationToken) =>
        RunPowerShellNoResultAsync("param($n,$timeout)\nImport-Module Hyper-V -ErrorAction Stop\n$vm=Get-VM -Name $n -ErrorAction Stop\nif($vm.State -eq 'Off'){return}\nStop-VM -VM $vm -Shutdown -ErrorAction Stop\n$limit=(Get-Date).AddSeconds([int]$timeout)\ndo { Start-Sleep -Seconds 2; $vm=Get-VM -Name $n -ErrorAction Stop } while($vm.State -ne 'Off' -and (Get-Date) -lt $limit)\nif($vm.State -ne 'Off'){throw 'The VM did not shut down gracefully before the offline migration timeout.'}", [vmName, timeoutSeconds.ToString()], cancellationToken);
    /// <summary>
    /// Export-VM writes the VM's files under the staging path; any error aborts the script.
    /// </summary>
    private static Task ExportVmAsync(string vmName, string path, CancellationToken cancellationToken) => RunPowerShellNoResultAsync("param($n,$p) Import-Module Hyper-V -ErrorAction Stop; Export-VM -Name $n -Path $p -ErrorAction Stop", [vmName, path], cancellationToken);
    /// <summary>
    /// Removes only the Hyper-V registration and throws if the VM is not Off.
    /// </summary>
    private static Task RemoveSourceRegistrationAsync(string vmName, CancellationToken cancellationToken) => RunPowerShellNoResultAsync("param($n) Import-Module Hyper-V -ErrorAction Stop; $vm=Get-VM -Name $n -ErrorAction Stop; if($vm.State -ne 'Off'){throw 'Source VM must be off before unregistering.'}; Remove-VM -VM $vm -Force -ErrorAction Stop", [vmName], cancellationToken);
    /// <summary>
    /// Does nothing when the VM is in any state other than Off.
    /// </summary>
    private static Task StartSourceVmAsync(string vmName, CancellationToken cancellationToken) => RunPowerShellNoResultAsync("param($n) Import-Module Hyper-V -ErrorAction Stop; $vm=Get-VM -Name $n -ErrorAction Stop; if($vm.State -eq 'Off'){Start-VM -VM $vm -ErrorAction Stop|Out-Null}", [vmName], cancellationToken);
    /// <summary>
    /// Runs the script and discards its output; failures still throw.
    /// </summary>
    private static async Task RunPowerShellNoResultAsync(string script, string[] arguments, CancellationToken cancellationToken) => await RunPowerShellAsync(script, arguments, cancellationToken);
    /// <summary>
    /// Writes the script to a uniquely named temp .ps1 and runs it with powershell.exe -File,
    /// passing each argument as a separate list entry that binds to the script's param block. A
    /// non-zero exit throws with sanitized stderr, or stdout when stderr is empty, and the temp
    /// file is always deleted.
    /// </summary>
    internal static async Task<string> RunPowerShellAsync(string script, string[] arguments, CancellationToken cancellationToken)
    {
        string temp = Path.Combine(Path.GetTempPath(), "zenriza-offline-migration-" + Guid.NewGuid().ToString("N") + ".ps1");
        // The byte-order mark makes Windows PowerShell read the script as UTF-8 rather than the
        // system code page.
        await File.WriteAllTextAsync(temp, script, new UTF8Encoding(true), cancellationToken);
        try
        {
            ProcessStartInfo info = new("powershell.exe") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            info.ArgumentList.Add("-NoProfile"); info.ArgumentList.Add("-NonInteractive"); info.ArgumentList.Add("-ExecutionPolicy"); info.ArgumentList.Add("Bypass"); info.ArgumentList.Add("-File"); info.ArgumentList.Add(temp);
            foreach (string arg in arguments) info.ArgumentList.Add(arg);
            using Process process = Process.Start(info) ?? throw new InvalidOperationException("PowerShell could not be started.");
            // Cancellation kills the whole process tree, so no script outlives the call.
            using CancellationTokenRegistration kill = cancellationToken.Register(() => { try { process.Kill(true); } catch { } });
            // Both streams are read concurrently before waiting, so a child process that fills one
            // pipe cannot block its own exit.
            Task<string> outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            Task<string> errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
            // Cancellation makes this wait throw, while the registration kills the process tree.
            await process.WaitForExitAsync(cancellationToken);
            string output = await outputTask;
            string error = await errorTask;
            if (process.ExitCode != 0) throw new InvalidOperationException(SafeError(error.Length > 0 ? error : output));
            return output.Trim();
        }
        finally { try { File.Delete(temp); } catch { } }
    }

    private static string SafeError(string value)
    {
        // Removes NUL characters and joins all lines with single spaces before redaction and
        // length limiting.
        string collapsed = string.Join(' ', value.Replace("\0", string.Empty).Split(['\r','\n'], StringSplitOptions.RemoveEmptyEntries)).Trim();
        // Replaces the value after a token name, so "X-Transfer-Token: abc123, next" becomes
        // "X-Transfer-Token=[REDACTED], next".
        collapsed = Regex.Replace(collapsed, "(?i)(transferToken|x-transfer-token)[\\s\\\"':=]+[^,;\\s\\\"]+", "$1=[REDACTED]");
        // Messages are cut to at most 1200 characters.
        return collapsed.Length <= 1200 ? collapsed : collapsed[..1200];
    }
}
