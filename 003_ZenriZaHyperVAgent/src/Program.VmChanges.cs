/*
 * These handlers take requests to change a VM: its remote access, security policy or network lock,
 * its deletion, its admin password, or a Linux access repair. If the checks pass, each one hands a
 * task to CreateManagementTaskForVmAsync together with repo, payloadStore and queue. Each handler
 * first resolves the route reference to a VM record and answers 404 if there is none; the
 * security-policy path checks its licence gate first. Handlers that depend on the guest template
 * then resolve the storage profile and template. Field problems go into one dictionary from
 * ValidationDetails and are returned together through RequestInvalid. State and host checks that
 * fail afterwards give 409 or 503 responses.
 */
using System.ComponentModel.DataAnnotations;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ZenriZa.HyperV.Agent;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;
using ZenriZa.HyperV.Agent.Security;
using ZenriZa.HyperV.Agent.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

public partial class Program
{
    /// <summary>
    /// Checks a remote-access change against the VM's template and, if it passes, queues a
    /// "remote-access-update" task. The queued payload carries the template's OS and login fields
    /// next to the normalized request fields, including CurrentAdminPassword.
    /// </summary>
    internal static async Task<IResult> UpdateRemoteAccess(
        string vmRef,
        HttpContext context,
        RemoteAccessUpdateRequest request,
        AgentRepository repo,
        ProtectedPayloadStore payloadStore,
        ProvisioningQueue queue,
        IOptions<AgentOptions> configured,
        CancellationToken cancellationToken)
    {
        // The route reference is resolved before anything else, so an unknown VM gets 404 even
        // when the body is invalid.
        var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
        if (vm is null)
        {
            return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist."));
        }

        // The storage profile is needed because TemplateCatalog.ResolveAsync takes it as input. A
        // VM whose profile was removed from configuration gets 400 instead of a task.
        var profile = configured.Value.FindStorageProfile(vm.StorageProfileId);
        if (profile is null)
        {
            return Results.BadRequest(CoreError("STORAGE_PROFILE_NOT_FOUND", "The VM storage profile is no longer configured on this node."));
        }

        ResolvedTemplate template;
        // Any exception thrown while the template is resolved becomes a 400 TEMPLATE_INVALID that
        // carries the exception message. A null result is reported separately as
        // TEMPLATE_NOT_FOUND.
        try
        {
            template = await TemplateCatalog.ResolveAsync(
                configured.Value,
                profile,
                vm.ImageCode,
                cancellationToken);
        }
        catch (Exception ex)
        {
            return Results.BadRequest(CoreError("TEMPLATE_INVALID", ex.Message));
        }
        if (template is null)
        {
            return Results.BadRequest(CoreError(
                "TEMPLATE_NOT_FOUND",
                "The VM template is no longer configured on this node."));
        }

        // The request is changed in place before validation, so every later check sees trimmed
        // values. For example, a protocol of " RDP " becomes "rdp", and a null ConfirmVmId becomes
        // the empty string.
        request.ConfirmVmId = request.ConfirmVmId?.Trim() ?? string.Empty;
        request.Protocol = (request.Protocol ?? string.Empty).Trim().ToLowerInvariant();
        request.AllowedSourceCidrs ??= [];
        // Each CIDR entry is trimmed and empty or null entries are dropped. What remains goes
        // through NormalizeIpv4Cidr. If that call throws, the raw text is kept so that
        // ValidateRemoteAccess reports it as a field error; this step itself does not fail. For
        // example, [" x ", "", null] leaves one entry, "x".
        request.AllowedSourceCidrs = request.AllowedSourceCidrs
            .Select(x => x?.Trim() ?? string.Empty)
            .Where(x => x.Length > 0)
            .Select(x =>
            {
                try { return SecurityPolicyValidator.NormalizeIpv4Cidr(x); }
                catch { return x; }
            })
            .ToArray();
        // ValidateRemoteAccess adds its findings to the same dictionary under the "remoteAccess"
        // prefix. It receives a new RemoteAccessRequest built from the already normalized fields.
        var errors = ValidationDetails(request);
        ValidateRemoteAccess(
            new RemoteAccessRequest
            {
                Protocol = request.Protocol,
                Port = request.Port,
                AllowedSourceCidrs = request.AllowedSourceCidrs
            },
            errors,
            "remoteAccess");
        if (!SameVmReference(request.ConfirmVmId, vm))
        {
            errors["confirmVmId"] = ["ConfirmVmId must equal the VM reference in the route, the VM name, orderId, or internal UUID."];
        }
        // A GuestOs of "linux", in any case, requires ssh; every other value requires rdp. So a
        // Windows template with protocol "ssh" gets a protocol error.
        var expectedProtocol = template.GuestOs.Equals("linux", StringComparison.OrdinalIgnoreCase)
            ? "ssh"
            : "rdp";
        if (!request.Protocol.Equals(expectedProtocol, StringComparison.OrdinalIgnoreCase))
        {
            errors["protocol"] = [$"The selected {template.GuestOs} VM requires {expectedProtocol} remote access."];
        }
        // A port other than the template's DefaultLoginPort is allowed only when
        // SupportsCustomRemotePort is set. For example, with a default of 22 and a request for
        // 2222, a template without that flag produces a port error.
        if (request.Port != template.DefaultLoginPort &&
            !template.SupportsCustomRemotePort)
        {
            errors["port"] = [
                "The selected template does not support custom " +
                expectedProtocol.ToUpperInvariant() + " ports."
            ];
        }
        // Only a VM whose state equals "Running", ignoring case, can have its remote access
        // changed.
        if (!vm.State.Equals("Running", StringComparison.OrdinalIgnoreCase))
        {
            errors["vmRef"] = ["VM must be running for remote-access update."];
        }
        // For Linux the login user must be exactly "root"; the comparison is ordinal and
        // case-sensitive, so "Root" is rejected.
        if (template.GuestOs.Equals("linux", StringComparison.OrdinalIgnoreCase) &&
            !template.DefaultLoginUser.Equals("root", StringComparison.Ordinal))
        {
            errors["imageCode"] = [
                "Linux remote-access update currently supports qualified root-login templates only."
            ];
        }
        // Every check runs before this return, so one 400 response lists each failing field. A
        // later check that writes a key already present replaces the earlier message.
        if (errors.Count > 0)
        {
            return RequestInvalid(errors);
        }

        return await CreateManagementTaskForVmAsync(
            vm,
            "remote-access-update",
            new
            {
                ConfirmVmId = request.ConfirmVmId,
                CurrentAdminPassword = request.CurrentAdminPassword,
                Protocol = request.Protocol,
                Port = request.Port,
                AllowedSourceCidrs = request.AllowedSourceCidrs,
                OsFamily = template.OsFamily,
                OsDistribution = template.OsDistribution,
                DefaultLoginUser = template.DefaultLoginUser,
                DefaultLoginProtocol = template.DefaultLoginProtocol
            },
            context,
            repo,
            payloadStore,
            queue,
            configured.Value,
            cancellationToken);
    }

