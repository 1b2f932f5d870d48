/*
 * Restores SSH root password access to a Linux VM. It parses and validates the task parameters,
 * then checks whether the submitted credential already works over SSH on the VM's single external
 * NIC. Only if it does not, it runs a prepare management action and polls SSH until verification
 * succeeds or a deadline passes. Once the prepare step has been entered, a cleanup action runs in
 * a finally block. Progress goes to the caller's callback at fixed percentages, and the repair id
 * generated for prepare is also passed to each polling verification.
 */
using System.Text.Json;
using ZenriZa.HyperV.Agent.Contracts;

namespace ZenriZa.HyperV.Agent.Services;

public sealed class LinuxAccessRepairExecutor
{
    /// <summary>
    /// Web defaults produce camelCase names, and case-insensitive reading accepts other key
    /// casings. The same options parse the incoming parameters and serialize the envelopes sent to
    /// the management executor.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    private readonly PowerShellManagementExecutor _managementExecutor;
    private readonly LinuxSshAccessVerifier _accessVerifier;
    private readonly ILogger<LinuxAccessRepairExecutor> _logger;

    public LinuxAccessRepairExecutor(PowerShellManagementExecutor managementExecutor, LinuxSshAccessVerifier accessVerifier, ILogger<LinuxAccessRepairExecutor> logger)
    {
        _managementExecutor = managementExecutor;
        _accessVerifier = accessVerifier;
        _logger = logger;
    }

    /// <summary>
    /// Returns a result flagged as not applied when the credential already works, and as applied
    /// after a successful repair. Throws ProvisioningException for an invalid payload, failed
    /// verification or failed cleanup.
    /// </summary>
    public async Task<ManagementResult> RunAsync(ManagementTaskEnvelope envelope, Func<ProvisionProgress, Task> onProgress, CancellationToken cancellationToken)
    {
        var parameters = JsonSerializer.Deserialize<LinuxAccessRepairParameters>(envelope.ParametersJson, JsonOptions)
            ?? throw new ProvisioningException("PAYLOAD_INVALID", "Linux access-repair parameters are invalid.");
        Validate(envelope, parameters);
        // Single cannot throw here because Validate already required exactly one external NIC.
        var externalNic = envelope.Nics.Single(x => x.NetworkRole.Equals("external", StringComparison.OrdinalIgnoreCase));
        await onProgress(new ProvisionProgress("checking_linux_access", 15));

        // A null repair id means this check is not tied to a repair. A non-null result returns
        // before the try block, so neither prepare nor cleanup runs.
        var initial = await _accessVerifier.TryVerifyAsync(
            externalNic.IpAddress, parameters.DefaultLoginPort, parameters.DefaultLoginUser, parameters.NewAdminPassword,
            envelope.Vm.SshHostKeyFingerprintSha256, envelope.Vm.SshHostKeyAlgorithm, null, cancellationToken);
        if (initial is not null)
        {
            _logger.LogInformation("Linux access repair detected a healthy existing credential for VM {VmId}; no reboot was required.", envelope.Vm.Id);
            await onProgress(new ProvisionProgress("linux_access_verified", 95));
            return Success(envelope, parameters, initial, false);
        }

        // The "D" format gives the hyphenated GUID form. The same id goes into the prepare
        // parameters and into every polling verification.
        var repairId = Guid.NewGuid().ToString("D");
        var withRepair = parameters with { RepairId = repairId };
        // The cleanup envelope is later derived from this one, so it carries the same repair id
        // and parameters.
        var prepareEnvelope = envelope with
        {
            Action = "linux-access-repair-prepare",
            ParametersJson = JsonSerializer.Serialize(withRepair, JsonOptions)
        };
        await onProgress(new ProvisionProgress("preparing_linux_access_repair", 25));
        try
        {
            // The clamp keeps executor progress inside 25–65, between the stages reported before
            // and after. For example, an executor value of 90 is shown as 65 and 10 as 25.
            await _managementExecutor.RunAsync(JsonSerializer.Serialize(prepareEnvelope, JsonOptions), progress => onProgress(new ProvisionProgress(progress.Stage, Math.Clamp(progress.Progress, 25, 65))), cancellationToken);
            await onProgress(new ProvisionProgress("waiting_linux_access_repair", 70));
            // The window is at least two minutes: a GuestReadyTimeoutMinutes of 0 or 1 gives 2,
            // and 10 gives 10.
            var deadline = DateTimeOffset.UtcNow.AddMinutes(Math.Max(2, envelope.Runtime.GuestReadyTimeoutMinutes));
            LinuxSshAccessVerification? verified = null;
            while (verified is null && DateTimeOffset.UtcNow < deadline)
            {
                // Waiting before each attempt puts the first check ten seconds after prepare.
                // Cancellation throws out of the loop, and the finally block still runs cleanup.
                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                verified = await _accessVerifier.TryVerifyAsync(externalNic.IpAddress, parameters.DefaultLoginPort, parameters.DefaultLoginUser, parameters.NewAdminPassword, envelope.Vm.SshHostKeyFingerprintSha256, envelope.Vm.SshHostKeyAlgorithm, repairId, cancellationToken);
            }
            if (verified is null)
                throw new ProvisioningException("LINUX_ACCESS_REPAIR_VERIFICATION_FAILED", "The controlled Linux access repair completed its restart but the submitted credential did not pass SSH and security-state verification.", retryable: false);
            await onProgress(new ProvisionProgress("linux_access_verified", 95));
            return Success(envelope, parameters, verified, true);
        }
        finally
        {
            var cleanupEnvelope = prepareEnvelope with { Action = "linux-access-repair-cleanup" };
            try
            {
                // Cleanup uses its own 45-second timeout rather than the caller's token, so it can
                // still run after the caller has cancelled.
                using var cleanupTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
                await _managementExecutor.RunAsync(JsonSerializer.Serialize(cleanupEnvelope, JsonOptions), _ => Task.CompletedTask, cleanupTimeout.Token);
            }
            catch (Exception cleanupError)
            {
                _logger.LogError(cleanupError, "Failed to remove the transient Linux access-repair media for VM {VmId}.", envelope.Vm.Id);
                // An exception thrown from finally replaces any return value or earlier exception
                // from the try block, so the caller sees this cleanup error instead.
                throw new ProvisioningException("LINUX_ACCESS_REPAIR_CLEANUP_FAILED", "The controlled Linux access repair could not remove its transient media.", false, cleanupError);
            }
        }
    }

