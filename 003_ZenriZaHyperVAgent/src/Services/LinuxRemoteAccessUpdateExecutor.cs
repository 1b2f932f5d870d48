/*
 * Changes the SSH port and allowed source ranges inside a Linux guest over SSH, then checks that
 * the guest answers on the new port and reverses the change if it does not. RunAsync validates the
 * payload and connects with the current admin password, trying the requested port before the
 * current one. It runs a generated bash script that rewrites sshd settings and firewall rules,
 * then logs in again on the new port with retries. On script or verification failure,
 * TryRollbackAsync runs the same script generator with old and new values swapped and checks the
 * old port. The rollback outcome shapes the error text and its retryable flag. One
 * HostKeyContinuity per task is shared by every SSH session, so all sessions must see one host
 * key.
 */
using System.Net.Sockets;
using ZenriZa.HyperV.Agent.Contracts;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using ConnectionInfo = Renci.SshNet.ConnectionInfo;
using Renci.SshNet.Common;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenriZa.HyperV.Agent.Services;

/// <summary>
/// Applies Linux-internal SSH remote-access changes after the platform has allocated the external TCP endpoint.
/// </summary>
public sealed class LinuxRemoteAccessUpdateExecutor
{
    /// <summary>
    /// The login name must start with a lowercase letter or underscore and may have at most 31 more
    /// lowercase letters, digits, underscores or hyphens, so it is 1 to 32 characters long.
    /// </summary>
    private static readonly Regex SafeUserName = new("^[a-z_][a-z0-9_-]{0,31}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Web defaults plus case-insensitive matching let camelCase or PascalCase payload property
    /// names bind to the parameter record.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Applied to every SSH connection attempt through ConnectionInfo.Timeout, so each port probe
    /// and each verification attempt can take up to 15 seconds.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Applied to every remote command, including the full update script, the diagnostics script
    /// and the `id -un` check.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(35);
    private readonly ILogger<LinuxRemoteAccessUpdateExecutor> _logger;

    public LinuxRemoteAccessUpdateExecutor(ILogger<LinuxRemoteAccessUpdateExecutor> logger)
    {
        _logger = logger;
    }

    public async Task<ManagementResult> RunAsync(
        ManagementTaskEnvelope envelope,
        Func<ProvisionProgress, Task> onProgress,
        CancellationToken cancellationToken)
    {
        // A JSON literal null deserializes to null and is turned into PAYLOAD_INVALID here; other
        // parse errors surface as whatever the serializer throws.
        var parameters = JsonSerializer.Deserialize<RemoteAccessUpdateParameters>(envelope.ParametersJson, JsonOptions)
            ?? throw new ProvisioningException("PAYLOAD_INVALID", "Linux remote-access parameters are invalid.");
        // Only NICs whose role is "external", compared case-insensitively, count; zero or several
        // such NICs both end the task before any SSH work.
        var externalNic = envelope.Nics
            .Where(x => x.NetworkRole.Equals("external", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (externalNic.Length != 1)
        {
            throw new ProvisioningException(
                "LINUX_EXTERNAL_NIC_INVALID",
                "The Linux VM must have exactly one external NIC for remote-access update.");
        }

        // Validate guarantees the external IP is non-blank, which is why the later `IpAddress!`
        // dereferences are made without checks.
        Validate(envelope, parameters, externalNic[0]);
        // A blank stored fingerprint becomes null inside HostKeyContinuity, so the first key seen
        // in this task is trusted and later sessions must match it.
        var expectedHostKey = new HostKeyContinuity(
            envelope.Vm.SshHostKeyFingerprintSha256,
            envelope.Vm.SshHostKeyAlgorithm);

        // A retry after Platform Core timeout may find the VM already using the requested port.
        await onProgress(new("authenticating_linux_remote_access", 20));
        // The returned port shows which endpoint answered. When a retried task finds the guest
        // already on the requested port, that port is reported in the result as
        // connectedUsingPort.
        var connection = await ConnectUsingCurrentOrRequestedPortAsync(
            externalNic[0].IpAddress!,
            envelope.Vm.RemotePort,
            parameters.Port,
            parameters.DefaultLoginUser,
            parameters.CurrentAdminPassword,
            expectedHostKey,
            cancellationToken);
        // The client is disconnected explicitly on every path before the later steps and is
        // disposed when this block ends.
        using (var client = connection.Client)
        {
            await onProgress(new("updating_linux_remote_access", 55));
            // Moves the guest from the recorded port and sources to the requested ones; platform
            // management ranges are added to any restricted source list inside the script.
            var script = BuildUpdateScript(
                oldPort: envelope.Vm.RemotePort,
                newPort: parameters.Port,
                oldAllowedSourceCidrs: envelope.Vm.RemoteAllowedSourceCidrs,
                newAllowedSourceCidrs: parameters.AllowedSourceCidrs,
                platformManagementCidrs: envelope.Runtime.PlatformManagementCidrs,
                osDistribution: parameters.OsDistribution);
            string updateDiagnostics;
            try
            {
                // Returns sanitized script stdout that is attached to later failure messages as
                // updateDiagnostics.
                updateDiagnostics = ExecuteShellScript(client, script, cancellationToken);
            }
            catch (ProvisioningException ex)
            {
                // The failed session is closed first because the rollback opens its own
                // connection, again trying both ports.
                client.Disconnect();
                var updateRollback = await TryRollbackAsync(
                    envelope,
                    parameters,
                    externalNic[0],
                    expectedHostKey,
                    "update_script_failed",
                    cancellationToken);
                // Retryable only when the script failure itself was retryable and the rollback did
                // not restore the old endpoint; a successful rollback makes the failure final.
                throw new ProvisioningException(
                    ex.Code,
                    BuildFailureMessage("Linux remote-access update failed before verification.", ex.Message, null, updateRollback),
                    ex.Retryable && !updateRollback.Succeeded,
                    ex);
            }

            // The script schedules the sshd restart about one second after it exits, so this
            // session is dropped and verification uses fresh connections on the new port.
            client.Disconnect();
            await onProgress(new("verifying_linux_remote_access", 85));
            try
            {
                // Up to eight attempts three seconds apart; a false result means the endpoint
                // answered but login or the `id -un` check failed.
                var verified = await CanAuthenticateWithRetryAsync(
                    externalNic[0].IpAddress!,
                    parameters.Port,
                    parameters.DefaultLoginUser,
                    parameters.CurrentAdminPassword,
                    expectedHostKey,
                    "updated",
                    cancellationToken);
                if (!verified)
                {
                    // Unlike the unreachable case below, this branch attaches the update
                    // diagnostics because the script did finish.
                    var rollback = await TryRollbackAsync(
                        envelope,
                        parameters,
                        externalNic[0],
                        expectedHostKey,
                        "new_endpoint_authentication_failed",
                        cancellationToken);
                    throw new ProvisioningException(
                        "LINUX_REMOTE_ACCESS_VERIFICATION_FAILED",
                        BuildFailureMessage("The updated Linux SSH endpoint could not be verified.", "authentication_failed", updateDiagnostics, rollback),
                        retryable: !rollback.Succeeded);
                }
            }
            catch (ProvisioningException ex) when (ex.Code == "LINUX_SSH_UNAVAILABLE")
            {
                var rollback = await TryRollbackAsync(
                    envelope,
                    parameters,
                    externalNic[0],
                    expectedHostKey,
                    "new_endpoint_unreachable",
                    cancellationToken);
                throw new ProvisioningException(
                    ex.Code,
                    BuildFailureMessage("The updated Linux SSH endpoint was not reachable during verification.", ex.Message, updateDiagnostics, rollback),
                    retryable: !rollback.Succeeded,
                    ex);
            }

            await onProgress(new("linux_remote_access_verified", 95));
            _logger.LogInformation(
                "Linux remote-access profile updated for VM {VmId}; oldPort={OldPort} newPort={NewPort} sourceCount={SourceCount}.",
                envelope.Vm.Id,
                envelope.Vm.RemotePort,
                parameters.Port,
                parameters.AllowedSourceCidrs.Length);

            // Reports the VM as Running with the applied SSH profile. The last argument is the
            // host key fingerprint captured during the task, or null if no key was ever accepted.
            return new(
                "Running",
                "remote-access-update",
                envelope.Vm.HyperVVmId,
                new
                {
                    guestOs = "linux",
                    distribution = parameters.OsDistribution,
                    defaultLoginUser = parameters.DefaultLoginUser,
                    remoteAccess = new { protocol = "ssh", port = parameters.Port, allowedSourceCidrs = parameters.AllowedSourceCidrs },
                    authentication = "ssh-password-authentication",
                    connectedUsingPort = connection.Port
                },
                expectedHostKey.Result);
        }
    }

    /// <summary>
    /// Rejects unsupported payloads before any network activity. Each check throws a
    /// ProvisioningException with its own code and the default retryable setting.
    /// </summary>
    private static void Validate(
        ManagementTaskEnvelope envelope,
        RemoteAccessUpdateParameters parameters,
        VmNicRecord externalNic)
    {
        // Keep the first release limited to tested root/SSH templates.
        if (!envelope.Vm.GuestOs.Equals("linux", StringComparison.OrdinalIgnoreCase)
            || !parameters.OsFamily.Equals("linux", StringComparison.OrdinalIgnoreCase))
        {
            throw new ProvisioningException("REMOTE_ACCESS_UNSUPPORTED", "Linux remote-access update is available only for Linux VMs.");
        }

        // Port must lie in 1..65535; the same range is enforced again when candidate ports are
        // filtered before connecting.
        if (!parameters.Protocol.Equals("ssh", StringComparison.OrdinalIgnoreCase)
            || !parameters.DefaultLoginProtocol.Equals("ssh", StringComparison.OrdinalIgnoreCase)
            || parameters.Port is < 1 or > 65535)
        {
            throw new ProvisioningException("LINUX_SSH_PROFILE_UNSUPPORTED", "Linux remote-access update requires a valid SSH endpoint.");
        }

        // The login must be exactly "root" by ordinal comparison, so any other name, including
        // "Root", is rejected even if it passes the name pattern.
        if (!parameters.DefaultLoginUser.Equals("root", StringComparison.Ordinal)
            || !SafeUserName.IsMatch(parameters.DefaultLoginUser))
        {
            throw new ProvisioningException(
                "LINUX_LOGIN_USER_UNSUPPORTED",
                "Linux remote-access update currently supports qualified root-login templates only.");
        }

        if (string.IsNullOrWhiteSpace(externalNic.IpAddress))
        {
            throw new ProvisioningException("LINUX_EXTERNAL_IP_MISSING", "The Linux external NIC does not have an IP address.");
        }

        // Only null or empty fails here; a whitespace-only password passes and is left for the SSH
        // server to reject.
        if (string.IsNullOrEmpty(parameters.CurrentAdminPassword))
        {
            throw new ProvisioningException("PAYLOAD_INVALID", "The current Linux administrator credential is missing.");
        }
    }

    /// <summary>
    /// Returns an open client and the port it reached. Authentication failure on any port outranks
    /// transient network errors, and a host key mismatch ends the search at once.
    /// </summary>
    private static async Task<(SshClient Client, int Port)> ConnectUsingCurrentOrRequestedPortAsync(
        string host,
        int currentPort,
        int requestedPort,
        string username,
        string password,
        HostKeyContinuity hostKey,
        CancellationToken cancellationToken)
    {
        // Retry after Platform Core outage may arrive after the Guest has already applied the requested port.
        var candidatePorts = new[] { requestedPort, currentPort }
            .Where(port => port is > 0 and <= 65535)
            .Distinct()
            .ToArray();
        // Kept as the inner exception of the final unavailable error; it stays null when every
        // candidate port was filtered out.
        Exception? lastTransient = null;
        var sawAuthenticationFailure = false;
        // The loop continues after auth and transient failures so the other port still gets tried.
        foreach (var port in candidatePorts)
        {
            // Each attempt gets a new client sharing the same HostKeyContinuity, so a key accepted
            // on one port binds the other.
            var client = CreateClient(host, port, username, password, hostKey);
            try
            {
                // On success ownership of the client passes to the caller, which must dispose it.
                await client.ConnectAsync(cancellationToken);
                return (client, port);
            }
            catch (SshAuthenticationException ex)
            {
                client.Dispose();
                // A rejected host key can surface as either an authentication or a connection
                // exception, so both catch blocks consult the shared flag.
                if (hostKey.MismatchDetected)
                {
                    throw new ProvisioningException(
                        "LINUX_SSH_HOST_KEY_MISMATCH",
                        "The Linux SSH host key does not match the key saved by the Agent.",
                        retryable: false,
                        innerException: ex);
                }
                // Recorded rather than thrown so that the other port is still tried.
                sawAuthenticationFailure = true;
            }
            catch (Exception ex) when (IsTransient(ex))
            {
                client.Dispose();
                if (hostKey.MismatchDetected)
                {
                    throw new ProvisioningException(
                        "LINUX_SSH_HOST_KEY_MISMATCH",
                        "The Linux SSH host key does not match the key saved by the Agent.",
                        retryable: false,
                        innerException: ex);
                }
                lastTransient = ex;
            }
            catch
            {
                // Any other exception type is not treated as transient; the client is released
                // before it propagates.
                client.Dispose();
                throw;
            }
        }

        // A wrong password on one port and an unreachable other port yields this non-retryable
        // credential error.
        if (sawAuthenticationFailure)
        {
            throw new ProvisioningException(
                "LINUX_CURRENT_PASSWORD_INVALID",
                "The current Linux administrator credential was rejected.");
        }

        throw new ProvisioningException(
            "LINUX_SSH_UNAVAILABLE",
            "The Linux SSH service was not reachable during remote-access update.",
            retryable: true,
            innerException: lastTransient);
    }

    /// <summary>
    /// Runs a script in one remote command and returns sanitized stdout. It throws
    /// LINUX_REMOTE_ACCESS_UPDATE_FAILED on timeout, dropped session or nonzero exit.
    /// </summary>
    private string ExecuteShellScript(SshClient client, string script, CancellationToken cancellationToken)
    {
        // Base64 has no single quotes or shell metacharacters, so the whole script fits in one
        // single-quoted word. Bash decodes and runs it without further quoting.
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(script));
        using var command = client.CreateCommand($"printf '%s' '{encoded}' | base64 -d | bash");
        // Execute blocks for up to 35 seconds; cancellation is not passed into the call and is
        // only checked after it returns.
        command.CommandTimeout = CommandTimeout;
        try
        {
            command.Execute();
        }
        catch (Exception ex) when (IsTransient(ex))
        {
            // A timed-out or dropped session may leave the script half done, so it fails as the
            // update script does and the caller rolls back.
            throw new ProvisioningException(
                "LINUX_REMOTE_ACCESS_UPDATE_FAILED",
                "The Linux remote-access update script did not complete.",
                retryable: true,
                innerException: ex);
        }
        // Checked after execution, so a cancelled task still lets a started script finish before
        // stopping.
        cancellationToken.ThrowIfCancellationRequested();
        if (command.ExitStatus != 0)
        {
            // The raw error text is not sanitized here; BuildFailureMessage and the rollback error
            // path sanitize it before it is reported.
            var diagnostics = (command.Error + "\n" + command.Result).Trim();
            // Caps the message at 500 characters, so long script output is cut at the front of
            // stdout after stderr.
            if (diagnostics.Length > 500)
            {
                diagnostics = diagnostics[..500];
            }
            throw new ProvisioningException(
                "LINUX_REMOTE_ACCESS_UPDATE_FAILED",
                string.IsNullOrWhiteSpace(diagnostics) ? "The Linux remote-access update script failed." : diagnostics,
                retryable: true);
        }

        // Only the successful output is sanitized here; it carries the script's final summary
        // line.
        var sanitizedDiagnostics = SanitizeDiagnostic(command.Result);
        _logger.LogInformation("Linux remote-access update script completed; diagnostics={Diagnostics}", sanitizedDiagnostics);
        return sanitizedDiagnostics;
    }

    /// <summary>
    /// A login counts only if the session opens, `/usr/bin/id -un` exits 0, and its trimmed output
    /// equals the username exactly. Authentication failure returns false, while network failure
    /// becomes LINUX_SSH_UNAVAILABLE.
    /// </summary>
    private static async Task<bool> CanAuthenticateAsync(
        string host,
        int port,
        string username,
        string password,
        HostKeyContinuity hostKey,
        CancellationToken cancellationToken)
    {
        // A new client per call, disposed on every exit, so each verification attempt performs a
        // full handshake and host key check.
        using var client = CreateClient(host, port, username, password, hostKey);
        try
        {
            await client.ConnectAsync(cancellationToken);
            using var command = client.CreateCommand("/usr/bin/id -un");
            command.CommandTimeout = CommandTimeout;
            await command.ExecuteAsync(cancellationToken);
            return command.ExitStatus == 0
                   && command.Result.Trim().Equals(username, StringComparison.Ordinal);
        }
        catch (SshAuthenticationException)
        {
            if (hostKey.MismatchDetected)
            {
                // This throw keeps the default retryable value, unlike the transient branch below,
                // which sets it to false explicitly.
                throw new ProvisioningException(
                    "LINUX_SSH_HOST_KEY_MISMATCH",
                    "The Linux SSH host key does not match the key saved by the Agent.");
            }
            // A rejected password is reported as false so the retry loop tries again, which covers
            // sshd still restarting.
            return false;
        }
        catch (Exception ex) when (IsTransient(ex))
        {
            if (hostKey.MismatchDetected)
            {
                throw new ProvisioningException(
                    "LINUX_SSH_HOST_KEY_MISMATCH",
                    "The Linux SSH host key does not match the key saved by the Agent.",
                    retryable: false,
                    innerException: ex);
            }

            throw new ProvisioningException(
                "LINUX_SSH_UNAVAILABLE",
                "The updated Linux SSH endpoint was not reachable during verification.",
                retryable: true,
                innerException: ex);
        }
    }

    /// <summary>
    /// Retries CanAuthenticateAsync up to eight times. It returns true on the first success and
    /// throws unavailable if any attempt was unreachable. It returns false only if every attempt
    /// answered but failed to log in.
    /// </summary>
    private async Task<bool> CanAuthenticateWithRetryAsync(
        string host,
        int port,
        string username,
        string password,
        HostKeyContinuity hostKey,
        string purpose,
        CancellationToken cancellationToken)
    {
        // With 3-second pauses between attempts this waits at least 21 seconds in total before
        // giving up, plus up to 15 seconds of connect time per attempt.
        const int attempts = 8;
        Exception? last = null;
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                var ok = await CanAuthenticateAsync(host, port, username, password, hostKey, cancellationToken);
                _logger.LogInformation(
                    "Linux SSH verification attempt completed; purpose={Purpose}; host={Host}; port={Port}; attempt={Attempt}; ok={Ok}.",
                    purpose,
                    host,
                    port,
                    attempt,
                    ok);
                // A false result is not final; the loop keeps trying, which gives the restarted
                // sshd time to accept passwords.
                if (ok)
                {
                    return true;
                }
            }
            catch (ProvisioningException ex) when (ex.Code == "LINUX_SSH_UNAVAILABLE")
            {
                // Only the unavailable code is caught; a host key mismatch from
                // CanAuthenticateAsync ends the loop immediately.
                last = ex;
                _logger.LogWarning(
                    ex,
                    "Linux SSH verification attempt failed; purpose={Purpose}; host={Host}; port={Port}; attempt={Attempt}/{Attempts}.",
                    purpose,
                    host,
                    port,
                    attempt,
                    attempts);
            }

            // No pause after the last attempt, so the result or error is returned without extra
            // delay.
            if (attempt < attempts)
            {
                await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
            }
        }

        // One unreachable attempt anywhere makes the outcome an exception even if later attempts
        // answered with false.
        if (last is not null)
        {
            throw new ProvisioningException(
                "LINUX_SSH_UNAVAILABLE",
                $"The Linux SSH endpoint was not reachable after {attempts} attempts; host={host}; port={port}; purpose={purpose}.",
                retryable: true,
                innerException: last);
        }

        return false;
    }

