/*
 * Checks over a real SSH password login that a provisioned Linux VM accepts the root password and
 * that sshd allows password and root logins, while pinning the server host key.
 * VerifyProvisioningAsync finds the one external NIC in the order, checks the SSH profile and
 * user, then calls TryVerifyAsync and turns a null result into a provisioning failure.
 * TryVerifyAsync hooks a HostKeyContinuity instance to the host key event, connects, runs one
 * shell probe, and returns null on failed login or transient errors unless a host key mismatch was
 * recorded, which is thrown instead.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ZenriZa.HyperV.Agent.Contracts;
using Renci.SshNet;
using ConnectionInfo = Renci.SshNet.ConnectionInfo;
using Renci.SshNet.Common;

namespace ZenriZa.HyperV.Agent.Services;

public sealed record LinuxSshAccessVerification(
    bool PasswordLoginSucceeded,
    bool RootPasswordStateValid,
    bool PasswordAuthenticationEnabled,
    bool PermitRootLoginEnabled,
    SshHostKeyResult HostKey);

public sealed class LinuxSshAccessVerifier
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(12);
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(15);

    public async Task<SshHostKeyResult> VerifyProvisioningAsync(
        ProvisionEnvelope envelope,
        ProvisionResult provisionResult,
        CancellationToken cancellationToken)
    {
        // Collects the network IDs whose runtime NIC role is "external", ignoring case, so that
        // order NICs can be matched to them.
        var externalRuntimeNetworks = envelope.Runtime.Nics
            .Where(x => x.NetworkRole.Equals(
                "external",
                StringComparison.OrdinalIgnoreCase))
            .Select(x => x.NetworkId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var externalNics = envelope.Order.Nics
            .Where(x => externalRuntimeNetworks.Contains(x.NetworkId))
            .ToArray();
        // Zero matches and several matches both fail; for example, two order NICs on external
        // networks give a Length of 2.
        if (externalNics.Length != 1)
        {
            throw new ProvisioningException("LINUX_EXTERNAL_NIC_INVALID", "The Linux VM must have exactly one external NIC for credential verification.");
        }
        // Only the "ssh" protocol, in any case, with a port from 1 to 65535 passes.
        if (!envelope.Order.RemoteAccess.Protocol.Equals("ssh", StringComparison.OrdinalIgnoreCase) ||
            envelope.Order.RemoteAccess.Port is < 1 or > 65535)
        {
            throw new ProvisioningException("LINUX_SSH_PROFILE_UNSUPPORTED", "Linux credential verification requires a valid SSH endpoint.");
        }
        if (!envelope.Runtime.AdminUsername.Equals("root", StringComparison.Ordinal))
        {
            throw new ProvisioningException("LINUX_LOGIN_USER_UNSUPPORTED", "Linux credential verification currently requires the root account.");
        }
        // A null repair ID leaves the repair guard out of the probe. The fingerprint saved at
        // provisioning pins the key when present; without it, any key is accepted and recorded.
        var result = await TryVerifyAsync(
            externalNics[0].IpAddress,
            envelope.Order.RemoteAccess.Port,
            envelope.Runtime.AdminUsername,
            envelope.Order.AdminPassword,
            provisionResult.SshHostKey?.FingerprintSha256,
            provisionResult.SshHostKey?.Algorithm,
            null,
            cancellationToken);
        if (result is null)
        {
            throw new ProvisioningException("LINUX_PASSWORD_VERIFICATION_FAILED", "The submitted Linux administrator credential could not complete a real SSH login and security-state verification.");
        }
        return result.HostKey;
    }

    public async Task<LinuxSshAccessVerification?> TryVerifyAsync(
        string host,
        int port,
        string username,
        string password,
        string? expectedFingerprint,
        string? expectedAlgorithm,
        string? repairId,
        CancellationToken cancellationToken)
    {
        var hostKey = new HostKeyContinuity(expectedFingerprint, expectedAlgorithm);
        var connection = new ConnectionInfo(host, port, username, new PasswordAuthenticationMethod(username, password))
        {
            Timeout = ConnectTimeout
        };
        using var client = new SshClient(connection)
        {
            KeepAliveInterval = TimeSpan.FromSeconds(5)
        };
        // The handler decides trust. A rejected key sets MismatchDetected, and the catch blocks
        // below report the failed connection as a mismatch.
        client.HostKeyReceived += (_, args) => args.CanTrust = hostKey.Accept(args.HostKey, args.HostKeyName);
        try
        {
            await client.ConnectAsync(cancellationToken);
            // The ID is parsed as a GUID and written back in canonical form before it goes inside
            // the single quotes. grep -Fqx needs an exact whole line of the ID file to match.
            var repairGuard = string.IsNullOrWhiteSpace(repairId)
                ? string.Empty
                : " && grep -Fqx '" + ValidateRepairId(repairId) + "' /var/lib/zenriza/access-repair.id";
            // The chain checks uid 0, a root password status beginning with P, and both settings
            // in the effective sshd -T config. Any failing step stops the && chain before printf
            // runs.
            var command = "test \"$(id -u)\" = \"0\" && passwd -S root | awk '$1==\"root\" && $2 ~ /^P/ {ok=1} END {exit ok?0:1}' && sshd_bin=$(command -v sshd || command -v /usr/sbin/sshd) && \"$sshd_bin\" -T | grep -Fqx 'passwordauthentication yes' && \"$sshd_bin\" -T | grep -Fqx 'permitrootlogin yes'"
                + repairGuard
                + " && printf ready";
            using var probe = client.CreateCommand(command);
            probe.CommandTimeout = CommandTimeout;
            await probe.ExecuteAsync(cancellationToken);
            // Success needs both exit status 0 and output that is exactly "ready" after trimming.
            if (probe.ExitStatus != 0 || !probe.Result.Trim().Equals("ready", StringComparison.Ordinal))
            {
                return null;
            }
            // All four flags are true because the probe checks them together. A null Result means
            // that no host key was accepted.
            return new LinuxSshAccessVerification(true, true, true, true, hostKey.Result
                ?? throw new ProvisioningException("LINUX_SSH_HOST_KEY_MISSING", "SSH credential verification did not observe a host key."));
        }
        catch (SshAuthenticationException)
        {
            // A host key mismatch is a hard error, while any other authentication failure just
            // means the credential was not verified.
            if (hostKey.MismatchDetected)
            {
                throw new ProvisioningException("LINUX_SSH_HOST_KEY_MISMATCH", "The Linux SSH host key does not match the key saved by the Agent.");
            }
            return null;
        }
        catch (Exception exception) when (IsTransient(exception))
        {
            // Transient network errors give null unless the key was rejected; other exceptions
            // propagate unchanged.
            if (hostKey.MismatchDetected)
            {
                throw new ProvisioningException("LINUX_SSH_HOST_KEY_MISMATCH", "The Linux SSH host key does not match the key saved by the Agent.", false, exception);
            }
            return null;
        }
    }

    /// <summary>
    /// Braced or unhyphenated GUID input is accepted and normalized to the hyphenated D form.
    /// </summary>
    private static string ValidateRepairId(string value)
    {
        if (!Guid.TryParse(value, out var parsed))
        {
            throw new ProvisioningException("PAYLOAD_INVALID", "Linux access repair identifier is invalid.");
        }
        return parsed.ToString("D");
    }

    private static bool IsTransient(Exception exception) =>
        exception is SocketException or SshConnectionException or SshOperationTimeoutException or TimeoutException;

    private sealed class HostKeyContinuity(string? expectedFingerprint, string? algorithm)
    {
        /// <summary>
        /// A blank expected fingerprint turns pinning off, so any key is accepted.
        /// </summary>
        private readonly string? expectedFingerprint = string.IsNullOrWhiteSpace(expectedFingerprint) ? null : expectedFingerprint;
        private byte[]? fingerprint;
        /// <summary>
        /// Starts as the expected algorithm or "unknown", and is replaced by each non-blank
        /// observed name.
        /// </summary>
        private string algorithm = string.IsNullOrWhiteSpace(algorithm) ? "unknown" : algorithm;

        public bool MismatchDetected { get; private set; }

        /// <summary>
        /// The timestamp is taken anew on each read.
        /// </summary>
        public SshHostKeyResult? Result => fingerprint is null
            ? null
            : new SshHostKeyResult(algorithm, FormatFingerprint(fingerprint), DateTimeOffset.UtcNow);

        public bool Accept(byte[] hostKey, string observedAlgorithm)
        {
            if (!string.IsNullOrWhiteSpace(observedAlgorithm))
            {
                algorithm = observedAlgorithm;
            }
            var currentHash = SHA256.HashData(hostKey);
            var current = FormatFingerprint(currentHash);
            // The formatted strings are compared as ASCII bytes in fixed time; strings of
            // different length never match.
            if (expectedFingerprint is not null &&
                !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expectedFingerprint), Encoding.ASCII.GetBytes(current)))
            {
                MismatchDetected = true;
                // A rejected hash is zeroed and not stored, so Result keeps any key accepted
                // earlier.
                CryptographicOperations.ZeroMemory(currentHash);
                return false;
            }
            fingerprint = currentHash;
            return true;
        }

        /// <summary>
        /// A 32-byte SHA-256 hash encodes to 44 Base64 characters ending in one '='. Trimming
        /// leaves 43 characters after the prefix, in the OpenSSH fingerprint style.
        /// </summary>
        private static string FormatFingerprint(byte[] value) =>
            "SHA256:" + Convert.ToBase64String(value).TrimEnd('=');
    }
}