    /// <summary>
    /// Checks the "securityGroups" feature through RequireForMutation. A non-null result means the
    /// mutation is blocked, and that result is returned unchanged. Otherwise the gated work is
    /// delegated; that gated method is a separate internal method.
    /// </summary>
    internal static async Task<IResult> UpdateSecurityPolicy(
        string vmRef,
        HttpContext context,
        SecurityPolicyUpdateRequest request,
        AgentRepository repo,
        ProtectedPayloadStore payloadStore,
        ProvisioningQueue queue,
        IOptions<AgentOptions> configured,
        LicenseStatusService license,
        SecurityPolicyService securityPolicy,
        CancellationToken cancellationToken)
    {
        var availability = RequireForMutation(
            configured.Value,
            license,
            "securityGroups");
        if (availability is not null)
        {
            return availability;
        }
        return await UpdateSecurityPolicyBehindGateAsync(vmRef, context, request, repo, payloadStore, queue, configured, securityPolicy, cancellationToken);
    }

    /// <summary>
    /// The work of PUT /api/v1/vms/{vmRef}/security-policy once its licence gate lets it pass.
    /// </summary>
    internal static async Task<IResult> UpdateSecurityPolicyBehindGateAsync(
        string vmRef,
        HttpContext context,
        SecurityPolicyUpdateRequest request,
        AgentRepository repo,
        ProtectedPayloadStore payloadStore,
        ProvisioningQueue queue,
        IOptions<AgentOptions> configured,
        SecurityPolicyService securityPolicy,
        CancellationToken cancellationToken)
    {
        // An unknown VM gets 404 before the body is normalized or validated.
        var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
        if (vm is null)
        {
            return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist."));
        }

        // The security-policy validator runs first. Annotation errors from ValidationDetails are
        // merged only under keys it did not already fill, so on a shared key the validator's
        // message is the one kept.
        SecurityPolicyValidator.Normalize(request);
        request.ConfirmVmId = request.ConfirmVmId?.Trim() ?? string.Empty;
        var errors = SecurityPolicyValidator.Validate(request, "securityPolicy");
        foreach (var error in ValidationDetails(request))
        {
            if (!errors.ContainsKey(error.Key))
            {
                errors[error.Key] = error.Value;
            }
        }
        if (!SameVmReference(request.ConfirmVmId, vm))
        {
            errors["confirmVmId"] = ["ConfirmVmId must equal the VM reference in the route, the VM name, orderId, or internal UUID."];
        }
        if (errors.Count > 0)
        {
            return RequestInvalid(errors);
        }

        // NICs count as external when NetworkRole equals "external", ignoring case. Zero or two or
        // more such NICs give 409 without queuing anything.
        var externalNicCount = (await repo.GetVmNicsAsync(vm.Id, cancellationToken))
            .Where(x => x.NetworkRole.Equals(
                "external",
                StringComparison.OrdinalIgnoreCase))
            .ToArray()
            .Length;
        if (externalNicCount != 1)
        {
            return Results.Conflict(CoreError(
                "EXTERNAL_NIC_CONFIGURATION_INVALID",
                "Exactly one persisted external NIC is required."));
        }

        // Revision rules: a lower revision than the stored one is stale and gets 409. The same
        // revision with a different content hash gets 409, with hashes compared ignoring case. The
        // same revision and same hash, a higher revision, or no stored policy all continue. For
        // example, if revision 5 is stored, 4 is rejected, 5 with the same content continues, and
        // 6 continues.
        var existing = await repo.GetSecurityPolicyAsync(vm.Id, cancellationToken);
        var policyHash = SecurityPolicyValidator.ComputePolicyHash(request);
        if (existing is not null && request.Revision < existing.Revision)
        {
            return Results.Conflict(CoreError(
                "SECURITY_POLICY_REVISION_STALE",
                "The submitted security policy revision is older than the applied revision."));
        }
        if (existing is not null &&
            request.Revision == existing.Revision &&
            !policyHash.Equals(existing.PolicyHash, StringComparison.OrdinalIgnoreCase))
        {
            return Results.Conflict(CoreError(
                "SECURITY_POLICY_REVISION_CONFLICT",
                "The same security policy revision was already used with different content."));
        }
        // The host capability check runs only after the request has passed validation and the
        // revision checks. Missing enforcement gives a retryable 503. A ProvisioningException also
        // gives 503, but with its own code, message and retryable flag; other exceptions are not
        // caught here.
        try
        {
            var capabilities = await securityPolicy.GetCapabilitiesAsync(cancellationToken);
            if (!capabilities.HostEnforcementAvailable)
            {
                return Results.Json(
                    CoreError(
                        "SECURITY_POLICY_UNAVAILABLE",
                        "Hyper-V Extended Port ACL is unavailable on this node.",
                        retryable: true),
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }
        }
        catch (ProvisioningException ex)
        {
            return Results.Json(
                CoreError(ex.Code, ex.Message, ex.Retryable),
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        // The normalized request object itself becomes the task payload.
        return await CreateManagementTaskForVmAsync(
            vm,
            "security-policy-update",
            request,
            context,
            repo,
            payloadStore,
            queue,
            configured.Value,
            cancellationToken);
    }

    /// <summary>
    /// Turns the network lock on or off for a VM. Before creating a task it tries to answer a
    /// repeated request from an active task or from an already applied lock state.
    /// </summary>
    internal static async Task<IResult> UpdateNetworkLock(
        string vmRef,
        HttpContext context,
        NetworkLockUpdateRequest request,
        AgentRepository repo,
        ProtectedPayloadStore payloadStore,
        ProvisioningQueue queue,
        IOptions<AgentOptions> configured,
        SecurityPolicyService securityPolicy,
        CancellationToken cancellationToken)
    {
        var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
        if (vm is null)
        {
            return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist."));
        }

        // Reason is lower-cased before IsReasonAllowed checks it against the requested Enabled
        // value, so the allowed reasons are matched in lower case.
        request.ConfirmVmId = request.ConfirmVmId?.Trim() ?? string.Empty;
        request.Reason = (request.Reason ?? string.Empty).Trim().ToLowerInvariant();
        var errors = ValidationDetails(request);
        if (!NetworkLockUpdateRequest.IsReasonAllowed(request.Enabled, request.Reason))
        {
            errors["reason"] =
            [
                NetworkLockUpdateRequest.ReasonValidationMessage(request.Enabled)
            ];
        }
        if (!SameVmReference(request.ConfirmVmId, vm))
        {
            errors["confirmVmId"] = ["ConfirmVmId must equal the VM reference in the route, the VM name, orderId, or internal UUID."];
        }
        // These three record states block the request. Any other state, including a stopped VM,
        // may proceed.
        if (vm.State.Equals("Deleted", StringComparison.OrdinalIgnoreCase) ||
            vm.State.Equals("Cleaned", StringComparison.OrdinalIgnoreCase) ||
            vm.State.Equals("Migrated", StringComparison.OrdinalIgnoreCase))
        {
            errors["vmRef"] =
            [
                "Network lock is unavailable for a deleted, cleaned, or migrated VM record."
            ];
        }
        if (errors.Count > 0)
        {
            return RequestInvalid(errors);
        }

        // The current lock is read once here. It is used by VmOperationStatus.Resolve, by the
        // already-applied check and by NetworkLockIdempotency.Scope.
        var currentLock = await repo.GetNetworkLockAsync(vm.Id, cancellationToken);

        var activeTask = await repo.GetActiveTaskAsync(
            vm.Id,
            "network-lock-update",
            cancellationToken);
        // The && operator binds last, and the two == operators are evaluated left to right. The
        // first test is therefore (activeOperation == "network_locking") == Enabled. For a replay,
        // that test must hold and the task's RequestHash must also match the body hash. For
        // example, a running "network_locking" operation with Enabled=false gives a retryable 409,
        // and so does a matching direction with a different body.
        if (activeTask is not null)
        {
            var activeOperation = VmOperationStatus.Resolve(activeTask, currentLock)
                ?.Status;
            // The body hash is read from the request items under the key "ZenriZa.BodySha256". If
            // it is absent, the empty string never equals a stored hash, so the request is treated
            // as a conflict.
            var bodyHash = context.Items["ZenriZa.BodySha256"] as string ?? string.Empty;
            return
                activeOperation == "network_locking" ==
                request.Enabled &&
                activeTask.RequestHash.Equals(bodyHash, StringComparison.OrdinalIgnoreCase)
                    ? Results.Json(
                        AcceptedPayload(
                            new SubmissionResult(
                                activeTask,
                                vm,
                                Replayed: true, HashConflict: false)),
                        statusCode: StatusCodes.Status202Accepted)
                    : Results.Conflict(CoreError(
                        "NETWORK_LOCK_OPERATION_IN_PROGRESS",
                        "An expiry network operation is already running for this VM.",
                        retryable: true));
        }

        // A lock state that already matches the request, with the same reason and a recorded
        // LastTaskId, is answered with that task as a 202 replay. If the task record no longer
        // exists, the code goes on to create a new task.
        if (NetworkLockIdempotency.IsAlreadyApplied(request.Enabled, currentLock) &&
            currentLock.Reason.Equals(request.Reason, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(currentLock.LastTaskId))
        {
            var latestTask = await repo.GetTaskAsync(
                currentLock.LastTaskId,
                cancellationToken);
            if (latestTask is not null)
            {
                return Results.Json(
                    AcceptedPayload(
                        new SubmissionResult(
                            latestTask,
                            vm,
                            Replayed: true, HashConflict: false)),
                    statusCode: StatusCodes.Status202Accepted);
            }
        }

        // As with the security policy, exactly one NIC whose role is "external" must be stored for
        // the VM.
        var externalNics = (await repo.GetVmNicsAsync(vm.Id, cancellationToken))
            .Where(x => x.NetworkRole.Equals(
                "external",
                StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (externalNics.Length != 1)
        {
            return Results.Conflict(CoreError(
                "EXTERNAL_NIC_CONFIGURATION_INVALID",
                "Exactly one persisted external NIC is required."));
        }

        // Same capability gate as the security policy path, but with the NETWORK_LOCK_UNAVAILABLE
        // code.
        try
        {
            var capabilities = await securityPolicy.GetCapabilitiesAsync(cancellationToken);
            if (!capabilities.HostEnforcementAvailable)
            {
                return Results.Json(
                    CoreError(
                        "NETWORK_LOCK_UNAVAILABLE",
                        "Hyper-V Extended Port ACL is unavailable on this node.",
                        retryable: true),
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }
        }
        catch (ProvisioningException ex)
        {
            return Results.Json(
                CoreError(ex.Code, ex.Message, ex.Retryable),
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        // A missing header reads as the empty string, of length 0, and is rejected. Accepted keys
        // are 8 to 160 characters long inclusive, so a 7-character key gets 400. This check comes
        // after the replay paths, so those replays return without needing the header.
        var idempotencyKey = context.Request.Headers["Idempotency-Key"].ToString();
        if (idempotencyKey.Length is < 8 or > 160)
        {
            return Results.BadRequest(CoreError("IDEMPOTENCY_KEY_REQUIRED", "A stable Idempotency-Key header is required."));
        }
        // The caller's key is combined with the requested direction and the current lock state
        // before it reaches task creation.
        var scopedKey = NetworkLockIdempotency.Scope(
            idempotencyKey,
            request.Enabled,
            currentLock);
        // Two extra arguments go in here: a status string chosen by direction
        // ("queued_network_lock" or "queued_network_unlock") and the scoped idempotency key.
        return await CreateManagementTaskForVmAsync(
            vm,
            "network-lock-update",
            request,
            context,
            repo,
            payloadStore,
            queue,
            configured.Value,
            cancellationToken,
            request.Enabled
                ? "queued_network_lock"
                : "queued_network_unlock",
            scopedKey);
    }

    /// <summary>
    /// Checks only the request annotations and the confirmation reference; there is no VM state
    /// check here. The request itself is queued as the "delete" task payload.
    /// </summary>
    internal static async Task<IResult> DeleteVm(
        string vmRef,
        HttpContext context,
        DeleteVmRequest request,
        AgentRepository repo,
        ProtectedPayloadStore payloadStore,
        ProvisioningQueue queue,
        IOptions<AgentOptions> configured,
        CancellationToken cancellationToken)
    {
        var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
        if (vm is null)
        {
            return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist."));
        }

        var errors = ValidationDetails(request);
        if (!SameVmReference(request.ConfirmVmId, vm))
        {
            errors["confirmVmId"] = ["ConfirmVmId must equal the VM reference in the route, the VM name, orderId, or internal UUID."];
        }
        if (errors.Count > 0)
        {
            return RequestInvalid(errors);
        }

        return await CreateManagementTaskForVmAsync(
            vm,
            "delete",
            request,
            context,
            repo,
            payloadStore,
            queue,
            configured.Value,
            cancellationToken);
    }

    /// <summary>
    /// Queues an admin password change. The template must allow it, the new password must differ
    /// from the current one, and Linux templates have further rules. The payload includes both
    /// passwords.
    /// </summary>
    internal static async Task<IResult> ChangePassword(
        string vmRef,
        HttpContext context,
        ChangePasswordRequest request,
        AgentRepository repo,
        ProtectedPayloadStore payloadStore,
        ProvisioningQueue queue,
        IOptions<AgentOptions> configured,
        CancellationToken cancellationToken)
    {
        var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
        if (vm is null)
        {
            return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist."));
        }

        var profile = configured.Value.FindStorageProfile(vm.StorageProfileId);
        if (profile is null)
        {
            return Results.BadRequest(CoreError("STORAGE_PROFILE_NOT_FOUND", "The VM storage profile is no longer configured on this node."));
        }

        ResolvedTemplate template;
        try
        {
            template = await TemplateCatalog.ResolveAsync(
                configured.Value,
                profile,
                vm.ImageCode,
                cancellationToken);
        }
        catch (Exception ex)
        {
            return Results.BadRequest(CoreError("TEMPLATE_INVALID", ex.Message));
        }
        if (template is null)
        {
            return Results.BadRequest(CoreError(
                "TEMPLATE_NOT_FOUND",
                "The VM template is no longer configured on this node."));
        }
        // A template without password-change support gets 409 before any field validation runs, so
        // field errors are not reported in that case.
        if (!template.SupportsPasswordChange)
        {
            return Results.Conflict(CoreError(
                "PASSWORD_CHANGE_NOT_ENABLED",
                "Password change is not enabled for the selected template."));
        }

        var errors = ValidationDetails(request);
        // Plain string equality is used, which is ordinal and case-sensitive, so "Secret1" and
        // "secret1" count as different.
        if (request.CurrentAdminPassword == request.NewAdminPassword)
        {
            errors["newAdminPassword"] = ["NewAdminPassword must differ from CurrentAdminPassword."];
        }
        // The Linux rules apply only when the template's OsFamily is "linux", ignoring case. Both
        // login checks below write the "imageCode" key. If both fail, only the root-login message
        // remains, because it is written second.
        if (template.OsFamily.Equals("linux", StringComparison.OrdinalIgnoreCase))
        {
            if (!template.DefaultLoginProtocol.Equals("ssh", StringComparison.OrdinalIgnoreCase))
            {
                errors["imageCode"] =
                [
                    "The Linux template must use its qualified SSH login profile."
                ];
            }
            if (!template.DefaultLoginUser.Equals("root", StringComparison.Ordinal))
            {
                errors["imageCode"] =
                [
                    "The Linux password-change implementation currently supports qualified root-login templates only."
                ];
            }
            // CR, LF and NUL are rejected only for Linux templates. Other templates skip this
            // check.
            if (request.NewAdminPassword.IndexOfAny(['\r', '\n', '\0']) >= 0)
            {
                errors["newAdminPassword"] =
                [
                    "Linux NewAdminPassword cannot contain CR, LF, or NUL characters."
                ];
            }
        }
        if (errors.Count > 0)
        {
            return RequestInvalid(errors);
        }

        // The port in the payload comes from the VM's stored RemotePort, not from the template
        // default, even though the field is named DefaultLoginPort. For example, a VM moved to
        // port 2222 passes 2222.
        var credentialBinding = new
        {
            request.CurrentAdminPassword,
            request.NewAdminPassword,
            template.OsFamily,
            template.OsDistribution,
            template.DefaultLoginUser,
            template.DefaultLoginProtocol,
            DefaultLoginPort = vm.RemotePort
        };
        return await CreateManagementTaskForVmAsync(
            vm,
            "change-password",
            credentialBinding,
            context,
            repo,
            payloadStore,
            queue,
            configured.Value,
            cancellationToken);
    }

    /// <summary>
    /// Queues a Linux access repair that sets a new admin password without asking for the current
    /// one. The VM's GuestOs and the template's OsFamily must both be "linux", and the template
    /// must use ssh with the root user.
    /// </summary>
    internal static async Task<IResult> RepairLinuxAccess(
        string vmRef,
        HttpContext context,
        LinuxAccessRepairRequest request,
        AgentRepository repo,
        ProtectedPayloadStore payloadStore,
        ProvisioningQueue queue,
        IOptions<AgentOptions> configured,
        CancellationToken cancellationToken)
    {
        var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
        if (vm is null)
        {
            return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist."));
        }

        var profile = configured.Value.FindStorageProfile(vm.StorageProfileId);
        if (profile is null)
        {
            return Results.BadRequest(CoreError(
                "STORAGE_PROFILE_NOT_FOUND",
                "The VM storage profile is no longer configured on this node."));
        }

        ResolvedTemplate template;
        try
        {
            template = await TemplateCatalog.ResolveAsync(
                configured.Value,
                profile,
                vm.ImageCode,
                cancellationToken);
        }
        catch (Exception ex)
        {
            return Results.BadRequest(CoreError("TEMPLATE_INVALID", ex.Message));
        }
        if (template is null)
        {
            return Results.BadRequest(CoreError(
                "TEMPLATE_NOT_FOUND",
                "The VM template is no longer configured on this node."));
        }

        var errors = ValidationDetails(request);
        if (!SameVmReference(request.ConfirmVmId, vm))
        {
            errors["confirmVmId"] =
            [
                "ConfirmVmId must equal the VM reference in the route, the VM name, orderId, or internal UUID."
            ];
        }
        // Both the VM record and the template have to say "linux"; a mismatch between them fails
        // just as a non-Linux VM does.
        if (!vm.GuestOs.Equals("linux", StringComparison.OrdinalIgnoreCase) ||
            !template.OsFamily.Equals("linux", StringComparison.OrdinalIgnoreCase))
        {
            errors["vmRef"] =
            [
                "Controlled Linux access repair is available only for Linux VMs."
            ];
        }
        // This check and the root-user check below both write "imageCode". When both fail, the
        // root-user message is the one returned.
        if (!template.DefaultLoginProtocol.Equals("ssh", StringComparison.OrdinalIgnoreCase))
        {
            errors["imageCode"] =
            [
                "Controlled Linux access repair requires the qualified SSH profile."
            ];
        }
        if (!template.DefaultLoginUser.Equals("root", StringComparison.Ordinal))
        {
            errors["imageCode"] =
            [
                "Controlled Linux access repair currently supports qualified root-login templates only."
            ];
        }
        // NewAdminPassword must not contain CR, LF or NUL, the same rule the Linux password change
        // applies.
        if (request.NewAdminPassword.IndexOfAny(['\r', '\n', '\0']) >= 0)
        {
            errors["newAdminPassword"] =
            [
                "Linux NewAdminPassword cannot contain CR, LF, or NUL characters."
            ];
        }
        if (errors.Count > 0)
        {
            return RequestInvalid(errors);
        }

        // In place of a current password, this payload carries ConfirmVmId. As in the password
        // change, the port comes from the VM's stored RemotePort.
        var credentialBinding = new
        {
            request.ConfirmVmId,
            request.NewAdminPassword,
            template.OsFamily,
            template.OsDistribution,
            template.DefaultLoginUser,
            template.DefaultLoginProtocol,
            DefaultLoginPort = vm.RemotePort
        };
        return await CreateManagementTaskForVmAsync(
            vm,
            "linux-access-repair",
            credentialBinding,
            context,
            repo,
            payloadStore,
            queue,
            configured.Value,
            cancellationToken);
    }
}