    /// <summary>
    /// Restores the recorded port and sources by running the update script in reverse. It never
    /// throws except on cancellation, and reports the outcome as a RemoteAccessRollbackResult with
    /// Attempted always true.
    /// </summary>
    private async Task<RemoteAccessRollbackResult> TryRollbackAsync(
        ManagementTaskEnvelope envelope,
        RemoteAccessUpdateParameters parameters,
        VmNicRecord externalNic,
        HostKeyContinuity expectedHostKey,
        string reason,
        CancellationToken cancellationToken)
    {
        _logger.LogWarning(
            "Linux remote-access update verification failed; attempting rollback for VM {VmId}; reason={Reason}; target={Host}; oldPort={OldPort}; newPort={NewPort}.",
            envelope.Vm.Id,
            reason,
            externalNic.IpAddress,
            envelope.Vm.RemotePort,
            parameters.Port);

        try
        {
            // The same two-port search as the forward path, so the rollback works whether or not
            // the guest already moved to the new port.
            var connection = await ConnectUsingCurrentOrRequestedPortAsync(
                externalNic.IpAddress!,
                envelope.Vm.RemotePort,
                parameters.Port,
                parameters.DefaultLoginUser,
                parameters.CurrentAdminPassword,
                expectedHostKey,
                cancellationToken);
            using var client = connection.Client;
            // Probed before the reverse script so the report shows the guest's listening state on
            // the new port as the update left it.
            var preRollbackDiagnostics = TryCollectRemoteAccessDiagnostics(client, parameters.Port, cancellationToken);
            // Old and new values are swapped, so the script reopens the recorded port and sources
            // and removes rules for the requested ones.
            var script = BuildUpdateScript(
                oldPort: parameters.Port,
                newPort: envelope.Vm.RemotePort,
                oldAllowedSourceCidrs: parameters.AllowedSourceCidrs,
                newAllowedSourceCidrs: envelope.Vm.RemoteAllowedSourceCidrs,
                platformManagementCidrs: envelope.Runtime.PlatformManagementCidrs,
                osDistribution: parameters.OsDistribution);
            // A failure here jumps to the catch below and is reported as an unsuccessful rollback
            // with its sanitized message.
            var rollbackDiagnostics = ExecuteShellScript(client, script, cancellationToken);
            client.Disconnect();

            // Gives the restart that the script schedules one second after exit time to take
            // effect before verification begins.
            await Task.Delay(TimeSpan.FromSeconds(4), cancellationToken);
            // Verifies the recorded port; an unreachable result throws and is reported through the
            // catch, while false becomes Succeeded false.
            var rolledBack = await CanAuthenticateWithRetryAsync(
                externalNic.IpAddress!,
                envelope.Vm.RemotePort,
                parameters.DefaultLoginUser,
                parameters.CurrentAdminPassword,
                expectedHostKey,
                "rollback",
                cancellationToken);
            _logger.LogWarning(
                "Linux remote-access rollback completed for VM {VmId}; rollbackSucceeded={RollbackSucceeded}; connectedUsingPort={ConnectedUsingPort}; diagnostics={Diagnostics}.",
                envelope.Vm.Id,
                rolledBack,
                connection.Port,
                BuildCombinedDiagnostics(preRollbackDiagnostics, rollbackDiagnostics));
            // Diagnostics combine the pre-rollback probe and the reverse script output, sanitized
            // and capped at 900 characters.
            return new RemoteAccessRollbackResult(
                Attempted: true,
                Succeeded: rolledBack,
                ConnectedUsingPort: connection.Port,
                Diagnostics: BuildCombinedDiagnostics(preRollbackDiagnostics, rollbackDiagnostics),
                Error: null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The error is redacted before it is logged and before it returns inside the result,
            // which BuildFailureMessage sanitizes again.
            var sanitizedError = SanitizeDiagnostic(ex.Message);
            _logger.LogError(
                ex,
                "Linux remote-access rollback failed for VM {VmId}; oldPort={OldPort}; newPort={NewPort}; error={Error}.",
                envelope.Vm.Id,
                envelope.Vm.RemotePort,
                parameters.Port,
                sanitizedError);
            return new RemoteAccessRollbackResult(
                Attempted: true,
                Succeeded: false,
                ConnectedUsingPort: null,
                Diagnostics: null,
                Error: sanitizedError);
        }
    }

    /// <summary>
    /// Runs a read-only probe script for the target port and returns its output prefixed with a
    /// label. On any failure except cancellation it returns an "unavailable" label with the
    /// sanitized error instead.
    /// </summary>
    private string TryCollectRemoteAccessDiagnostics(SshClient client, int targetPort, CancellationToken cancellationToken)
    {
        try
        {
            // `set +e` lets every probe run even when one fails. Output is a single line of
            // key=value fields separated by semicolons: socket unit state, sshd ports, listeners
            // on 22 or the target, and a local TCP connect test.
            var script =
                "set +e\n" +
                $"target_port={targetPort}\n" +
                "printf 'diagnostic_target_port=%s;' \"$target_port\"\n" +
                "printf 'ssh_socket_active='; systemctl is-active ssh.socket 2>/dev/null | tr '\\n' ' ' || printf 'unavailable'\n" +
                "printf ';ssh_socket_status='; systemctl status ssh.socket --no-pager -l 2>/dev/null | head -n 12 | tr '\\n' ' ' || printf 'unavailable'\n" +
                "printf ';sshd_ports='; sshd_bin=$(command -v sshd || command -v /usr/sbin/sshd || true); if [ -n \"$sshd_bin\" ]; then \"$sshd_bin\" -T 2>/dev/null | awk '$1==\"port\"{print $2}' | paste -sd, -; else printf 'sshd_missing'; fi\n" +
                "printf ';ss_listen='; ss -lntp 2>/dev/null | grep -E \"(:22|:${target_port})([[:space:]]|$)\" | tr '\\n' ' ' || printf 'missing'\n" +
                "printf ';local_127001='; if command -v timeout >/dev/null 2>&1; then timeout 3 bash -c \"cat < /dev/null > /dev/tcp/127.0.0.1/${target_port}\" >/dev/null 2>&1; else bash -c \"cat < /dev/null > /dev/tcp/127.0.0.1/${target_port}\" >/dev/null 2>&1; fi; if [ \"$?\" -eq 0 ]; then printf 'ok'; else printf 'failed'; fi";
            // This probe goes through ExecuteShellScript, so the probe's own nonzero exit or
            // timeout lands in the catch below.
            var output = ExecuteShellScript(client, script, cancellationToken);
            return "preRollbackDiagnostics=" + output;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var sanitized = SanitizeDiagnostic(ex.Message);
            _logger.LogWarning("Unable to collect Linux remote-access pre-rollback diagnostics; error={Error}.", sanitized);
            return "preRollbackDiagnosticsUnavailable=" + sanitized;
        }
    }

    /// <summary>
    /// Drops blank inputs and sanitizes each remaining value. It joins them with " | " and cuts the
    /// result to 900 characters; when all inputs are blank it returns an empty string.
    /// </summary>
    private static string? BuildCombinedDiagnostics(params string?[] values)
    {
        var sanitized = values
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(value => SanitizeDiagnostic(value))
            .ToArray();
        var combined = string.Join(" | ", sanitized);
        return combined.Length <= 900 ? combined : combined[..900];
    }

    /// <summary>
    /// Builds a single-line report of summary, cause, optional update diagnostics and rollback
    /// outcome. Every free-text part is sanitized and the whole is capped at 1200 characters.
    /// </summary>
    private static string BuildFailureMessage(
        string summary,
        string cause,
        string? updateDiagnostics,
        RemoteAccessRollbackResult rollback)
    {
        var builder = new StringBuilder();
        builder.Append(summary);
        builder.Append(" cause=");
        builder.Append(SanitizeDiagnostic(cause));
        // Omitted when the update script failed, since the callers on that path pass null.
        if (!string.IsNullOrWhiteSpace(updateDiagnostics))
        {
            builder.Append("; updateDiagnostics=");
            builder.Append(SanitizeDiagnostic(updateDiagnostics));
        }
        // Both rollback flags are always written, so a reader can tell an attempted but failed
        // rollback from a successful one.
        builder.Append("; rollbackAttempted=");
        builder.Append(rollback.Attempted ? "true" : "false");
        builder.Append("; rollbackSucceeded=");
        builder.Append(rollback.Succeeded ? "true" : "false");
        if (rollback.ConnectedUsingPort is not null)
        {
            builder.Append("; rollbackConnectedUsingPort=");
            builder.Append(rollback.ConnectedUsingPort);
        }
        if (!string.IsNullOrWhiteSpace(rollback.Diagnostics))
        {
            builder.Append("; rollbackDiagnostics=");
            builder.Append(SanitizeDiagnostic(rollback.Diagnostics));
        }
        if (!string.IsNullOrWhiteSpace(rollback.Error))
        {
            builder.Append("; rollbackError=");
            builder.Append(SanitizeDiagnostic(rollback.Error));
        }

        var message = builder.ToString();
        // The cap is applied after assembly, so with long diagnostics the trailing rollback fields
        // may be cut off.
        return message.Length <= 1200 ? message : message[..1200];
    }

    /// <summary>
    /// Returns an empty string for null or blank input; otherwise redacts credential-like text,
    /// collapses whitespace to single spaces, and caps the result at 700 characters.
    /// </summary>
    private static string SanitizeDiagnostic(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }
        // There is no word boundary, so the match can begin inside a word. It runs until
        // whitespace, ';', ',' or ':', so "password=abc;x" becomes "[REDACTED];x".
        var sanitized = Regex.Replace(value, "(?i)(password|passwd|secret|token|key|credential)[^\\s;,:]*", "[REDACTED]");
        // Keeps the prefix and masks the rest of the token, so "root:abc def" becomes
        // "root:[REDACTED] def".
        sanitized = Regex.Replace(sanitized, "(root:|zenrizaverify:)\\S+", "$1[REDACTED]");
        // Any run of 80 or more base64 characters, such as an echoed encoded script, is replaced
        // whole.
        sanitized = Regex.Replace(sanitized, "[A-Za-z0-9+/]{80,}={0,2}", "[REDACTED_BLOB]");
        sanitized = Regex.Replace(sanitized, "\\s+", " ").Trim();
        return sanitized.Length <= 700 ? sanitized : sanitized[..700];
    }

