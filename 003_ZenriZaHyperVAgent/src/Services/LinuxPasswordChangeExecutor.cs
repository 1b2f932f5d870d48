/*
 * Changes the password of a Linux VM's default SSH login through its single external NIC and then
 * proves the change. RunAsync parses and validates the task parameters, then first tries to log in
 * with the new password, so a repeated task succeeds without changing anything. Otherwise it logs
 * in with the current password, pipes the new credential into chpasswd, disconnects and logs in
 * again with the new password. One HostKeyContinuity instance is shared by every SSH client the
 * call creates, so all connections must present the same host key, and the fingerprint it records
 * goes into the result. Failures surface as ProvisioningException with a code and a boolean that
 * is true only for unreachable SSH, an interrupted command or a failed final verification.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenriZa.HyperV.Agent.Contracts;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using ConnectionInfo = Renci.SshNet.ConnectionInfo;
using Renci.SshNet.Common;

namespace ZenriZa.HyperV.Agent.Services;

public sealed class LinuxPasswordChangeExecutor(ILogger<LinuxPasswordChangeExecutor> logger)
{
    /// <summary>
    /// Matches a lowercase name of 1 to 32 characters that starts with a letter or underscore;
    /// Validate applies it together with an exact match on root.
    /// </summary>
    private static readonly Regex SafeUserName = new("^[a-z_][a-z0-9_-]{0,31}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Web defaults plus case-insensitive matching let keys such as newAdminPassword or
    /// NewAdminPassword bind to the record.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Applied as ConnectionInfo.Timeout for every client this class creates; CommandTimeout bounds
    /// both chpasswd and the id check.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(20);

    public async Task<ManagementResult> RunAsync(
        ManagementTaskEnvelope envelope,
        Func<ProvisionProgress, Task> onProgress,
        CancellationToken cancellationToken)
    {
        // Deserialize yields null for a JSON null literal, which becomes PAYLOAD_INVALID;
        // malformed JSON throws JsonException, which is not caught here.
        var parameters = JsonSerializer.Deserialize<LinuxPasswordChangeParameters>(envelope.ParametersJson, JsonOptions)
            ?? throw new ProvisioningException("PAYLOAD_INVALID", "Linux password-change parameters are invalid.", false, null);
        // The role match ignores case; zero external NICs or two or more are rejected, because the
        // SSH target address would be missing or ambiguous.
        var externalNics = envelope.Nics.Where(x => x.NetworkRole.Equals("external", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (externalNics.Length != 1)
        {
            throw new ProvisioningException("LINUX_EXTERNAL_NIC_INVALID", "The Linux VM must have exactly one external NIC for password change.", false, null);
        }

        var externalNic = externalNics[0];
        Validate(parameters, externalNic);
        // This single instance is passed to every client below, so a key pinned by the first
        // connection must be presented by all later ones.
        var expectedHostKey = new HostKeyContinuity(
            envelope.Vm.SshHostKeyFingerprintSha256,
            envelope.Vm.SshHostKeyAlgorithm);

        await onProgress(new ProvisionProgress("validating_linux_password_request", 10, null));
        await onProgress(new ProvisionProgress("checking_new_password", 20, null));
        // Returns false only when login or the id check fails; a host key mismatch or unreachable
        // SSH throws instead of falling through to the change.
        if (await CanAuthenticateAndVerifyIdentityAsync(
                externalNic.IpAddress, parameters.DefaultLoginPort, parameters.DefaultLoginUser,
                parameters.NewAdminPassword, expectedHostKey, cancellationToken))
        {
            logger.LogInformation("Linux password task detected that the requested new credential is already active; continuing as an idempotent success.");
            await onProgress(new ProvisionProgress("verifying_new_password", 95, null));
            return Success(envelope, parameters, expectedHostKey);
        }

        await onProgress(new ProvisionProgress("authenticating_current_password", 35, null));
        using var currentClient = CreateClient(externalNic.IpAddress, parameters.DefaultLoginPort,
            parameters.DefaultLoginUser, parameters.CurrentAdminPassword, expectedHostKey);
        try
        {
            await currentClient.ConnectAsync(cancellationToken);
        }
        catch (SshAuthenticationException exception)
        {
            // The mismatch flag is checked first so that a host key rejected by HostKeyContinuity
            // is reported as a mismatch rather than as a bad password or an outage.
            if (expectedHostKey.MismatchDetected)
            {
                throw new ProvisioningException("LINUX_SSH_HOST_KEY_MISMATCH", "The Linux SSH host key does not match the key saved by the Agent.", false, exception);
            }
            throw new ProvisioningException("LINUX_CURRENT_PASSWORD_INVALID", "The current Linux administrator credential was rejected.", false, exception);
        }
        catch (Exception exception) when (IsTransient(exception))
        {
            if (expectedHostKey.MismatchDetected)
            {
                throw new ProvisioningException("LINUX_SSH_HOST_KEY_MISMATCH", "The Linux SSH host key does not match the key saved by the Agent.", false, exception);
            }
            throw new ProvisioningException("LINUX_SSH_UNAVAILABLE", "The Linux SSH service was not reachable during password change.", true, exception);
        }

        await onProgress(new ProvisionProgress("changing_linux_password", 60, null));
        using (var command = currentClient.CreateCommand("/usr/sbin/chpasswd"))
        {
            command.CommandTimeout = CommandTimeout;
            // chpasswd reads one user:password pair per line, e.g. root:NewPass1 followed by a
            // newline.
            var passwordInput = Encoding.UTF8.GetBytes(parameters.DefaultLoginUser + ":" + parameters.NewAdminPassword + "\n");
            try
            {
                // Execution is started before stdin is written so the remote chpasswd is already
                // reading; disposing the input stream ends its input so the command can finish and
                // executeTask completes.
                var executeTask = command.ExecuteAsync(cancellationToken);
                using (var input = command.CreateInputStream())
                {
                    await input.WriteAsync(passwordInput, cancellationToken);
                    await input.FlushAsync(cancellationToken);
                }
                await executeTask;
            }
            catch (Exception exception) when (IsTransient(exception))
            {
                throw new ProvisioningException("LINUX_PASSWORD_CHANGE_INTERRUPTED", "The controlled Linux password command was interrupted.", true, exception);
            }
            finally
            {
                // Runs on success and on every failure path, so the encoded credential bytes do
                // not outlive the command.
                CryptographicOperations.ZeroMemory(passwordInput);
            }
            // Only reached after the command completed; a non-zero exit is treated as a policy
            // rejection and is not marked retryable.
            if (command.ExitStatus != 0)
            {
                throw new ProvisioningException("LINUX_PASSWORD_CHANGE_REJECTED", "The Linux password policy rejected the requested password change.", false, null);
            }
        }

        // The session is closed before verification so the new password is proven by a fresh
        // login; the one-second delay comes before that login.
        currentClient.Disconnect();
        await onProgress(new ProvisionProgress("verifying_new_password", 85, null));
        await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        // False here means the new password was refused or id printed a different user; this
        // failure is marked retryable.
        if (!await CanAuthenticateAndVerifyIdentityAsync(
                externalNic.IpAddress, parameters.DefaultLoginPort, parameters.DefaultLoginUser,
                parameters.NewAdminPassword, expectedHostKey, cancellationToken))
        {
            throw new ProvisioningException("LINUX_PASSWORD_VERIFICATION_FAILED", "The new Linux administrator credential could not be verified.", true, null);
        }

        await onProgress(new ProvisionProgress("linux_password_verified", 95, null));
        return Success(envelope, parameters, expectedHostKey);
    }

    /// <summary>
    /// Checks run in order and the first one that fails decides the error code.
    /// </summary>
    private static void Validate(LinuxPasswordChangeParameters parameters, VmNicRecord externalNic)
    {
        if (!parameters.OsFamily.Equals("linux", StringComparison.OrdinalIgnoreCase))
        {
            throw new ProvisioningException("PAYLOAD_INVALID", "The Linux password executor received a non-Linux payload.", false, null);
        }
        if (!parameters.DefaultLoginProtocol.Equals("ssh", StringComparison.OrdinalIgnoreCase) ||
            parameters.DefaultLoginPort is < 1 or > 65535)
        {
            throw new ProvisioningException("LINUX_SSH_PROFILE_UNSUPPORTED", "The Linux VM does not have a valid SSH endpoint for password change.", false, null);
        }
        // Only the exact, case-sensitive name root passes.
        if (!parameters.DefaultLoginUser.Equals("root", StringComparison.Ordinal) || !SafeUserName.IsMatch(parameters.DefaultLoginUser))
        {
            throw new ProvisioningException("LINUX_LOGIN_USER_UNSUPPORTED", "The Linux template default login account is not supported for password change.", false, null);
        }
        if (string.IsNullOrWhiteSpace(externalNic.IpAddress))
        {
            throw new ProvisioningException("LINUX_EXTERNAL_IP_MISSING", "The Linux external NIC does not have an IP address.", false, null);
        }
        // Empty or null passwords are rejected; whitespace-only passwords are allowed.
        if (string.IsNullOrEmpty(parameters.CurrentAdminPassword) || string.IsNullOrEmpty(parameters.NewAdminPassword))
        {
            throw new ProvisioningException("PAYLOAD_INVALID", "Linux password-change credentials are missing.", false, null);
        }
    }

    private static SshClient CreateClient(string host, int port, string username, string password, HostKeyContinuity hostKey)
    {
        var client = new SshClient(new ConnectionInfo(host, port, username, new PasswordAuthenticationMethod(username, password)) { Timeout = ConnectTimeout })
        {
            KeepAliveInterval = TimeSpan.FromSeconds(5)
        };
        // Every handshake of this client asks hostKey.Accept; a false result makes the connection
        // fail instead of trusting the key.
        client.HostKeyReceived += (_, args) => args.CanTrust = hostKey.Accept(args.HostKey, args.HostKeyName);
        return client;
    }

    /// <summary>
    /// Returns true only when password login succeeds and id -un exits with 0 and prints exactly
    /// the username; a refused password returns false, while a host key mismatch or a transient
    /// error throws.
    /// </summary>
    private static async Task<bool> CanAuthenticateAndVerifyIdentityAsync(string host, int port, string username, string password,
        HostKeyContinuity hostKey, CancellationToken cancellationToken)
    {
        using var client = CreateClient(host, port, username, password, hostKey);
        try
        {
            await client.ConnectAsync(cancellationToken);
            using var command = client.CreateCommand("/usr/bin/id -un");
            command.CommandTimeout = CommandTimeout;
            await command.ExecuteAsync(cancellationToken);
            // Output such as root plus a trailing newline trims to root and matches.
            return command.ExitStatus == 0 && command.Result.Trim().Equals(username, StringComparison.Ordinal);
        }
        catch (SshAuthenticationException)
        {
            if (hostKey.MismatchDetected)
            {
                throw new ProvisioningException("LINUX_SSH_HOST_KEY_MISMATCH", "The Linux SSH host key does not match the key saved by the Agent.", false, null);
            }
            return false;
        }
        catch (Exception exception) when (IsTransient(exception))
        {
            if (hostKey.MismatchDetected)
            {
                throw new ProvisioningException("LINUX_SSH_HOST_KEY_MISMATCH", "The Linux SSH host key does not match the key saved by the Agent.", false, exception);
            }
            throw new ProvisioningException("LINUX_SSH_UNAVAILABLE", "The Linux SSH service was not reachable during credential verification.", true, exception);
        }
    }

    /// <summary>
    /// Pins the SHA-256 hash of the first accepted host key and rejects any later key that differs;
    /// when a saved fingerprint exists, every key must also match it.
    /// </summary>
    private sealed class HostKeyContinuity
    {
        private readonly string? expectedFingerprint;
        private byte[]? fingerprint;
        private string algorithm;

        public HostKeyContinuity(string? expectedFingerprint, string? algorithm)
        {
            // A blank saved fingerprint means nothing is pinned in advance, so the first key seen
            // is trusted.
            this.expectedFingerprint = string.IsNullOrWhiteSpace(expectedFingerprint) ? null : expectedFingerprint;
            this.algorithm = string.IsNullOrWhiteSpace(algorithm) ? "unknown" : algorithm;
        }

        /// <summary>
        /// Only ever set to true, never cleared, so it still reports a mismatch after a later
        /// exception.
        /// </summary>
        public bool MismatchDetected { get; private set; }

        /// <summary>
        /// Null until a key has been accepted; the timestamp is taken at each read, not at
        /// acceptance.
        /// </summary>
        public SshHostKeyResult? Result => fingerprint is null
            ? null
            : new SshHostKeyResult(algorithm, FormatFingerprint(fingerprint), DateTimeOffset.UtcNow);

        public bool Accept(byte[] hostKey, string observedAlgorithm)
        {
            if (!string.IsNullOrWhiteSpace(observedAlgorithm))
            {
                // The algorithm is updated even when the key is then rejected.
                algorithm = observedAlgorithm;
            }
            var observedHash = SHA256.HashData(hostKey);
            var observedFingerprint = FormatFingerprint(observedHash);
            // The formatted strings are compared as ASCII bytes in fixed time, and strings of
            // different lengths never match.
            if (expectedFingerprint is not null &&
                !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expectedFingerprint), Encoding.ASCII.GetBytes(observedFingerprint)))
            {
                MismatchDetected = true;
                CryptographicOperations.ZeroMemory(observedHash);
                return false;
            }
            if (fingerprint is null)
            {
                // The hash array becomes the pin and is therefore not zeroed.
                fingerprint = observedHash;
                return true;
            }
            var trusted = CryptographicOperations.FixedTimeEquals(fingerprint, observedHash);
            CryptographicOperations.ZeroMemory(observedHash);
            // A key other than the one pinned earlier in this task is a mismatch as well.
            MismatchDetected |= !trusted;
            return trusted;
        }

        /// <summary>
        /// A 32-byte hash encodes to 44 Base64 characters ending in one padding character; trimming
        /// leaves 43 characters after the SHA256: prefix.
        /// </summary>
        private static string FormatFingerprint(byte[] value) => "SHA256:" + Convert.ToBase64String(value).TrimEnd('=');
    }

    private sealed record LinuxPasswordChangeParameters(
        string CurrentAdminPassword,
        string NewAdminPassword,
        string OsFamily,
        string OsDistribution,
        string DefaultLoginUser,
        string DefaultLoginProtocol,
        int DefaultLoginPort);

    /// <summary>
    /// Only these exception types are treated as transient; any other exception propagates
    /// unchanged from the callers.
    /// </summary>
    private static bool IsTransient(Exception exception) => exception is SocketException
        or SshConnectionException
        or SshOperationTimeoutException
        or TimeoutException;

    /// <summary>
    /// Carries the VM id, login details and recorded host key, but no password; Result is null if
    /// no host key was accepted.
    /// </summary>
    private static ManagementResult Success(ManagementTaskEnvelope envelope, LinuxPasswordChangeParameters parameters, HostKeyContinuity hostKey) =>
        new("Running", "change-password", envelope.Vm.HyperVVmId, new
        {
            osFamily = "linux",
            osDistribution = parameters.OsDistribution,
            windowsLoginUser = parameters.DefaultLoginUser,
            authenticationMethod = "ssh-password-authentication",
            sshPort = parameters.DefaultLoginPort
        }, hostKey.Result);
}
