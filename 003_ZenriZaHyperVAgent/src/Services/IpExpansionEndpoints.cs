/*
 * Exposes three HTTP routes for adding extra IPv4 addresses to a VM's external NIC: a read-only
 * status view, a dry-run precheck and a submission that queues the work. Both POST routes go
 * through the caller's license gate, resolve the VM and run IpExpansionValidation, then share
 * PreviewAsync, which returns named pass/fail checks built from stored NIC data, reservations and
 * a live guest inspection. The submit route also needs an Idempotency-Key header and a body hash
 * that an earlier pipeline step must have stored in HttpContext.Items; together they detect
 * replays. Reservations are recorded, a protected payload is saved and the task id is queued only
 * after every preview check passes.
 */
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;
using ZenriZa.HyperV.Agent.Security;
using Microsoft.AspNetCore.Http;

namespace ZenriZa.HyperV.Agent.Services;

public static class IpExpansionEndpoints
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; both the task parameters and
    /// the whole envelope are serialized with these settings.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// requireLicense returns a ready response to end the request, or null to go on; only the two
    /// POST routes call it, so the GET view has no license gate.
    /// </summary>
    public static void MapIpExpansionEndpoints(this WebApplication app, Func<AgentOptions, LicenseStatusService, string, IResult?> requireLicense)
    {
        app.MapGet("/api/v1/vms/{vmRef}/network/ips", async (string vmRef, AgentRepository repo, CancellationToken cancellationToken) =>
        {
            var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
            if (vm is null) return Failure(StatusCodes.Status404NotFound, "VM_NOT_FOUND", "The VM does not exist.");
            var nics = await repo.GetVmNicsAsync(vm.Id, cancellationToken);
            var external = nics.Where(x => x.NetworkRole.Equals("external", StringComparison.OrdinalIgnoreCase)).ToArray();
            // Zero external NICs and several external NICs both give 409 here.
            if (external.Length != 1) return Failure(StatusCodes.Status409Conflict, "EXTERNAL_NIC_INVALID", "Exactly one external NIC is required.");
            var reserved = await repo.GetReservedAdditionalIpsAsync(vm.Id, external[0].NicIndex, cancellationToken);
            var pending = await repo.HasPendingIpExpansionReviewAsync(vm.Id, cancellationToken);
            // The reserved list drops entries already persisted on the NIC. For example, reserved
            // {A,B} and persisted {A} report B. The limit of 16 matches the address_limit check in
            // PreviewAsync.
            return Results.Ok(new
            {
                vmRef = PublicId(vm),
                primaryIpAddress = external[0].IpAddress,
                persistedAdditionalIpAddresses = external[0].AdditionalIpAddresses,
                reservedOrConfirmedAdditionalIpAddresses = reserved.Except(external[0].AdditionalIpAddresses).ToArray(),
                additionalIpAddressLimit = 16,
                pendingReview = pending,
                remediation = pending ? "Inspect guest state and retry the same VM and reserved addresses using a new Idempotency-Key; other VM mutations are blocked until verified." : null
            });
        });

        app.MapPost("/api/v1/vms/{vmRef}/network/ips/preview", async (string vmRef, IpExpansionRequest request, AgentRepository repo, IpExpansionExecutor executor, Microsoft.Extensions.Options.IOptions<AgentOptions> configured, LicenseStatusService license, CancellationToken cancellationToken) =>
        {
            if (requireLicense(configured.Value, license, "provision") is { } noPreview) return noPreview;
            var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
            if (vm is null) return Failure(StatusCodes.Status404NotFound, "VM_NOT_FOUND", "The VM does not exist.");
            // The preview does not require the admin password; the submit route does.
            var errors = IpExpansionValidation.Validate(request, vm, requireCurrentPassword: false);
            if (errors.Count > 0) return Invalid(errors);
            // Any ProvisioningException raised while the preview is built becomes a 503 carrying
            // its code.
            try { return Results.Ok(await PreviewAsync(vm, request, repo, executor, cancellationToken)); }
            catch (ProvisioningException exception) { return Failure(StatusCodes.Status503ServiceUnavailable, exception.Code, exception.Message); }
        });

        app.MapPost("/api/v1/vms/{vmRef}/network/ips", async (
            string vmRef, IpExpansionRequest request, HttpContext context, AgentRepository repo, IpExpansionExecutor executor,
            ProtectedPayloadStore payloads, ProvisioningQueue queue, Microsoft.Extensions.Options.IOptions<AgentOptions> configured,
            LicenseStatusService license, CancellationToken cancellationToken) =>
        {
            if (requireLicense(configured.Value, license, "provision") is { } noExpand) return noExpand;
            var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
            if (vm is null) return Failure(StatusCodes.Status404NotFound, "VM_NOT_FOUND", "The VM does not exist.");
            var errors = IpExpansionValidation.Validate(request, vm, requireCurrentPassword: true);
            if (errors.Count > 0) return Invalid(errors);
            var key = context.Request.Headers["Idempotency-Key"].ToString();
            var hash = context.Items["ZenriZa.BodySha256"] as string;
            // A missing header reads as an empty string, so its length of 0 fails the 8 to 160
            // range. These checks run after body validation, so an invalid body gets 400 even when
            // the key is valid.
            if (key.Length is < 8 or > 160) return Failure(StatusCodes.Status400BadRequest, "IDEMPOTENCY_KEY_REQUIRED", "A stable Idempotency-Key header is required.");
            if (string.IsNullOrWhiteSpace(hash)) return Failure(StatusCodes.Status400BadRequest, "REQUEST_HASH_MISSING", "Authenticated request hash is unavailable.");
            try
            {
                // The replay lookup runs before the preview, so a repeated submission returns the
                // earlier task without a new guest inspection. Accepted turns a body-hash mismatch
                // into 409.
                var replayed = await repo.TryReplayTaskAsync(vm.Id, "ip-expand", key, hash, cancellationToken);
                if (replayed is not null) return Accepted(replayed);
                var preview = await PreviewAsync(vm, request, repo, executor, cancellationToken);
                // The full check list is returned so the caller can see which checks failed.
                if (!preview.CanProceed) return Results.Json(new { code = "IP_EXPANSION_PRECHECK_FAILED", message = "IP expansion precheck failed.", replayed = false, preview }, statusCode: StatusCodes.Status409Conflict);
                var nics = await repo.GetVmNicsAsync(vm.Id, cancellationToken);
                // Single throws unless exactly one external NIC exists; this relies on the
                // preview's external_nic check having passed on its own read of the NICs.
                var nic = nics.Single(x => x.NetworkRole.Equals("external", StringComparison.OrdinalIgnoreCase));
                var options = configured.Value;
                var profile = options.FindStorageProfile(vm.StorageProfileId);
                if (profile is null) return Failure(StatusCodes.Status409Conflict, "STORAGE_PROFILE_NOT_FOUND", "The VM storage profile is no longer configured.");
                // Each persisted NIC is matched to a configured network by NetworkId, ignoring
                // case. SingleOrDefault throws if two configured networks share an id, and NICs
                // with no match are dropped.
                var runtimeNics = nics
                    .Select(n => options.Networks.SingleOrDefault(x => x.NetworkId.Equals(n.NetworkId, StringComparison.OrdinalIgnoreCase)))
                    .Where(x => x is not null)
                    .Select(x => new ProvisionNicRuntime(x!.NetworkId, x.SwitchName, x.NetworkRole, x.VlanId))
                    .ToArray();
                // Dropped NICs show up as a count mismatch: 3 persisted NICs with one network no
                // longer configured give 2 runtime entries and a 409. When the counts match,
                // runtimeNics lines up position by position with nics.
                if (runtimeNics.Length != nics.Count) return Failure(StatusCodes.Status409Conflict, "NETWORK_MAPPING_NOT_FOUND", "A VM network is no longer mapped by the node.");
                var additions = request.AdditionalIpAddresses.Select(x => new AdditionalIpAddress(x.IpAddress, x.PrefixLength)).ToArray();
                // The repository can itself report a replay for this key. In that case the earlier
                // task is returned, and no payload is saved and nothing is queued.
                var submission = await repo.SubmitIpExpansionAsync(key, vm.Id, hash, nic.NicIndex, additions, cancellationToken);
                if (submission.Replayed) return Accepted(submission);
                // The current admin password travels only inside these serialized parameters,
                // which become part of the protected payload.
                var parameters = new IpExpansionParameters(nic.NicIndex, request.CurrentAdminPassword, additions);
                var envelope = new ManagementTaskEnvelope("ip-expand", submission.Vm, nics, runtimeNics, System.Text.Json.JsonSerializer.Serialize(parameters, JsonOptions), new ManagementRuntime(options.StateRoot, profile.InstanceRoot, profile.SystemVhdRoot, profile.DataVhdRoot, profile.ImageRoot, options.BackupRoot, options.PowerShellModulePath, options.ManagementScriptPath, options.GuestReadyTimeoutMinutes, 1));
                // The payload is saved before the id is queued, so the enqueue never runs when the
                // save fails.
                try { await payloads.SaveAsync(submission.Task.Id, System.Text.Json.JsonSerializer.Serialize(envelope, JsonOptions), cancellationToken); await queue.EnqueueAsync(submission.Task.Id, cancellationToken); }
                catch
                {
                    // CancellationToken.None keeps the failure record from being skipped when the
                    // client has already disconnected; the reservations made by
                    // SubmitIpExpansionAsync are left in place on purpose so a retry can reuse
                    // them.
                    await repo.FailAsync(submission.Task.Id, "IP_EXPANSION_PAYLOAD_FAILED", "The protected payload could not be saved. IP reservations remain; retry with a new idempotency key for the same VM and addresses.", CancellationToken.None);
                    // The task is already marked failed before this 500 goes back to the client.
                    return Failure(StatusCodes.Status500InternalServerError, "IP_EXPANSION_PAYLOAD_FAILED", "The protected payload could not be saved; IP reservations were retained.");
                }
                return Accepted(submission);
            }
            catch (AgentConflictException exception) { return Failure(StatusCodes.Status409Conflict, exception.Code, exception.Message); }
            catch (ProvisioningException exception) { return Failure(StatusCodes.Status503ServiceUnavailable, exception.Code, exception.Message); }
        });
    }

    /// <summary>
    /// Every check is evaluated, and no failure stops the rest; the preview's overall flag is true
    /// only when all pass. With no external NIC, the NIC-dependent checks are skipped and reserved
    /// stays empty, but external_nic fails, so the preview cannot proceed. With several, the first
    /// is used and that check fails.
    /// </summary>
    private static async Task<IpExpansionPreview> PreviewAsync(VmRecord vm, IpExpansionRequest request, AgentRepository repo, IpExpansionExecutor executor, CancellationToken ct)
    {
        var nics = await repo.GetVmNicsAsync(vm.Id, ct);
        var external = nics.Where(x => x.NetworkRole.Equals("external", StringComparison.OrdinalIgnoreCase)).ToArray();
        var requested = request.AdditionalIpAddresses.Select(x => new AdditionalIpAddress(x.IpAddress, x.PrefixLength)).ToArray();
        var checks = new List<IpExpansionCheck> { new("external_nic", external.Length == 1, "Exactly one persisted external NIC is required.") };
        var linux = vm.GuestOs.Equals("linux", StringComparison.OrdinalIgnoreCase);
        checks.Add(new("guest_os", linux || vm.GuestOs.Equals("windows", StringComparison.OrdinalIgnoreCase), "Online expansion supports Windows PowerShell Direct or Linux root SSH."));
        // Non-Linux guests pass this check and network_lock outright because of the !linux term.
        checks.Add(new("linux_ssh_profile", !linux || (vm.RemoteProtocol == "ssh" && vm.AdminUsername == "root" && !string.IsNullOrWhiteSpace(vm.SshHostKeyFingerprintSha256)), "Linux requires root SSH and a previously recorded SSH host key; unsupported profiles are rejected."));
        checks.Add(new("network_lock", !linux || ((await repo.GetNetworkLockAsync(vm.Id, ct))?.Enabled != true), "Linux SSH expansion requires the VM network to be unlocked."));
        IReadOnlyList<AdditionalIpAddress> reserved = [];
        var nic = external.FirstOrDefault();
        if (nic is not null)
        {
            reserved = await repo.GetReservedAdditionalIpsAsync(vm.Id, nic.NicIndex, ct);
            // Union removes duplicate IP strings across reserved, persisted and requested
            // addresses. For example, 10 reserved, 4 persisted of which 2 are also reserved, and 5
            // new give 10 + 2 + 5 = 17, which fails.
            checks.Add(new("address_limit", reserved.Select(x => x.IpAddress).Union(nic.AdditionalIpAddresses.Select(x => x.IpAddress)).Union(requested.Select(x => x.IpAddress)).Count() <= 16, "At most 16 confirmed/reserved additional IP addresses are allowed."));
            // Requested addresses are compared against the primary address of every NIC, not only
            // the external one.
            checks.Add(new("primary_unchanged", !requested.Any(x => nics.Any(n => n.IpAddress == x.IpAddress)), "Primary addresses cannot be appended or changed."));
            checks.Add(new("gateway_unchanged", !requested.Any(x => nics.Any(n => n.Gateway == x.IpAddress)), "A configured gateway cannot be assigned as an additional guest IP."));
            // Asking again for a known IP with the same prefix passes; the same IP with a
            // different prefix fails.
            checks.Add(new("prefix_unchanged", !requested.Any(x => reserved.Concat(nic.AdditionalIpAddresses).Any(y => y.IpAddress == x.IpAddress && y.PrefixLength != x.PrefixLength)), "An existing or reserved IP prefix cannot be changed."));
            checks.Add(new("address_ownership", await repo.IpExpansionAddressesAvailableAsync(vm.Id, nic.NicIndex, requested, ct), "Each IP must be unused or reserved with the same prefix for this VM and NIC."));
            // The live inspection runs whenever a NIC was found, even when earlier checks already
            // failed.
            var guest = await executor.InspectAsync(vm, nic, ct);
            checks.Add(new("vm_running", guest.State == "Running", "The guest must already be running; expansion does not start or restart it."));
            // An empty recorded Hyper-V id fails this check whatever the live guest reports.
            checks.Add(new("vm_identity", !string.IsNullOrWhiteSpace(vm.HyperVVmId) && guest.HyperVVmId.Equals(vm.HyperVVmId, StringComparison.OrdinalIgnoreCase), "A recorded Hyper-V VM identity is required and must match the live VM."));
        }
        // Only reserved addresses not yet persisted are reported as reserved, the same way as in
        // the GET view. The method text is picked by guest OS alone, so any guest that is not
        // Linux gets the PowerShell Direct text.
        return new IpExpansionPreview(PublicId(vm), vm.Id, nic?.AdapterName ?? "", nic?.IpAddress ?? "", nic?.AdditionalIpAddresses ?? [], reserved.Except(nic?.AdditionalIpAddresses ?? []).ToArray(), requested, checks.All(x => x.Passed), false, linux ? "root-ssh: static IPv4, Python 3 and systemd required; NetworkManager plus additive per-NIC post-cloud-init boot persistence; guest prerequisites and credential validated on execution" : "powershell-direct: static persistent additive IPv4; guest credential validated on execution", checks);
    }

    /// <summary>
    /// The order id is preferred, and the VM name is used when it is blank.
    /// </summary>
    private static string PublicId(VmRecord vm) => string.IsNullOrWhiteSpace(vm.OrderId) ? vm.Name : vm.OrderId!;
    /// <summary>
    /// Every failure body carries replayed = false so its shape matches the accepted response.
    /// </summary>
    private static IResult Failure(int status, string code, string message) => Results.Json(new { code, message, replayed = false }, statusCode: status);
    private static IResult Invalid(Dictionary<string, string[]> errors) => Results.BadRequest(new { code = "REQUEST_INVALID", message = "The IP expansion request is invalid.", replayed = false, errors });
    /// <summary>
    /// HashConflict is checked first, so a key reused with a different body yields 409 instead of
    /// the earlier task. Otherwise the response is 202 with the task status and the Replayed flag
    /// from the submission.
    /// </summary>
    private static IResult Accepted(SubmissionResult submission) => submission.HashConflict
        ? Failure(StatusCodes.Status409Conflict, "IDEMPOTENCY_BODY_MISMATCH", "The key was already used with a different request body.")
        : Results.Json(new CreateVmAccepted(PublicId(submission.Vm), submission.Task.Id, submission.Task.Status, TaskExecutionStatus.Resolve(submission.Task.Status), submission.Replayed, submission.Vm.Id, submission.Vm.Name, submission.Vm.OrderId), statusCode: StatusCodes.Status202Accepted);
}