    /// <summary>
    /// Outcome of TryRollbackAsync. ConnectedUsingPort and Diagnostics are set only on the path
    /// that completed the reverse script; Error is set only on the failure path.
    /// </summary>
    private sealed record RemoteAccessRollbackResult(
        bool Attempted,
        bool Succeeded,
        int? ConnectedUsingPort,
        string? Diagnostics,
        string? Error);

    /// <summary>
    /// Bound from the task payload JSON. Validate enforces the protocol, port, user and password
    /// fields before any of them are used.
    /// </summary>
    private sealed record RemoteAccessUpdateParameters(
        string ConfirmVmId,
        string CurrentAdminPassword,
        string Protocol,
        int Port,
        string[] AllowedSourceCidrs,
        string OsFamily,
        string OsDistribution,
        string DefaultLoginUser,
        string DefaultLoginProtocol);

    /// <summary>
    /// Creates an unconnected client with password authentication. The host key callback defers to
    /// the shared HostKeyContinuity, so every session in one task applies the same key rule.
    /// </summary>
    private static SshClient CreateClient(
        string host,
        int port,
        string username,
        string password,
        HostKeyContinuity hostKey)
    {
        var connection = new ConnectionInfo(host, port, username, new PasswordAuthenticationMethod(username, password))
        {
            Timeout = ConnectTimeout
        };
        // A 5-second keepalive keeps idle sessions active during the long update script.
        var client = new SshClient(connection)
        {
            KeepAliveInterval = TimeSpan.FromSeconds(5)
        };
        client.HostKeyReceived += (_, args) =>
        {
            // Setting CanTrust to false makes the library abort the handshake, which callers see
            // as an exception and then check MismatchDetected.
            args.CanTrust = hostKey.Accept(args.HostKey, args.HostKeyName);
        };
        return client;
    }

