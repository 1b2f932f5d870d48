/*
 * Runs the Hyper-V agent as a Windows service with a small HTTP API. The API accepts VM
 * provisioning and lifecycle requests, records them and hands them to a background queue; it does
 * not do the Hyper-V work inside the request. Configuration is read once so that a utility command
 * can run and exit; only when no such command runs is the web host built from the same sources.
 * Mutating handlers share one path: validate the body, resolve the VM, template and storage
 * profile, persist state and a protected payload, then enqueue an operation and return 202 with
 * its status URL. Read routes query the repository, console tickets hand out a one-time secret
 * whose hash alone is stored, and the event stream pushes server-sent events.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using ZenriZa.HyperV.Agent;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;
using ZenriZa.HyperV.Agent.Security;
using ZenriZa.HyperV.Agent.Services;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

public partial class Program
{
    public static void Main(string[] args)
    {
        // Runs first, before any configuration is read or the host is built, so whatever
        // process-wide mode it sets is already in place for everything that follows.
        ZenriZaProcessErrorMode.Apply();
        // Later sources override earlier ones. A key in appsettings.json beats the same key in
        // appsettings.local.json, and variables prefixed ZENRIZA_AGENT_ beat both files.
        // Command-line arguments win over everything. The prefix is stripped, so
        // ZENRIZA_AGENT_Agent__Console__Enabled maps to Agent:Console:Enabled.
        var initialConfiguration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.local.json"), optional: true, reloadOnChange: false)
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true, reloadOnChange: false)
            .AddEnvironmentVariables(prefix: "ZENRIZA_AGENT_")
            .AddCommandLine(args)
            .Build();

        // When the arguments name a utility command, it runs against this configuration and the
        // process ends without starting the web host or the service. When TryRun returns false,
        // normal startup continues.
        if (AgentUtilityCli.TryRun(args, initialConfiguration))
        {
            return;
        }

        var builder = WebApplication.CreateBuilder(args);

        // The default sources of CreateBuilder are dropped and the same four sources are added
        // again in the same order. The host therefore resolves keys exactly as the utility
        // pre-check above did, and it does not pick up environment-specific appsettings files.
        builder.Configuration.Sources.Clear();
        builder.Configuration
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.local.json"), optional: true, reloadOnChange: false)
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true, reloadOnChange: false)
            .AddEnvironmentVariables(prefix: "ZENRIZA_AGENT_")
            .AddCommandLine(args);

        // Lets the process run under the Windows service control manager with this service name;
        // started from a console, it runs as an ordinary process.
        builder.Services.AddWindowsService(options => { options.ServiceName = "ZenriZa Hyper-V Agent"; });

        // The options are bound and validated before the host is built, so an invalid Agent
        // section stops startup, and a missing section falls back to default AgentOptions. The
        // /console route reads this startup snapshot, not IOptions.
        var startupOptions = builder.Configuration.GetSection("Agent").Get<AgentOptions>() ?? new AgentOptions();
        startupOptions.Validate();

        // Without a thumbprint, Kestrel keeps its default HTTPS certificate selection. With one,
        // the certificate is looked up in the local machine store once at startup and used as the
        // default for HTTPS endpoints.
        if (!string.IsNullOrWhiteSpace(startupOptions.TlsCertificateThumbprint))
        {
            var certificate = CertificateLocator.FindLocalMachineCertificate(startupOptions.TlsCertificateThumbprint);
            builder.WebHost.ConfigureKestrel(options => options.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        }

        // Every service is registered as a singleton, so one repository, payload store, event
        // stream and queue instance is shared by all requests.
        builder.Services.AddSingleton<IAgentAuthorizationPolicy, AgentAuthorizationPolicy>();
        builder.Services.AddSingleton<ProtectedPayloadStore>();
        builder.Services.AddSingleton<AgentEventStream>();
        builder.Services.AddSingleton<AgentRepository>();
        builder.Services.AddSingleton<HyperVShell>();
        builder.Services.AddSingleton<ConsoleSessionManager>();
        builder.Services.AddSingleton<CloudInitIsoBuilder>();
        builder.Services.AddSingleton<ProvisioningQueue>();
        builder.Services.AddSingleton<ControlPlaneCommandRunner>();
        builder.Services.AddSingleton<StorageCapacityService>();

        var app = builder.Build();
        // WebSockets are enabled ahead of the conditional HMAC branch, so upgrade requests on /v1
        // paths also go through the signature middleware.
        app.UseWebSockets();
        // Every /v1 route is signed, as the API of the current start is; health and the viewer page stay open.
        app.UseWhen(context => context.Request.Path.StartsWithSegments("/v1"), signed => signed.UseMiddleware<HmacAuthenticationMiddleware>());
        var repo = app.Services.GetRequiredService<AgentRepository>();
        var authorization = app.Services.GetRequiredService<IAgentAuthorizationPolicy>();
        var payloadStore = app.Services.GetRequiredService<ProtectedPayloadStore>();
        var events = app.Services.GetRequiredService<AgentEventStream>();
        var queue = app.Services.GetRequiredService<ProvisioningQueue>();
        var consoleSessions = app.Services.GetRequiredService<ConsoleSessionManager>();
        var configured = app.Services.GetRequiredService<IOptions<AgentOptions>>();

        // The liveness probe sits outside /v1, so it answers without a signature and touches no
        // service.
        app.MapGet("/healthz", () => Results.Ok(new { status = "ok" }));
        app.MapGet("/console", (HttpContext context) =>
        {
            // Reads the startup snapshot, so the page stays on or off as it was at start.
            if (!startupOptions.Console.Enabled)
            {
                return Results.NotFound();
            }

            // The viewer page is served from the application folder. If the file was not deployed,
            // the route answers 404, the same as when the console is disabled.
            var htmlPath = Path.Combine(AppContext.BaseDirectory, "console-viewer.html");
            if (!File.Exists(htmlPath))
            {
                return Results.NotFound();
            }

            // The viewer URL issued by the ticket route carries the ticket id and token secret in
            // its query string. The page is therefore kept out of caches, and the Referer header
            // is suppressed for anything it loads.
            context.Response.Headers.CacheControl = "no-store, max-age=0";
            context.Response.Headers.Pragma = "no-cache";
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            context.Response.Headers["Referrer-Policy"] = "no-referrer";
            return Results.File(htmlPath, "text/html; charset=utf-8");
        });

        // Creates a VM in two phases: this handler only validates, plans and records the VM, and
        // the client then polls the returned operation URL while the queued work runs.
        app.MapPost("/v1/vms", async Task<IResult> (
            HttpContext context,
            CreateVmRequest request,
            AgentRepository repo,
            ProtectedPayloadStore payloadStore,
            ProvisioningQueue queue,
            StorageCapacityService storageCapacity,
            IOptions<AgentOptions> configured,
            CancellationToken cancellationToken) =>
        {
            // Body validation runs before the idempotency lookup, so a malformed body gets a 400
            // even when its key was seen before.
            var validationErrors = Validate(request);
            if (validationErrors.Count > 0)
            {
                return ValidationProblem(validationErrors);
            }

            var options = configured.Value;
            // The hash covers the bound request re-serialized with AgentJson.Options, not the raw
            // bytes. Two bodies that bind to the same values, for example with different
            // whitespace or property order, produce the same hash and count as the same request.
            var requestCanonicalJson = JsonSerializer.Serialize(request, AgentJson.Options);
            var requestHash = Hashing.Sha256Hex(requestCanonicalJson);
            // If the header is repeated, its values are joined into one comma-separated string,
            // and that whole string is used as the key.
            var requestKey = context.Request.Headers.TryGetValue("Idempotency-Key", out var keys) ? keys.ToString() : null;
            if (string.IsNullOrWhiteSpace(requestKey))
            {
                return Results.BadRequest(ErrorEnvelope("IDEMPOTENCY_KEY_REQUIRED", "Idempotency-Key header is required.", false));
            }

            // Replay rules: the same key with a different hash gives a 409. The same key and hash
            // with a recorded, still existing operation returns that operation again with 202 and
            // creates nothing. A record with no operation id, or whose operation is gone, falls
            // through and the request is processed again.
            var replay = await repo.TryGetIdempotencyAsync(requestKey, cancellationToken);
            if (replay is not null)
            {
                // Hex digests are compared ignoring case, so a stored upper-case digest still
                // matches.
                if (!string.Equals(replay.RequestHash, requestHash, StringComparison.OrdinalIgnoreCase))
                {
                    return Results.Conflict(ErrorEnvelope("IDEMPOTENCY_KEY_CONFLICT", "The same Idempotency-Key was used with a different request body.", false));
                }

                if (!string.IsNullOrWhiteSpace(replay.OperationId))
                {
                    var existingOperation = await repo.GetOperationAsync(replay.OperationId, cancellationToken);
                    if (existingOperation is not null)
                    {
                        return Results.Accepted(existingOperation.StatusUrl, existingOperation);
                    }
                }
            }

            var storageProfile = configured.Value.FindStorageProfile(request.StorageProfileId);
            if (storageProfile is null)
            {
                return Results.BadRequest(ErrorEnvelope("STORAGE_PROFILE_NOT_FOUND", $"StorageProfileId '{request.StorageProfileId}' is not configured on this agent.", false));
            }

            // These edits happen after the hash and canonical JSON were taken. The idempotency
            // hash and the stored request text therefore reflect the body as sent, while the plan
            // and the repository get the normalized values.
            request.StorageProfileId = storageProfile.StorageProfileId;
            // A missing disk host falls back to the profile's letter. A supplied host is trimmed
            // and loses a trailing colon, so " E: " becomes "E".
            request.RootDiskHost = string.IsNullOrWhiteSpace(request.RootDiskHost) ? storageProfile.RootLetter : request.RootDiskHost.Trim().TrimEnd(':');
            request.DataDiskHost = string.IsNullOrWhiteSpace(request.DataDiskHost) ? storageProfile.DataLetter : request.DataDiskHost.Trim().TrimEnd(':');

            // hard_stop is refused unless the node itself allows it through
            // AllowHardStopTermination, whatever the caller asks.
            if (string.Equals(request.Lifecycle.TerminationPolicy, "hard_stop", StringComparison.OrdinalIgnoreCase)
                && !configured.Value.AllowHardStopTermination)
            {
                return Results.BadRequest(ErrorEnvelope(
                    "TERMINATION_POLICY_CONFLICT",
                    "TerminationPolicy=hard_stop is not allowed unless EnableHardStop=true is enabled locally.",
                    false));
            }

            // The template is resolved within the chosen storage profile, and the request is then
            // checked against it.
            var template = await TemplateCatalog.ResolveAsync(configured.Value, storageProfile, request.ImageCode, cancellationToken);
            if (template is null)
            {
                return Results.BadRequest(ErrorEnvelope("TEMPLATE_NOT_FOUND", $"Template '{request.ImageCode}' was not found.", false));
            }

            var templateErrors = TemplateCatalog.ValidateRequestAgainstTemplate(request, template);
            if (templateErrors.Count > 0)
            {
                return ValidationProblem(templateErrors);
            }

            var registration = repo.Registration;
            // ?provision=false registers the VM without provisioning, so the slot check against
            // the node registration is skipped. Any other value, or none, keeps the check. The
            // same flag later sets CreateIsoWhenPossible.
            var registerButNotProvision = string.Equals(context.Request.Query["provision"], "false", StringComparison.OrdinalIgnoreCase);
            if (!registerButNotProvision)
            {
                var slotErrors = CapacityPlanner.ValidateAgainstRegistration(request, registration);
                if (slotErrors.Count > 0)
                {
                    return ValidationProblem(slotErrors);
                }
            }

            // The order folder holds the disk and the ISO named in the plan. For VmName web01 they
            // are <orderDirectory>/web01.vhdx and <orderDirectory>/iso/cloud-init.iso.
            var orderDirectory = repo.GetOrderDirectory(request.OrderId);
            var certDirectory = repo.GetCertificateDirectory(registration);
            var diskPlan = CapacityPlanner.BuildDiskPlan(request, registration, configured.Value, storageProfile, template, orderDirectory, certDirectory);
            // The internal id is generated before anything is persisted. It keys the repository
            // row, the protected payload and the queued operation.
            var vmId = Guid.NewGuid().ToString();
            // With no NICs in the request, the default NIC set comes from configuration and
            // registration. Otherwise each NIC is normalized, which throws for a NetworkId not
            // configured on this agent.
            var currentNicRequests = request.Nics.Count == 0
                ? CapacityPlanner.BuildDefaultNicRequests(configured.Value, registration)
                : request.Nics.Select(nic => NormalizeNicRequest(nic, configured.Value, registration)).ToArray();
            var nicPlans = currentNicRequests
                .Select(nic =>
                {
                    // Single needs exactly one configured network whose id matches ignoring case.
                    // Its switch name, VLAN id and lower-cased role are copied into the runtime
                    // NIC plan.
                    var network = options.Networks.Single(x => x.NetworkId.Equals(nic.NetworkId, StringComparison.OrdinalIgnoreCase));
                    return new ProvisionNicRuntime(network.NetworkId, network.SwitchName, network.NetworkRole.ToLowerInvariant(), network.VlanId);
                })
                .ToArray();
            // The plan carries no admin password; the password goes only into the protected
            // payload below.
            var plan = new ProvisionPlan(
                vmId,
                request.OrderId,
                request.VmName,
                Path.Combine(orderDirectory, $"{request.VmName}.vhdx"),
                Path.Combine(orderDirectory, "iso", "cloud-init.iso"),
                request.Compute.MemoryMiB,
                request.Compute.VCpu,
                template.Generation,
                SecureBootEnabled: template.SecureBootEnabled,
                SecureBootTemplate: template.SecureBootTemplate,
                nicPlans,
                diskPlan,
                template.Path,
                template.Sha256,
                template.GuestOs,
                template.OsDistribution,
                template.AdminUsername);

            // The headroom check is synchronous, so it runs on the thread pool. It comes before
            // any repository write, so if it throws, nothing has been recorded for this request.
            await Task.Run(() => storageCapacity.EnsureProvisioningHeadroom(storageProfile), cancellationToken);

            // Order: VM row, then protected payload, then queue entry, then the idempotency record
            // that links the key to the operation. Only that last write lets a replay return the
            // operation.
            await repo.CreateProvisioningVmAsync(plan, request, requestKey, requestCanonicalJson, cancellationToken);

            // DryRun is true only for ?dryRun=true, compared ignoring case. RecreateCloudInitIso
            // and ReplaceVhdx keep their default of true.
            await payloadStore.StoreAsync(vmId, new ProvisionPayloadEnvelope(
                request.ImageCode,
                request.AdminPassword,
                orderDirectory,
                string.Equals(context.Request.Query["dryRun"], "true", StringComparison.OrdinalIgnoreCase),
                !string.Equals(context.Request.Query["provision"], "false", StringComparison.OrdinalIgnoreCase),
                RemoteAccess: request.RemoteAccess,
                TemplatePath: template.Path,
                TemplateSha256: template.Sha256,
                GuestOs: template.GuestOs,
                OsDistribution: template.OsDistribution,
                AdminUsername: template.AdminUsername,
                ProvisioningMode: template.ProvisioningMode,
                Generation: template.Generation,
                SecureBootEnabled: template.SecureBootEnabled,
                SecureBootTemplate: template.SecureBootTemplate), cancellationToken);

            // The operation is created with a null third argument; the provisioning data is
            // already stored under vmId.
            var op = await queue.EnqueueAsync(vmId, "provision", null, cancellationToken);

            var body = new { vmId = vmId, orderId = request.OrderId, localStatus = "provisioning", operation = op };
            // The idempotency row is overwritten with the 202 body, status and operation id, so
            // the replay branch above can find the operation for this key.
            await repo.ReplaceIdempotencyAsync(
                requestKey,
                requestHash,
                request.OrderId,
                vmId,
                "POST /v1/vms",
                StatusCodes.Status202Accepted,
                JsonSerializer.Serialize(body, AgentJson.Options),
                "operation",
                op.OperationId,
                cancellationToken);

            // The Location header points at the operation route mapped further down.
            return Results.Accepted($"/v1/operations/{op.OperationId}", body);
        });

        // Registers the reinstall handler on one route. It is called for two paths so that
        // /actions/reinstall and the short /reinstall behave the same.
        void MapReinstallEndpoint(string route)
        {
            app.MapPost(route, async Task<IResult> (
                string vmRef,
                HttpContext context,
                ReinstallVmRequest request,
                AgentRepository repo,
                ProtectedPayloadStore payloadStore,
                ProvisioningQueue queue,
                IOptions<AgentOptions> configured,
                CancellationToken cancellationToken) =>
            {
                // The VM is resolved first because the storage profile and template checks need
                // its StorageProfileId.
                var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
                if (vm is null)
                {
                    return Results.NotFound(ErrorEnvelope("VM_NOT_FOUND", "The requested VM does not exist.", false));
                }

                var storageProfile = configured.Value.FindStorageProfile(vm.StorageProfileId);
                if (storageProfile is null)
                {
                    return Results.BadRequest(ErrorEnvelope("STORAGE_PROFILE_NOT_FOUND", "The VM storage profile is no longer configured on this node.", false));
                }

                // Template resolution errors become a 400 TEMPLATE_INVALID carrying the exception
                // message, instead of propagating out of the handler.
                ResolvedTemplate? template;
                try
                {
                    template = await TemplateCatalog.ResolveAsync(configured.Value, storageProfile, request.ImageCode, cancellationToken);
                }
                catch (Exception exception)
                {
                    return Results.BadRequest(ErrorEnvelope("TEMPLATE_INVALID", exception.Message, false));
                }

                if (template is null)
                {
                    return Results.BadRequest(ErrorEnvelope("TEMPLATE_NOT_FOUND", "The requested reinstall template does not exist.", false));
                }

                if (!template.SupportsReinstall)
                {
                    return Results.Conflict(ErrorEnvelope("REINSTALL_NOT_ENABLED", "Reinstall is not enabled for the selected template.", false));
                }

                // When remote access is given, the protocol defaults to rdp and is trimmed and
                // lower-cased, and each CIDR is trimmed, with null entries becoming empty strings.
                // When it is absent, the template's default protocol and port are used, so the
                // checks below always have a RemoteAccess.
                if (request.RemoteAccess is not null)
                {
                    request.RemoteAccess.Protocol = string.IsNullOrWhiteSpace(request.RemoteAccess.Protocol)
                        ? "rdp"
                        : request.RemoteAccess.Protocol.Trim().ToLowerInvariant();
                    request.RemoteAccess.AllowedSourceCidrs = (request.RemoteAccess.AllowedSourceCidrs ?? [])
                        .Select(static x => x?.Trim() ?? string.Empty)
                        .ToArray();
                }
                else
                {
                    request.RemoteAccess = new RemoteAccessRequest
                    {
                        Protocol = template.DefaultLoginProtocol,
                        Port = template.DefaultLoginPort
                    };
                }

                // Errors accumulate across body validation and the checks below, so one 400 lists
                // every problem.
                var errors = Validate(request);
                if (request.RemoteAccess is not null)
                {
                    ValidateRemoteAccess(request.RemoteAccess, errors, "remoteAccess");
                }

                // Linux templates need ssh and every other guest OS needs rdp, so a linux template
                // with protocol rdp fails. The null-forgiving operator holds because RemoteAccess
                // was filled in above.
                if (!request.RemoteAccess!.Protocol.Equals(
                        template.GuestOs == "linux" ? "ssh" : "rdp",
                        StringComparison.OrdinalIgnoreCase))
                {
                    errors["remoteAccess.protocol"] =
                        new[] { "Remote access protocol is incompatible with the selected template." };
                }

                // A port other than the template default is allowed only when the template
                // supports custom ports. For example, 2222 on a template whose default is 22 and
                // that has no such support is rejected.
                if (request.RemoteAccess.Port != template.DefaultLoginPort && !template.SupportsCustomRemotePort)
                {
                    errors["remoteAccess.port"] =
                        new[] { $"The selected template does not support custom {request.RemoteAccess.Protocol.ToUpperInvariant()} ports." };
                }

                if (template.GuestOs == "linux" && request.PreserveDataDisks)
                {
                    errors["preserveDataDisks"] = new[] { "Linux reinstall currently requires preserveDataDisks=false so cloud-init never formats an existing customer disk." };
                }

                if (errors.Count > 0)
                {
                    return ValidationProblem(errors);
                }

                // The payload captures the resolved template's path, hash, guest OS and boot
                // settings, so the queued reinstall carries the template exactly as it was
                // resolved at request time.
                return await EnqueueVmActionAsync(
                    vm,
                    "reinstall",
                    new
                    {
                        request.ImageCode,
                        request.AdminPassword,
                        request.PreserveDataDisks,
                        request.RemoteAccess,
                        TemplatePath = template.Path,
                        TemplateSha256 = template.Sha256,
                        template.GuestOs,
                        template.OsDistribution,
                        template.AdminUsername,
                        template.ProvisioningMode,
                        template.Generation,
                        template.SecureBootEnabled,
                        template.SecureBootTemplate
                    },
                    context,
                    repo,
                    payloadStore,
                    queue,
                    configured.Value,
                    cancellationToken,
                    defaultOperationState: "queued");
            });
        }

        MapReinstallEndpoint("/v1/vms/{vmRef}/actions/reinstall");
        MapReinstallEndpoint("/v1/vms/{vmRef}/reinstall");

        // These actions share one registration helper. grow-root and admin-password-reset pass no
        // request and an extra argument, RequireDiskGrowth or RequireAdminPasswordReset.
        MapVmActionEndpoint("/v1/vms/{vmRef}/actions/rescue-enter", "rescue-enter");
        MapVmActionEndpoint("/v1/vms/{vmRef}/actions/rescue-exit", "rescue-exit");
        MapVmActionEndpoint("/v1/vms/{vmRef}/disks/root/actions/grow", "grow-root", request: null, RequireDiskGrowth);
        MapVmActionEndpoint("/v1/vms/{vmRef}/actions/admin-password-reset", "admin-password-reset", null, RequireAdminPasswordReset);

        // Only the body is validated here. The VM is resolved inside the vmRef overload of
        // EnqueueVmActionAsync, which answers 404 if it does not exist.
        app.MapPost("/v1/vms/{vmRef}/snapshots", async Task<IResult> (
            string vmRef,
            HttpContext context,
            CreateSnapshotRequest request,
            AgentRepository repo,
            ProtectedPayloadStore payloadStore,
            ProvisioningQueue queue,
            IOptions<AgentOptions> configured,
            CancellationToken cancellationToken) =>
        {
            var errors = Validate(request);
            if (errors.Count > 0)
            {
                return ValidationProblem(errors);
            }

            return await EnqueueVmActionAsync(
                vmRef,
                "snapshot-create",
                request,
                context,
                repo,
                payloadStore,
                queue,
                configured.Value,
                cancellationToken,
                defaultOperationState: "queued");
        });

        app.MapPost("/v1/vms/{vmRef}/snapshots/{name}/restore", async Task<IResult> (
            string vmRef,
            string name,
            HttpContext context,
            RestoreSnapshotRequest request,
            AgentRepository repo,
            ProtectedPayloadStore payloadStore,
            ProvisioningQueue queue,
            IOptions<AgentOptions> configured,
            CancellationToken cancellationToken) =>
        {
            // Restore resolves the VM itself because ConfirmVmId has to be compared with that VM's
            // identifiers.
            var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
            if (vm is null)
            {
                return Results.NotFound(ErrorEnvelope("VM_NOT_FOUND", "The requested VM does not exist.", false));
            }

            var errors = Validate(request);
            if (!IsAcceptedVmRef(request.ConfirmVmId, vm))
            {
                errors["confirmVmId"] = new[] { "ConfirmVmId must equal the VM reference in the route, the VM name, orderId, or internal UUID." };
            }

            // The route name is screened before it goes into the payload, and any failure joins
            // the same error map as the body errors.
            if (!SafeSnapshotNameOrEmpty(name))
            {
                errors[nameof(name)] = new[] { "Snapshot name contains unsupported characters." };
            }

            if (errors.Count > 0)
            {
                return ValidationProblem(errors);
            }

            return await EnqueueVmActionAsync(
                vm,
                "snapshot-restore",
                new { name },
                context,
                repo,
                payloadStore,
                queue,
                configured.Value,
                cancellationToken,
                defaultOperationState: "queued");
        });

        // Delete checks only the name; the VM lookup and its 404 happen in the vmRef overload.
        app.MapDelete("/v1/vms/{vmRef}/snapshots/{name}", async Task<IResult> (
            string vmRef,
            string name,
            HttpContext context,
            AgentRepository repo,
            ProtectedPayloadStore payloadStore,
            ProvisioningQueue queue,
            IOptions<AgentOptions> configured,
            CancellationToken cancellationToken) =>
        {
            if (!SafeSnapshotNameOrEmpty(name))
            {
                return ValidationProblem(new Dictionary<string, string[]> { [nameof(name)] = ["Snapshot name contains unsupported characters."] });
            }

            return await EnqueueVmActionAsync(
                vmRef,
                "snapshot-delete",
                new { name },
                context,
                repo,
                payloadStore,
                queue,
                configured.Value,
                cancellationToken,
                defaultOperationState: "queued");
        });

        // Same flow as snapshot creation: validate the body, then let the vmRef overload resolve
        // the VM and enqueue.
        app.MapPost("/v1/vms/{vmRef}/backups", async Task<IResult> (
            string vmRef,
            HttpContext context,
            CreateBackupRequest request,
            AgentRepository repo,
            ProtectedPayloadStore payloadStore,
            ProvisioningQueue queue,
            IOptions<AgentOptions> configured,
            CancellationToken cancellationToken) =>
        {
            var errors = Validate(request);
            if (errors.Count > 0)
            {
                return ValidationProblem(errors);
            }

            return await EnqueueVmActionAsync(
                vmRef,
                "backup-create",
                request,
                context,
                repo,
                payloadStore,
                queue,
                configured.Value,
                cancellationToken,
                defaultOperationState: "queued");
        });

        app.MapDelete("/v1/vms/{vmRef}/backups/{name}", async Task<IResult> (
            string vmRef,
            string name,
            HttpContext context,
            AgentRepository repo,
            ProtectedPayloadStore payloadStore,
            ProvisioningQueue queue,
            IOptions<AgentOptions> configured,
            CancellationToken cancellationToken) =>
        {
            // Backup names use the same character rule as snapshot names.
            if (!SafeSnapshotNameOrEmpty(name))
            {
                return ValidationProblem(new Dictionary<string, string[]> { [nameof(name)] = ["Backup name contains unsupported characters."] });
            }

            return await EnqueueVmActionAsync(
                vmRef,
                "backup-delete",
                new { name },
                context,
                repo,
                payloadStore,
                queue,
                configured.Value,
                cancellationToken,
                defaultOperationState: "queued");
        });

        // Dry-run of a backup restore. Every confirmation and safety flag below must hold, and the
        // errors are gathered so one response lists them all.
        app.MapPost("/v1/vms/{vmRef}/backups/{name}/restore-dry-run", async Task<IResult> (
            string vmRef,
            string name,
            HttpContext context,
            BackupRestoreDryRunRequest request,
            AgentRepository repo,
            ProtectedPayloadStore payloadStore,
            ProvisioningQueue queue,
            IOptions<AgentOptions> configured,
            CancellationToken cancellationToken) =>
        {
            var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
            if (vm is null)
            {
                return Results.NotFound(ErrorEnvelope("VM_NOT_FOUND", "The requested VM does not exist.", false));
            }

            var errors = Validate(request);
            if (!SafeSnapshotNameOrEmpty(name))
            {
                errors[nameof(name)] = new[] { "Backup name contains unsupported characters." };
            }

            if (!IsAcceptedVmRef(request.ConfirmVmId, vm))
            {
                errors["confirmVmId"] = new[] { "ConfirmVmId must equal the VM reference in the route, the VM name, orderId, or internal UUID." };
            }

            // The backup name confirmation ignores case: route "Nightly" with ConfirmBackupName
            // "nightly" passes.
            if (!string.Equals(name, request.ConfirmBackupName, StringComparison.OrdinalIgnoreCase))
            {
                errors["confirmBackupName"] = new[] { "ConfirmBackupName must equal the backup name in the route." };
            }

            // ConfirmOrderId is optional. When given, it must match the VM the same way
            // ConfirmVmId does.
            if (!string.IsNullOrWhiteSpace(request.ConfirmOrderId) && !IsAcceptedVmRef(request.ConfirmOrderId, vm))
            {
                errors["confirmOrderId"] = new[] { "ConfirmOrderId must equal the VM reference, VM name, orderId, or internal UUID." };
            }

            // Each of the five flags checked from here on must be true; leaving any one false adds
            // that field's error.
            if (!request.RequirePoweredOff)
            {
                errors["requirePoweredOff"] = new[] { "Backup restore dry-run requires RequirePoweredOff=true for the first implementation." };
            }

            if (!request.CreateSafetyBackupBeforeRestore)
            {
                errors["createSafetyBackupBeforeRestore"] = new[] { "Backup restore dry-run requires CreateSafetyBackupBeforeRestore=true for the first implementation." };
            }

            if (!request.PreserveNetworkIdentity)
            {
                errors["preserveNetworkIdentity"] = new[] { "Backup restore dry-run requires PreserveNetworkIdentity=true for the first implementation." };
            }

            if (!request.PreserveSecurityPolicy)
            {
                errors["preserveSecurityPolicy"] = new[] { "Backup restore dry-run requires PreserveSecurityPolicy=true for the first implementation." };
            }

            if (!request.PreserveRemoteAccess)
            {
                errors["preserveRemoteAccess"] = new[] { "Backup restore dry-run requires PreserveRemoteAccess=true for the first implementation." };
            }

            if (errors.Count > 0)
            {
                return ValidationProblem(errors);
            }

            // The route name is sent as backupName together with every confirmation, so the queued
            // operation carries what the caller confirmed.
            return await EnqueueVmActionAsync(
                vm,
                "backup-restore-dry-run",
                new
                {
                    backupName = name,
                    request.ConfirmVmId,
                    request.ConfirmBackupName,
                    request.ConfirmOrderId,
                    request.RequirePoweredOff,
                    request.CreateSafetyBackupBeforeRestore,
                    request.PreserveNetworkIdentity,
                    request.PreserveSecurityPolicy,
                    request.PreserveRemoteAccess
                },
                context,
                repo,
                payloadStore,
                queue,
                configured.Value,
                cancellationToken,
                defaultOperationState: "queued");
        });

        // The polling target for the Location URLs returned by the enqueue routes. An unknown id
        // gets a plain 404 with no error envelope.
        app.MapGet("/v1/operations/{operationId}", async Task<IResult> (
            string operationId,
            AgentRepository repo,
            CancellationToken cancellationToken) =>
        {
            var operation = await repo.GetOperationAsync(operationId, cancellationToken);
            return operation is null ? Results.NotFound() : Results.Ok(operation);
        });


        // vmRef goes through ResolveVmAsync, the same lookup the action routes use.
        app.MapGet("/v1/vms/{vmRef}", async Task<IResult> (string vmRef, AgentRepository repo, CancellationToken cancellationToken) =>
        {
            var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
            return vm is null ? Results.NotFound() : Results.Ok(vm);
        });

        // The read-only views from here on pass the same vmRef to AgentVmStatusApi.
        app.MapGet("/v1/vms/{vmRef}/actions", (string vmRef, AgentRepository repo, CancellationToken cancellationToken) =>
            AgentVmStatusApi.ListActionsAsync(vmRef, repo, cancellationToken));

        app.MapGet("/v1/vms/{vmRef}/capabilities", (string vmRef, AgentRepository repo, CancellationToken cancellationToken) =>
            AgentVmStatusApi.GetCapabilitiesAsync(vmRef, repo, cancellationToken));

        app.MapGet("/v1/vms/{vmRef}/guest/agent/status", (string vmRef, AgentRepository repo, CancellationToken cancellationToken) =>
            AgentVmStatusApi.GetGuestAgentStatusAsync(vmRef, repo, cancellationToken));

        app.MapGet("/v1/vms/{vmRef}/guest/agent/diagnostics", (string vmRef, AgentRepository repo, CancellationToken cancellationToken) =>
            AgentVmStatusApi.ListGuestAgentDiagnosticsAsync(vmRef, repo, cancellationToken));

        app.MapGet("/v1/vms/{vmRef}/snapshots", (string vmRef, AgentRepository repo, CancellationToken cancellationToken) =>
            AgentVmStatusApi.ListSnapshotsAsync(vmRef, repo, cancellationToken));

        app.MapGet("/v1/vms/{vmRef}/backups", (string vmRef, AgentRepository repo, CancellationToken cancellationToken) =>
            AgentVmStatusApi.ListBackupsAsync(vmRef, repo, cancellationToken));

        // Issues a short-lived console ticket. The caller receives the secret once, and only its
        // SHA-256 hash is stored.
        app.MapPost("/v1/vms/{vmRef}/console/tickets", async Task<IResult> (
            HttpContext context,
            string vmRef,
            CreateConsoleTicketRequest request,
            AgentRepository repo,
            IAgentAuthorizationPolicy authorization,
            IOptions<AgentOptions> configured,
            CancellationToken cancellationToken) =>
        {
            // Unlike the /console page, this route reads the option through IOptions rather than
            // the startup snapshot.
            if (!configured.Value.Console.Enabled)
            {
                return Results.BadRequest(ErrorEnvelope("CONSOLE_DISABLED", "Local graphical console is disabled.", false));
            }

            var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
            if (vm is null)
            {
                return Results.NotFound(ErrorEnvelope("VM_NOT_FOUND", "The requested VM does not exist.", false));
            }

            // The requested mode is normalized against the configured default and the enabled
            // feature flags before the product-mode checks below.
            var selectedMode = NormalizeConsoleMode(
                request.Mode,
                configured.Value.Console.DefaultMode,
                configured.Value.Console.EnableEnhancedSessionMode,
                configured.Value.Console.EnableToken3270Mode,
                configured.Value.Console.Enable3270,
                configured.Value.Console.AllowInternalKvmMode);

            // The product mode comes from the authenticated principal. token3270 needs
            // FastDedicated or FastCloud, kvm needs InternalOps, and any other mode has no
            // product-mode check.
            if (string.Equals(selectedMode, "token3270", StringComparison.OrdinalIgnoreCase))
            {
                var productMode = authorization.ResolveProductMode(context.User);
                if (!string.Equals(productMode, AgentProductModes.FastDedicated, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(productMode, AgentProductModes.FastCloud, StringComparison.OrdinalIgnoreCase))
                {
                    return Results.BadRequest(ErrorEnvelope(
                        "CONSOLE_MODE_UNSUPPORTED",
                        "token3270 console mode requires FastDedicated or FastCloud product mode.",
                        false));
                }
            }

            if (string.Equals(selectedMode, "kvm", StringComparison.OrdinalIgnoreCase))
            {
                var productMode = authorization.ResolveProductMode(context.User);
                if (!string.Equals(productMode, AgentProductModes.InternalOps, StringComparison.OrdinalIgnoreCase))
                {
                    return Results.BadRequest(ErrorEnvelope(
                        "CONSOLE_MODE_UNSUPPORTED",
                        "kvm console mode is available only in InternalOps product mode.",
                        false));
                }
            }

            // The ticket records the node's current lease epoch.
            var lease = repo.Registration.LeaseEpoch;
            // The token3270 mode maps to AXIOM-TOKEN-3270; every other mode, kvm included, maps to
            // VMCONNECT-RDP.
            var selectedProtocol = selectedMode == "token3270" ? "AXIOM-TOKEN-3270" : "VMCONNECT-RDP";
            // The secret is 32 bytes from the cryptographic random generator, base64url-encoded so
            // it fits in a query string.
            var tokenSecret = Base64Url(RandomNumberGenerator.GetBytes(32));
            // Only the hash of the secret is persisted. The expiry is now plus
            // DefaultTokenTtlSeconds, so 60 gives one minute. MaxClientAttempts is raised to at
            // least 1, so a configured 0 becomes 1.
            var ticket = new ConsoleTicket(
                Id: Guid.NewGuid().ToString(),
                VmId: vm.VmId,
                RemoteAddress: context.Connection.RemoteIpAddress?.ToString(),
                StatusReason: null,
                TokenSha256: Hashing.Sha256Hex(tokenSecret),
                ExpiresAt: DateTimeOffset.UtcNow.AddSeconds(configured.Value.Console.DefaultTokenTtlSeconds),
                MaxClientAttempts: Math.Max(1, configured.Value.Console.MaxClientAttempts),
                Status: "active",
                LeaseEpoch: lease,
                Mode: selectedMode,
                Protocol: selectedProtocol);
            await repo.CreateConsoleTicketAsync(ticket, cancellationToken);
            // token repeats the ticket id. The secret appears only in this response, in
            // tokenSecret and in both URLs, each part escaped with Uri.EscapeDataString.
            return Results.Ok(new
            {
                ticketId = ticket.Id,
                token = ticket.Id,
                tokenSecret = tokenSecret,
                vmId = vm.VmId,
                mode = ticket.Mode,
                protocol = ticket.Protocol,
                expiresAt = ticket.ExpiresAt,
                completePath = BuildTokenCompletePath(vmRef),
                endpointPath = $"/v1/vms/{Uri.EscapeDataString(vmRef)}/console?ticketId={Uri.EscapeDataString(ticket.Id)}&tokenSecret={Uri.EscapeDataString(tokenSecret)}&mode={Uri.EscapeDataString(ticket.Mode)}&protocol={Uri.EscapeDataString(ticket.Protocol)}",
                viewerUrl = $"/console?ticketId={Uri.EscapeDataString(ticket.Id)}&tokenSecret={Uri.EscapeDataString(tokenSecret)}&vmRef={Uri.EscapeDataString(vmRef)}&mode={Uri.EscapeDataString(ticket.Mode)}&protocol={Uri.EscapeDataString(ticket.Protocol)}"
            });
        });

        // Server-sent event stream. Caching is disabled, and X-Accel-Buffering: no asks
        // nginx-style proxies not to buffer, so events reach the client as they are written.
        app.MapGet("/v1/events/stream", async Task<IResult> (
            HttpContext context,
            AgentEventStream events,
            CancellationToken cancellationToken) =>
        {
            context.Response.Headers.CacheControl = "no-cache";
            context.Response.Headers.Append("X-Accel-Buffering", "no");

            // A connection event with the client address and start time is published on the shared
            // event stream before this client starts streaming.
            await events.PublishAsync(
                "agent.stream.connected",
                payload: new
                {
                    remoteAddress = context.Connection.RemoteIpAddress?.ToString(),
                    startedAt = DateTimeOffset.UtcNow
                },
                cancellationToken: cancellationToken);

            await AgentSseSafeEvents.StreamAsync(context, events, cancellationToken);
            // StreamAsync has already written the response body, so the empty result adds nothing.
            return Results.Empty;
        });

        // Blocks until the host shuts down.
        app.Run();
    }


    /// <summary>
    /// Data kept out of the plan and stored through ProtectedPayloadStore under the VM id,
    /// including the admin password. The defaults cover fields the create route leaves out, such as
    /// RecreateCloudInitIso and ReplaceVhdx.
    /// </summary>
    private sealed record ProvisionPayloadEnvelope(
        string ImageCode,
        string AdminPassword,
        string OrderDirectory = "",
        bool DryRun = false,
        bool CreateIsoWhenPossible = true,
        bool RecreateCloudInitIso = true,
        bool ReplaceVhdx = true,
        RemoteAccessRequest? RemoteAccess = null,
        string TemplatePath = "",
        string TemplateSha256 = "",
        string GuestOs = "windows",
        string OsDistribution = "custom",
        string AdminUsername = "Administrator",
        string ProvisioningMode = "unattend",
        int Generation = 2,
        bool SecureBootEnabled = true,
        string SecureBootTemplate = "MicrosoftUEFICertificateAuthority");

    /// <summary>
    /// Overload for routes that hold only the route value. It resolves the VM and answers 404 with
    /// the VM_NOT_FOUND envelope when none is found; otherwise it passes every argument unchanged
    /// to the overload that takes the resolved VM.
    /// </summary>
    private static async Task<IResult> EnqueueVmActionAsync(
        string vmRef,
        string actionType,
        object payload,
        HttpContext context,
        AgentRepository repo,
        ProtectedPayloadStore payloadStore,
        ProvisioningQueue queue,
        AgentOptions options,
        CancellationToken cancellationToken,
        string defaultOperationState)
    {
        var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
        if (vm is null)
        {
            return Results.NotFound(ErrorEnvelope("VM_NOT_FOUND", "The requested VM does not exist.", false));
        }

        return await EnqueueVmActionAsync(
            vm,
            actionType,
            payload,
            context,
            repo,
            payloadStore,
            queue,
            options,
            cancellationToken,
            defaultOperationState);
    }

    /// <summary>
    /// Maps a caller NIC onto configured values. The NetworkId is replaced by its configured
    /// spelling, so "lan" becomes "LAN" if that is how it is configured. Slot, MAC and IPv4 go
    /// through NodeCapacitySettings, and an empty MAC or IP becomes null. An unknown NetworkId
    /// throws InvalidOperationException instead of producing a validation result.
    /// </summary>
    private static VmNicRequest NormalizeNicRequest(VmNicRequest request, AgentOptions options, NodeRegistrationMetadata registration)
    {
        var network = options.Networks.FirstOrDefault(x => string.Equals(x.NetworkId, request.NetworkId, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"NetworkId '{request.NetworkId}' is not configured on this agent.");
        var slot = NodeCapacitySettings.NormalizeNicSlot(request.Slot);
        var macAddress = NodeCapacitySettings.Normalize(request.MacAddress, "virtual-network-style");
        var ipAddress = NodeCapacitySettings.NormalizeIpv4(request.IpAddress) ?? string.Empty;
        return new VmNicRequest(
            slot,
            network.NetworkId,
            macAddress.Length == 0 ? null : macAddress,
            ipAddress.Length == 0 ? null : ipAddress);
    }
}