    private static void Validate(ManagementTaskEnvelope envelope, LinuxAccessRepairParameters parameters)
    {
        if (!envelope.Vm.GuestOs.Equals("linux", StringComparison.OrdinalIgnoreCase) || !parameters.OsFamily.Equals("linux", StringComparison.OrdinalIgnoreCase))
            throw new ProvisioningException("LINUX_ACCESS_REPAIR_UNSUPPORTED", "Access repair is available only for Linux VMs.");
        // The user must be exactly "root" with case-sensitive matching, while the protocol
        // comparison ignores case.
        if (!parameters.DefaultLoginUser.Equals("root", StringComparison.Ordinal) || !parameters.DefaultLoginProtocol.Equals("ssh", StringComparison.OrdinalIgnoreCase) || parameters.DefaultLoginPort is < 1 or > 65535)
            throw new ProvisioningException("LINUX_SSH_PROFILE_UNSUPPORTED", "Linux access repair requires root over a valid SSH endpoint.");
        if (string.IsNullOrEmpty(parameters.NewAdminPassword))
            throw new ProvisioningException("PAYLOAD_INVALID", "The intended Linux administrator credential is missing.");
        if (envelope.Nics.Count(x => x.NetworkRole.Equals("external", StringComparison.OrdinalIgnoreCase)) != 1)
            throw new ProvisioningException("LINUX_EXTERNAL_NIC_INVALID", "Linux access repair requires exactly one external NIC.");
    }

    /// <summary>
    /// Builds a Running result carrying the HyperV VM id, the login profile and each verification
    /// flag, along with the host key returned by the verifier.
    /// </summary>
    private static ManagementResult Success(ManagementTaskEnvelope envelope, LinuxAccessRepairParameters parameters, LinuxSshAccessVerification verified, bool repairApplied)
        => new("Running", "linux-access-repair", envelope.Vm.HyperVVmId, new
        {
            linuxGuestAccessRepairApplied = repairApplied,
            osFamily = "linux",
            osDistribution = parameters.OsDistribution,
            defaultLoginUser = parameters.DefaultLoginUser,
            defaultLoginProtocol = parameters.DefaultLoginProtocol,
            defaultLoginPort = parameters.DefaultLoginPort,
            passwordLoginVerified = verified.PasswordLoginSucceeded,
            rootPasswordStateValid = verified.RootPasswordStateValid,
            passwordAuthenticationEnabled = verified.PasswordAuthenticationEnabled,
            permitRootLoginEnabled = verified.PermitRootLoginEnabled
        }, verified.HostKey);

        /// <summary>
        /// RepairId defaults to null and is set with a with-expression before the prepare step
        /// serializes it.
        /// </summary>
        private sealed record LinuxAccessRepairParameters(
            string ConfirmVmId,
            string NewAdminPassword,
            string OsFamily,
            string OsDistribution,
            string DefaultLoginUser,
            string DefaultLoginProtocol,
            int DefaultLoginPort,
            string? RepairId = null);
}