    /// <summary>
    /// Enforces one host key across all sessions of a task. It uses the stored fingerprint when one
    /// exists and otherwise the first key seen, and exposes the accepted fingerprint for the task
    /// result.
    /// </summary>
    private sealed class HostKeyContinuity
    {
        /// <summary>
        /// Raw SHA-256 digest of the first accepted key; null until a key is accepted.
        /// </summary>
        private byte[]? fingerprint;
        /// <summary>
        /// Stored in the "SHA256:" plus unpadded base64 form, because Accept compares it against
        /// the formatted observed digest.
        /// </summary>
        private readonly string? expectedFingerprint;
        /// <summary>
        /// Overwritten by each non-blank algorithm name the server reports.
        /// </summary>
        private string algorithm;

        public HostKeyContinuity(string? expectedFingerprint, string? algorithm)
        {
            this.expectedFingerprint = string.IsNullOrWhiteSpace(expectedFingerprint)
                ? null
                : expectedFingerprint;
            this.algorithm = string.IsNullOrWhiteSpace(algorithm)
                ? "unknown"
                : algorithm;
        }

        /// <summary>
        /// Latched: once set it stays true for the rest of the task, so every later connect failure
        /// is reported as a host key mismatch.
        /// </summary>
        public bool MismatchDetected { get; private set; }

