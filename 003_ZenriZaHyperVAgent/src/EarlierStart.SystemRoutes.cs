/*
 * Runs a Hyper-V agent as a Windows service that exposes an HTTP API. Before the web host is
 * built, it calls AgentSchemaSqlCatalogBootstrapper.EnsureInstalled. It then registers
 * configuration and three background services, each a single instance shared with the endpoints.
 * Read-only routes report health, host inventory, metrics, license state and storage capacity.
 * Each VM mutation route takes a 32-character lowercase hex vmId and hands
 * VmLifecycleCommands.EnqueueProtectedPayloadAsync a state name, a task type, the request body
 * and, on most routes, a predicate on the VM's current state.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.Json;
using ZenriZa.HyperV.Agent;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;
using ZenriZa.HyperV.Agent.Security;
using ZenriZa.HyperV.Agent.Services;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Options;

// This runs before the builder exists, so it completes before any service or route is registered;
// an exception here ends the process before hosting starts.
AgentSchemaSqlCatalogBootstrapper.EnsureInstalled();

var builder = WebApplication.CreateBuilder(args);

// The service name only takes effect when the process is started by the Windows service control
// manager; run from a console, the host behaves as a normal application.
builder.Host.UseWindowsService(options =>
{
    options.ServiceName = "ZenriZa Hyper-V Agent";
});

// ValidateOnStart moves option validation to host startup, so any registered validators fail the
// launch instead of the first request that reads AgentOptions.
builder.Services
    .AddOptions<AgentOptions>()
    .Bind(builder.Configuration.GetSection(AgentOptions.SectionName))
    .ValidateOnStart();
builder.Services.AddSingleton<ConsoleSessionService>();
// The factory resolves the singleton registered on the previous line, so the hosted background
// loop and the endpoints share one instance; a plain AddHostedService<T> would construct a second,
// separate instance.
builder.Services.AddHostedService<ConsoleSessionService>(services => services.GetRequiredService<ConsoleSessionService>());
builder.Services.AddSingleton<LicenseStatusService>();
builder.Services.AddHostedService<LicenseStatusService>(services => services.GetRequiredService<LicenseStatusService>());
builder.Services.AddSingleton<VmMetricsHistoryService>();
builder.Services.AddHostedService<VmMetricsHistoryService>(services => services.GetRequiredService<VmMetricsHistoryService>());
// This applies camelCase to minimal-API JSON results such as the records returned by the services;
// the anonymous objects below already use lowercase member names.
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase);

var app = builder.Build();

app.MapGet("/health", (LicenseStatusService license) =>
{
    var licenseStatus = license.GetStatus();
    // Only an "unconfigured" license status, in any casing, marks the deployment as not ready;
    // "Unconfigured" gives false, while "expired" still gives true.
    var deploymentReady = !string.Equals(licenseStatus.Status, "unconfigured", StringComparison.OrdinalIgnoreCase);
    return Results.Ok(new
    {
        status = "ok",
        product = "hyperv",
        version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown",
        agentReachable = true,
        windowsBackendReady = true,
        deploymentReady,
        licenseStatus = licenseStatus.Status,
    });
});

// The CancellationToken parameters on these routes are bound to the request-aborted token, so a
// client disconnect cancels the underlying collection.
app.MapGet("/system/info", async (HostInventoryService inventory, CancellationToken cancellationToken) => Results.Ok(await inventory.GetAsync(cancellationToken)));
app.MapGet("/system/metrics", async (HostMetricsService metrics, CancellationToken cancellationToken) => Results.Ok(await metrics.GetAsync(cancellationToken)));
app.MapGet("/system/metrics-history", (VmMetricsHistoryService metricsHistory) => Results.Ok(metricsHistory.GetCapabilities()));
app.MapGet("/system/license-status", (LicenseStatusService license) => Results.Ok(license.GetStatus()));
// Validation runs in a fixed order: a null AgentInstanceId is rejected with 400 first, even if
// LicenseKey is also missing.
app.MapPost("/system/license-deactivate", async (LicenseDeactivationCommand request, LicenseStatusService license, CancellationToken cancellationToken) =>
{
    if (request.AgentInstanceId is null)
        return Results.BadRequest(new { code = "license_deactivate_agent_instance_required", message = "License deactivation requires the reporting Agent instance identifier." });
    // Null, empty and whitespace-only keys are all rejected here, before the service is called.
    if (string.IsNullOrWhiteSpace(request.LicenseKey))
        return Results.BadRequest(new { code = "license_deactivate_key_required", message = "License deactivation requires the live LicenseKey authorization secret." });
    try
    {
        return Results.Ok(await license.DeactivateAsync(request, cancellationToken));
    }
    catch (LicenseOperationException exception)
    {
        // Only LicenseOperationException is turned into a problem response, using its own status
        // code and its Code as the title; any other exception propagates out of the handler.
        return Results.Problem(statusCode: exception.StatusCode, title: exception.Code, detail: exception.Message);
    }
});
// Each capacity entry for the configured ManagedStorageRoots is projected into
// StorageCapacityResponse; Select is lazy, so the projection runs while the response is
// serialized.
app.MapGet("/capacity/storage", async (StorageCapacityService storage, IOptions<AgentOptions> options, CancellationToken cancellationToken) =>
    Results.Ok((await storage.GetAsync(options.Value.ManagedStorageRoots, cancellationToken)).Select(capacity => new StorageCapacityResponse(
        capacity.Root, capacity.Status, capacity.TotalBytes, capacity.UsedBytes, capacity.AvailableBytes, capacity.UsedPercent, capacity.CollectedAtEpochMs))));
app.MapGet("/capacity/file", (IOptions<AgentOptions> options) => Results.Ok(StorageCapacityService.ExportManifest(options.Value.ManagedStorageRoots)));

app.MapPost("/v1/vms/{vmId:regex(^[a-f0-9]{32}$)}/remote-access", async (string vmId, HttpContext http, RemoteAccessUpdateRequest request, AgentRepository repository, ProtectedPayloadStore payloads, ProvisioningQueue queue, IOptions<AgentOptions> options, CancellationToken cancellationToken) =>
{
    // The predicate admits the VM only when it has no active command, or its active command is
    // power_off, shutdown or save. The final lambda builds the stored payload from the request
    // headers.
    var result = await VmLifecycleCommands.EnqueueProtectedPayloadAsync(http, vmId, "remote_access", "vm.power.stop", request, repository, options.Value, payloads, queue, x => x.ActiveCommand is null or "power_off" or "shutdown" or "save", cancellationToken, httpRequest =>
    {
        var versionText = httpRequest.Headers[KnownPayloadSerializer.RemoteAccessVersionHeader];
        // NumberStyles.None accepts digits only: "42" parses, while " 42", "+42" and "-1" fail, as
        // does a value above ulong.MaxValue.
        if (!ulong.TryParse(versionText, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var version))
        {
            throw new ErrorMessageException("remote_access_version_invalid", "A valid monotonic remote-access configuration version is required.", StatusCodes.Status400BadRequest);
        }

        return KnownPayloadSerializer.ProtectedRemoteAccessPayload(request, version);
    });
    // The enqueue call returns either an IResult, which is passed through as the failure response,
    // or an InstalledExternalWork, which becomes 202 Accepted with a /v1/tasks/{id} location and a
    // task snapshot.
    return result is IResult failure ? failure : Results.Accepted($"/v1/tasks/{((InstalledExternalWork)result).Task.Id}", ((InstalledExternalWork)result).Task.Snapshot("remote access configuration accepted"));
});

// The request's Action serves as both the state name and the task type, and the enqueue result is
// returned without the Accepted wrapping used by other routes.
app.MapPost("/v1/vms/{vmId:regex(^[a-f0-9]{32}$)}/power", async (string vmId, HttpContext http, PowerRequest request, AgentRepository repository, ProtectedPayloadStore payloads, ProvisioningQueue queue, IOptions<AgentOptions> options, CancellationToken cancellationToken) => await VmLifecycleCommands.EnqueueProtectedPayloadAsync(http, vmId, request.Action, request.Action, request, repository, options.Value, payloads, queue, cancellationToken: cancellationToken));
// Deletion is allowed while no command is active or the active command is power_off or delete, and
// it is the only route here that passes restartSafe: false.
app.MapPost("/v1/vms/{vmId:regex(^[a-f0-9]{32}$)}/delete", async (string vmId, HttpContext http, DeleteVmRequest request, AgentRepository repository, ProtectedPayloadStore payloads, ProvisioningQueue queue, IOptions<AgentOptions> options, CancellationToken cancellationToken) => await VmLifecycleCommands.EnqueueProtectedPayloadAsync(http, vmId, "deleting", "vm.delete", request, repository, options.Value, payloads, queue, x => x.ActiveCommand is null or "power_off" or "delete", cancellationToken, restartSafe: false));
app.MapPost("/v1/vms/{vmId:regex(^[a-f0-9]{32}$)}/password/change", async (string vmId, HttpContext http, ChangePasswordRequest request, AgentRepository repository, ProtectedPayloadStore payloads, ProvisioningQueue queue, IOptions<AgentOptions> options, CancellationToken cancellationToken) =>
{
    var task = await InstalledExternalWork.RequireHandlerAsync(
        http,
        vmId,
        KnownTaskTypes.PasswordModify,
        repository,
        options.Value);
    // With no HandlerHash recorded on the task, handler stays null and the route falls into the
    // conflict branch below.
    var handler = task.HandlerHash is { } handlerHash
        ? InstalledExternalWork.EngineInstallation(KnownTaskTypes.PasswordModify, handlerHash).Manifest
        : null;
    // An exact, case-sensitive EntryPoint match of "QGA" also blocks the change; only other
    // installed handlers reach the enqueue call.
    if (handler is null || string.Equals(handler.EntryPoint, "QGA", StringComparison.Ordinal))
    {
        return Results.Conflict(
            new
            {
                code = "windows_host_password_unavailable",
                message = "Hypervisor-side Windows host password mutation is unavailable. Authenticate with the current Administrator password and call /v1/panel/change-password."
            });
    }
    return await VmLifecycleCommands.EnqueueProtectedPayloadAsync(http, vmId, "password_change", "vm.password.rotate", request, repository, options.Value, payloads, queue, cancellationToken: cancellationToken);
});
app.MapPost("/v1/vms/{vmId:regex(^[a-f0-9]{32}$)}/password/linux-access-repair", async (string vmId, HttpContext http, LinuxAccessRepairRequest request, AgentRepository repository, ProtectedPayloadStore payloads, ProvisioningQueue queue, IOptions<AgentOptions> options, CancellationToken cancellationToken) => await VmLifecycleCommands.EnqueueProtectedPayloadAsync(http, vmId, "linux_access_repair", "vm.password.linux-repair", request, repository, options.Value, payloads, queue, cancellationToken: cancellationToken));
app.MapPost("/v1/vms/{vmId:regex(^[a-f0-9]{32}$)}/reinstall", async (string vmId, HttpContext http, ReinstallVmRequest request, AgentRepository repository, ProtectedPayloadStore payloads, ProvisioningQueue queue, IOptions<AgentOptions> options, CancellationToken cancellationToken) =>
{
    // Inside "is", the or-patterns bind tighter than &&, so this reads (Status off or saved) and
    // (ActiveCommand null or power_off); Status "off" with ActiveCommand "reinstall" is rejected.
    var result = await VmLifecycleCommands.EnqueueProtectedPayloadAsync(http, vmId, "reinstall", "vm.reinstall", request, repository, options.Value, payloads, queue, x => x.Status is "off" or "saved" && x.ActiveCommand is null or "power_off", cancellationToken);
    return result is IResult failure ? failure : Results.Accepted($"/v1/tasks/{((InstalledExternalWork)result).Task.Id}", ((InstalledExternalWork)result).Task.Snapshot("reinstall accepted"));
});
app.MapPost("/v1/vms/{vmId:regex(^[a-f0-9]{32}$)}/snapshots", async (string vmId, HttpContext http, CreateSnapshotRequest request, AgentRepository repository, ProtectedPayloadStore payloads, ProvisioningQueue queue, IOptions<AgentOptions> options, CancellationToken cancellationToken) => await VmLifecycleCommands.EnqueueProtectedPayloadAsync(http, vmId, "snapshot_create", "vm.snapshot.create", request, repository, options.Value, payloads, queue, x => x.Status is "off" or "saved" && x.ActiveCommand is null or "snapshot_create", cancellationToken));
app.MapPost("/v1/vms/{vmId:regex(^[a-f0-9]{32}$)}/snapshots/{snapshot:regex(^[a-f0-9]{32}$)}/restore", async (string vmId, string snapshot, HttpContext http, RestoreSnapshotRequest request, AgentRepository repository, ProtectedPayloadStore payloads, ProvisioningQueue queue, IOptions<AgentOptions> options, CancellationToken cancellationToken) =>
{
    // The snapshot id in the body must resolve to the route's snapshot segment; for example, a
    // body value "abc?x=1" reduces to "abc". A mismatch returns 409 before anything is enqueued.
    if (RouteComponent(request.SnapshotId) != snapshot)
    {
        return Results.Problem(statusCode: StatusCodes.Status409Conflict, title: "snapshot_restore_body_mismatch", detail: "Snapshot restore route selects a different snapshot than the authenticated request body.");
    }
    return await VmLifecycleCommands.EnqueueProtectedPayloadAsync(http, vmId, "snapshot_restore", "vm.snapshot.restore", request, repository, options.Value, payloads, queue, x => x.Status is "off" or "saved" && x.ActiveCommand is null or "snapshot_restore", cancellationToken);
});

app.MapPost("/v1/vms/{vmId:regex(^[a-f0-9]{32}$)}/backups", async (string vmId, HttpContext http, CreateBackupRequest request, AgentRepository repository, ProtectedPayloadStore payloads, ProvisioningQueue queue, IOptions<AgentOptions> options, CancellationToken cancellationToken) =>
{
    // Backup creation requires an off or saved VM whose active command is either absent or an
    // earlier backup_create.
    var result = await VmLifecycleCommands.EnqueueProtectedPayloadAsync(http, vmId, "backup_create", "vm.backup.create", request, repository, options.Value, payloads, queue, x => x.Status is "off" or "saved" && x.ActiveCommand is null or "backup_create", cancellationToken);
    return result is IResult failure ? failure : Results.Accepted($"/v1/tasks/{((InstalledExternalWork)result).Task.Id}", ((InstalledExternalWork)result).Task.Snapshot("backup creation accepted"));
});

app.MapPost("/v1/vms/{vmId:regex(^[a-f0-9]{32}$)}/backups/{backup:regex(^[a-f0-9]{32}$)}/restore/dry-run", async (string vmId, string backup, HttpContext http, BackupRestoreDryRunRequest request, AgentRepository repository, ProtectedPayloadStore payloads, ProvisioningQueue queue, IOptions<AgentOptions> options, CancellationToken cancellationToken) =>
{
    // This check works the same way as the snapshot route check, applied to BackupId; this route
    // then enqueues with no state predicate.
    if (RouteComponent(request.BackupId) != backup)
    {
        return Results.Problem(statusCode: StatusCodes.Status409Conflict, title: "backup_restore_body_mismatch", detail: "Backup restore route selects a different backup than the authenticated request body.");
    }
    var result = await VmLifecycleCommands.EnqueueProtectedPayloadAsync(http, vmId, "backup_restore_dry_run", "vm.backup.restore.dry-run", request, repository, options.Value, payloads, queue, cancellationToken: cancellationToken);
    return result is IResult failure ? failure : Results.Accepted($"/v1/tasks/{((InstalledExternalWork)result).Task.Id}", ((InstalledExternalWork)result).Task.Snapshot("backup restore reconciliation dry-run accepted"));
});

// RunAsync returns only when the host shuts down; the static local function below is still
// callable from the handlers above.
await app.RunAsync();

// A value that parses as a relative URI loses its leading slashes and is cut at the first '/' or
// '?', so "abc/def" becomes "abc". Absolute URIs come back unchanged, and so do strings that fail
// to parse, including null.
static string RouteComponent(string value) => Uri.TryCreate(value, UriKind.RelativeOrAbsolute, out var uri) && !uri.IsAbsoluteUri ? value.TrimStart('/').Split(['/', '?'], 2)[0] : value;