        /// <summary>
        /// Null when no key was accepted; the timestamp is taken each time the property is read.
        /// </summary>
        public SshHostKeyResult? Result =>
            fingerprint is null
                ? null
                : new SshHostKeyResult(algorithm, FormatFingerprint(fingerprint), DateTimeOffset.UtcNow);

        /// <summary>
        /// Returns whether to trust a presented key. A stored fingerprint must match exactly.
        /// Without one, the first key is kept and later keys must equal it.
        /// </summary>
        public bool Accept(byte[] hostKey, string observedAlgorithm)
        {
            // Recorded before the key is checked, so the algorithm name tracks the most recent key
            // presented, trusted or not.
            if (!string.IsNullOrWhiteSpace(observedAlgorithm))
            {
                algorithm = observedAlgorithm;
            }

            var observed = System.Security.Cryptography.SHA256.HashData(hostKey);
            var observedText = FormatFingerprint(observed);
            // FixedTimeEquals returns false for inputs of different lengths, so any difference in
            // format counts as a mismatch.
            if (expectedFingerprint is not null
                && !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(expectedFingerprint),
                    Encoding.ASCII.GetBytes(observedText)))
            {
                MismatchDetected = true;
                // Rejected digests are cleared, while the first accepted digest is kept in the
                // field.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(observed);
                return false;
            }
            // When a stored fingerprint exists and matched, this still runs on the first match, so
            // the digest is kept for the result and for later comparisons.
            if (fingerprint is null)
            {
                // The first Agent operation reads the key; later sessions compare the retained digest.
                fingerprint = observed;
                return true;
            }

            var trusted = System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(fingerprint, observed);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(observed);
            // A key other than the one read first in this task is a mismatch as well.
            MismatchDetected |= !trusted;
            return trusted;
        }

        /// <summary>
        /// Base64 of the 32-byte digest ends in a single '=', which is trimmed to give the usual
        /// OpenSSH fingerprint text.
        /// </summary>
        private static string FormatFingerprint(byte[] value) =>
            "SHA256:" + Convert.ToBase64String(value).TrimEnd('=');
    }

    /// <summary>
    /// Returns a bash script that moves sshd from oldPort to newPort and replaces firewall rules
    /// for the old and new source lists. The same function serves forward updates and rollbacks by
    /// swapping its arguments.
    /// </summary>
    private static string BuildUpdateScript(
        int oldPort,
        int newPort,
        IReadOnlyList<string> oldAllowedSourceCidrs,
        IReadOnlyList<string> newAllowedSourceCidrs,
        IReadOnlyList<string> platformManagementCidrs,
        string osDistribution)
    {
        // Exactly "centos-linux-7", ignoring case, selects edits made directly in the main
        // sshd_config instead of a drop-in file.
        var isLegacyCentOS7 = osDistribution.Equals("centos-linux-7", StringComparison.OrdinalIgnoreCase);
        return $$"""
set -euo pipefail
old_port={{oldPort}}
new_port={{newPort}}
declare -a old_sources=({{FormatBashArray(oldAllowedSourceCidrs)}})
declare -a new_sources=({{FormatBashArray(newAllowedSourceCidrs)}})
declare -a platform_sources=({{FormatBashArray(platformManagementCidrs)}})
declare -a effective_old_sources=()
declare -a effective_new_sources=()
declare -a cleanup_sources=()
if [ "${#old_sources[@]}" -gt 0 ]; then
  for source in "${old_sources[@]}"; do effective_old_sources+=("$source"); done
fi
if [ "${#new_sources[@]}" -gt 0 ]; then
  for source in "${new_sources[@]}"; do effective_new_sources+=("$source"); done
fi
append_unique() {
  local value="$1"; shift
  local existing
  for existing in "$@"; do
    if [ "$existing" = "$value" ]; then return 1; fi
  done
  return 0
}
if [ "${#effective_old_sources[@]}" -gt 0 ] && [ "${#platform_sources[@]}" -gt 0 ]; then
  for source in "${platform_sources[@]}"; do
    if append_unique "$source" "${effective_old_sources[@]}"; then effective_old_sources+=("$source"); fi
  done
fi
if [ "${#effective_new_sources[@]}" -gt 0 ] && [ "${#platform_sources[@]}" -gt 0 ]; then
  for source in "${platform_sources[@]}"; do
    if append_unique "$source" "${effective_new_sources[@]}"; then effective_new_sources+=("$source"); fi
  done
fi
if [ "${#effective_old_sources[@]}" -gt 0 ]; then
  for source in "${effective_old_sources[@]}"; do cleanup_sources+=("$source"); done
fi
if [ "${#effective_new_sources[@]}" -gt 0 ]; then
  for source in "${effective_new_sources[@]}"; do cleanup_sources+=("$source"); done
fi
sshd_bin=$(command -v sshd || command -v /usr/sbin/sshd || true)
if [ -z "$sshd_bin" ]; then echo sshd_missing >&2; exit 30; fi
{{BuildSshConfigScript(isLegacyCentOS7)}}
if command -v semanage >/dev/null 2>&1; then
  semanage port -a -t ssh_port_t -p tcp "$new_port" >/dev/null 2>&1 || semanage port -m -t ssh_port_t -p tcp "$new_port" >/dev/null 2>&1 || true
fi
remove_firewalld_rich() {
  local cidr="$1"; local port="$2"; local zone="$3"
  firewall-cmd --permanent --zone="$zone" --remove-rich-rule="rule family=ipv4 source address=${cidr} port port=${port} protocol=tcp accept" >/dev/null 2>&1 || true
}
if command -v firewall-cmd >/dev/null 2>&1 && firewall-cmd --state >/dev/null 2>&1; then
  zone=$(firewall-cmd --get-default-zone 2>/dev/null || printf public)
  firewall-cmd --permanent --zone="$zone" --remove-service=ssh >/dev/null 2>&1 || true
  firewall-cmd --permanent --zone="$zone" --remove-port="${old_port}/tcp" >/dev/null 2>&1 || true
  firewall-cmd --permanent --zone="$zone" --remove-port="${new_port}/tcp" >/dev/null 2>&1 || true
  if [ "${#cleanup_sources[@]}" -gt 0 ]; then
    for source in "${cleanup_sources[@]}"; do
      [ -n "$source" ] || continue
      remove_firewalld_rich "$source" "$old_port" "$zone"
      remove_firewalld_rich "$source" "$new_port" "$zone"
    done
  fi
  if [ "${#effective_new_sources[@]}" -eq 0 ]; then
    firewall-cmd --permanent --zone="$zone" --add-port="${new_port}/tcp" >/dev/null
  else
    for source in "${effective_new_sources[@]}"; do
      firewall-cmd --permanent --zone="$zone" --add-rich-rule="rule family=ipv4 source address=${source} port port=${new_port} protocol=tcp accept" >/dev/null
    done
  fi
  firewall-cmd --reload >/dev/null
elif command -v ufw >/dev/null 2>&1; then
  ufw --force delete allow "${old_port}/tcp" >/dev/null 2>&1 || true
  ufw --force delete allow "${new_port}/tcp" >/dev/null 2>&1 || true
  if [ "${#cleanup_sources[@]}" -gt 0 ]; then
    for source in "${cleanup_sources[@]}"; do
      [ -n "$source" ] || continue
      ufw --force delete allow from "$source" to any port "$old_port" proto tcp >/dev/null 2>&1 || true
      ufw --force delete allow from "$source" to any port "$new_port" proto tcp >/dev/null 2>&1 || true
    done
  fi
  if [ "${#effective_new_sources[@]}" -eq 0 ]; then
    ufw allow "${new_port}/tcp" >/dev/null 2>&1 || true
  else
    for source in "${effective_new_sources[@]}"; do ufw allow from "$source" to any port "$new_port" proto tcp >/dev/null 2>&1 || true; done
  fi
else
  while iptables -D INPUT -p tcp --dport "$old_port" -j ACCEPT >/dev/null 2>&1; do :; done
  while iptables -D INPUT -p tcp --dport "$new_port" -j ACCEPT >/dev/null 2>&1; do :; done
  if [ "${#cleanup_sources[@]}" -gt 0 ]; then
    for source in "${cleanup_sources[@]}"; do
      [ -n "$source" ] || continue
      while iptables -D INPUT -p tcp -s "$source" --dport "$old_port" -j ACCEPT >/dev/null 2>&1; do :; done
      while iptables -D INPUT -p tcp -s "$source" --dport "$new_port" -j ACCEPT >/dev/null 2>&1; do :; done
    done
  fi
  if [ "${#effective_new_sources[@]}" -eq 0 ]; then
    iptables -I INPUT -p tcp --dport "$new_port" -j ACCEPT
  else
    for source in "${effective_new_sources[@]}"; do iptables -I INPUT -p tcp -s "$source" --dport "$new_port" -j ACCEPT; done
  fi
fi
mkdir -p /run/sshd /var/run/sshd 2>/dev/null || true
"$sshd_bin" -t
effective_ports=$("$sshd_bin" -T 2>/dev/null | awk '$1=="port"{print $2}' | paste -sd, -)
ssh_socket_state=unavailable
ssh_socket_action=not_present
if command -v systemctl >/dev/null 2>&1; then
  if systemctl list-unit-files --no-legend ssh.socket 2>/dev/null | grep -q '^ssh\.socket'; then
    ssh_socket_state=$(systemctl is-active ssh.socket 2>/dev/null || true)
    install -d -m 755 /etc/systemd/system/ssh.socket.d
    cat >/etc/systemd/system/ssh.socket.d/00-zenriza-listen.conf <<ZENRIZA_SSH_SOCKET
[Socket]
ListenStream=
ListenStream=${new_port}
ZENRIZA_SSH_SOCKET
    systemctl daemon-reload
    systemctl restart ssh.socket
    ssh_socket_action="listenstream_${new_port}_restarted"
  fi
  if systemctl list-unit-files --no-legend ssh.service 2>/dev/null | grep -q '^ssh\.service'; then ssh_service=ssh; else ssh_service=sshd; fi
  nohup /bin/sh -c "sleep 1; systemctl restart \"$ssh_service\"" >/dev/null 2>&1 &
else
  nohup /bin/sh -c 'sleep 1; service sshd restart || service ssh restart' >/dev/null 2>&1 &
fi
printf 'remote_access_updated old_port=%s new_port=%s effective_ports=%s firewall=updated ssh_socket_state=%s ssh_socket_action=%s ssh_restart=scheduled' "$old_port" "$new_port" "$effective_ports" "$ssh_socket_state" "$ssh_socket_action"
""";
    }

    /// <summary>
    /// Returns the sshd configuration snippet inserted into the update script. It sets the port
    /// from `$new_port` and turns on password and root login.
    /// </summary>
    private static string BuildSshConfigScript(bool legacyCentOS7)
    {
        if (!legacyCentOS7)
        {
            // Writes a drop-in file and also edits the main config when it has no Include for the
            // drop-in directory. Each setting is replaced with sed, then appended if grep still
            // cannot find it.
            return """
install -d -m 755 /etc/ssh/sshd_config.d
printf 'Port %s\nPasswordAuthentication yes\nPermitRootLogin yes\n' "$new_port" > /etc/ssh/sshd_config.d/00-zenriza-access.conf
if ! grep -qE '^[[:space:]]*Include[[:space:]]+/etc/ssh/sshd_config\.d/\*\.conf' /etc/ssh/sshd_config; then
  sed -ri "s/^[#[:space:]]*Port[[:space:]].*/Port ${new_port}/" /etc/ssh/sshd_config
  grep -qE "^[[:space:]]*Port[[:space:]]+${new_port}([[:space:]]|$)" /etc/ssh/sshd_config || printf "\nPort %s\n" "$new_port" >> /etc/ssh/sshd_config
  sed -ri 's/^[#[:space:]]*PasswordAuthentication[[:space:]].*/PasswordAuthentication yes/' /etc/ssh/sshd_config
  grep -qE '^[[:space:]]*PasswordAuthentication[[:space:]]+yes' /etc/ssh/sshd_config || printf '\nPasswordAuthentication yes\n' >> /etc/ssh/sshd_config
  sed -ri 's/^[#[:space:]]*PermitRootLogin[[:space:]].*/PermitRootLogin yes/' /etc/ssh/sshd_config
  grep -qE '^[[:space:]]*PermitRootLogin[[:space:]]+yes' /etc/ssh/sshd_config || printf '\nPermitRootLogin yes\n' >> /etc/ssh/sshd_config
fi
""";
        }

        // Edits only the main sshd_config, using the same replace-then-append pattern for each
        // setting.
        return """
sed -ri "s/^[#[:space:]]*Port[[:space:]].*/Port ${new_port}/" /etc/ssh/sshd_config
grep -qE "^[[:space:]]*Port[[:space:]]+${new_port}([[:space:]]|$)" /etc/ssh/sshd_config || printf "\nPort %s\n" "$new_port" >> /etc/ssh/sshd_config
sed -ri 's/^[#[:space:]]*PasswordAuthentication[[:space:]].*/PasswordAuthentication yes/' /etc/ssh/sshd_config
grep -qE '^[[:space:]]*PasswordAuthentication[[:space:]]+yes' /etc/ssh/sshd_config || printf '\nPasswordAuthentication yes\n' >> /etc/ssh/sshd_config
sed -ri 's/^[#[:space:]]*PermitRootLogin[[:space:]].*/PermitRootLogin yes/' /etc/ssh/sshd_config
grep -qE '^[[:space:]]*PermitRootLogin[[:space:]]+yes' /etc/ssh/sshd_config || printf '\nPermitRootLogin yes\n' >> /etc/ssh/sshd_config
""";
    }

    /// <summary>
    /// Drops blank values and single-quotes each remaining one, turning every embedded quote into
    /// '"'"'; "a'b" becomes 'a'"'"'b', and an empty list yields an empty bash array.
    /// </summary>
    private static string FormatBashArray(IReadOnlyList<string> values) =>
        string.Join(' ', values.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => "'" + x.Replace("'", "'\"'\"'") + "'"));

    /// <summary>
    /// These four types mark network or timing failures. Callers retry or roll back on them; any
    /// other exception propagates.
    /// </summary>
    private static bool IsTransient(Exception exception) =>
        exception is SocketException or SshConnectionException or SshOperationTimeoutException or TimeoutException;
}
