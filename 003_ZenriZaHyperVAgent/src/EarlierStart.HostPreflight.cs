/*
 * Builds and runs the agent's web host. It configures the listener from a startup endpoint record,
 * loads settings and registers shared services, then checks the platform, privileges, Hyper-V,
 * memory, data volumes, database, node contract, storage roots and executables in a fixed order
 * before wiring middleware and endpoints. Failed checks call Preflight with false and a message.
 * The database stage instead records preflightReady and preflightMessage, which the /health/ready
 * handler reads later. Routes in the /api/v1 group require the "Infrastructure" policy; the other
 * routes are mapped without it, and /api/v1/state-mount checks the bearer token itself.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using ZenriZa.HyperV.Agent;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;
using ZenriZa.HyperV.Agent.Security;
using ZenriZa.HyperV.Agent.Services;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Options;

// Anchoring on the executable's directory makes the JSON files and relative state roots resolve
// the same way whatever the current working directory is.
var contentRoot = AppContext.BaseDirectory;
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = contentRoot
});
var startupEndpoint = LoadStartupEndpoint(contentRoot);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(
    startupEndpoint.Loopback ? IPAddress.Loopback : IPAddress.Any,
    startupEndpoint.Port));
// The Windows service lifetime is attached only under the service control manager, so a console
// run keeps the default lifetime.
if (WindowsServiceHelpers.IsWindowsService())
{
    builder.Host.UseWindowsService();
}
// Later sources win: a key in appsettings.production.json overrides appsettings.json. Both files
// are added after the builder's default sources, so they also override environment variables and
// command-line arguments for the same keys. With reloadOnChange off, values stay fixed for the
// life of the process.
builder.Configuration.SetBasePath(contentRoot);
builder.Configuration.AddJsonFile("appsettings.json", optional: true, reloadOnChange: false);
builder.Configuration.AddJsonFile("appsettings.production.json", optional: true, reloadOnChange: false);

// The section is bound twice. The Configure call serves IOptions consumers, and the eager snapshot
// below drives startup-only decisions. A missing section falls back to AgentOptions defaults.
builder.Services.Configure<AgentOptions>(builder.Configuration.GetSection("Agent"));
var configured = builder.Configuration.GetSection("Agent").Get<AgentOptions>() ?? new AgentOptions();
var dataProtectionKeysRoot = ResolveServiceOwnedStateRoot(contentRoot, configured.DataProtectionKeysRoot, "DataProtection");
// The fixed application name and a file-system key ring let payloads protected in one run be
// unprotected after a restart, as long as the key directory survives.
builder.Services.AddDataProtection()
    .SetApplicationName("ZenriZa.HyperV.Agent")
    .PersistKeysToFileSystem(new DirectoryInfo(dataProtectionKeysRoot));
builder.Services.Configure<FormOptions>(builder.Configuration.GetSection("FormOptions"));
builder.Services.Configure<AzureStorageCatalogOptions>(
    builder.Configuration.GetSection("AzureStorageCatalog"));
builder.Services.AddHttpClient("zenriza-control-plane").ConfigureHttpClient(client =>
{
    // HttpClient rejects a zero or negative timeout, so a ControlPlaneTimeoutSeconds of 0 fails
    // when the named client is first created, not at startup.
    client.Timeout = TimeSpan.FromSeconds(configured.ControlPlaneTimeoutSeconds);
});
builder.Services.AddHttpClient("zenriza-azure-storage", client =>
{
    // This delegate runs on each client creation, so a relative, missing or non-HTTPS endpoint
    // throws on first use of the named client, not during startup.
    var endpoint = new Uri(configured.AzureStorageCatalog.Endpoint, UriKind.Absolute);
    if (!string.Equals(endpoint.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
    {
        throw new InvalidOperationException("AzureStorageCatalog.Endpoint must use HTTPS.");
    }

    client.Timeout = TimeSpan.FromSeconds(20);
}).ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
{
    PooledConnectionLifetime = TimeSpan.FromMinutes(10),
    ConnectTimeout = TimeSpan.FromSeconds(10),
    ResponseDrainTimeout = TimeSpan.FromSeconds(10)
});

// These singletons are shared between the hosted services below and the endpoint handlers, so each
// keeps its state for the whole process.
builder.Services.AddSingleton<AgentRepository>();
builder.Services.AddSingleton<AgentMetrics>();
builder.Services.AddSingleton<ProtectedPayloadStore>();
builder.Services.AddSingleton<ProvisioningQueue>();
builder.Services.AddSingleton<LifecycleReconciliationJournal>();
builder.Services.AddSingleton<LifecycleCallbackPublisher>();
builder.Services.AddSingleton<TaskCancellationCoordinator>();
builder.Services.AddSingleton<IProvisioningExecutor, PowerShellProvisioningExecutor>();
builder.Services.AddSingleton<IAzurePremiumPublishedStorageCatalog, AzurePremiumPublishedStorageCatalog>();
builder.Services.AddHostedService<ProvisioningHostedService>();
builder.Services.AddHostedService<LifecycleReconciliationHostedService>();
builder.Services.AddHostedService<SelfHealthReporter>();
// The factory resolves the existing singleton. Without it, AddHostedService would construct a
// second AgentMetrics separate from the one injected into endpoints.
builder.Services.AddHostedService<AgentMetrics>(provider => provider.GetRequiredService<AgentMetrics>());
// Optional monitors are chosen from the startup snapshot, so toggling them needs a restart.
if (configured.StorageCapacity.Enabled)
{
    builder.Services.AddHostedService<StorageCapacityMonitor>();
}
if (configured.DiskHealth.Enabled)
{
    builder.Services.AddHostedService<DiskHealthMonitorHostedService>();
}
builder.Services.AddProblemDetails();
builder.Services.AddAuthorization();

// The app is built before the checks because the schema migration below takes the built app.
var app = builder.Build();
var options = configured;
// Every configured storage location feeds the volume check below; each path is made absolute and
// stripped of trailing separators. An empty TemplatePaths or
// StorageProfiles list only narrows the set, because StateRoot and BackupRoot are always present.
var dataRoots = new[] { options.StateRoot, options.BackupRoot }
    .Concat(options.TemplatePaths)
    .Concat(options.StorageProfiles.SelectMany(profile => new[]
    {
        profile.InstanceRoot,
        profile.DataVhdRoot,
        profile.SystemVhdRoot
    }))
    .Select(path => Path.GetFullPath(path)
        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
if (!OperatingSystem.IsWindows())
{
    Preflight(false, "This service must run on Windows Server.");
}
if (!HyperVPreconditions.HasAdministrativeToken())
{
    Preflight(false, "The Agent is not running with an administrative token.");
}
if (!HyperVPreconditions.IsVirtualizationFirmwareEnabled())
{
    Preflight(false, "CPU virtualization firmware support is not enabled.");
}
if (!HyperVPreconditions.AreHypervisorServicesRegistered())
{
    Preflight(false, "Required Hyper-V components or services are not installed.");
}
if (!HyperVPreconditions.HasSufficientSystemMemory())
{
    Preflight(false, "The host does not expose at least two GiB of ordinary RAM to Windows.");
}
// Every root's volume is inspected. Any failure while inspecting one, such as a missing drive or
// denied access, is handled the same way as a wrong volume type and passes the exception message
// to Preflight.
try
{
    // dataRoots is a deferred query, so Path.GetFullPath runs here. An invalid or null path
    // therefore throws inside this try and reaches the catch.
    foreach (var dataRoot in dataRoots)
    {
        var fileSystem = HostFileSystem.InspectPath(dataRoot);
        // Both the drive type and the file-system name must match. For example, a mapped network
        // share (DriveType.Network) or a fixed FAT32 drive fails. The name comparison is exact:
        // only "NTFS" or "REFS" pass.
        if (fileSystem.DriveType != DriveType.Fixed || fileSystem.FileSystemType is not ("NTFS" or "REFS"))
        {
            Preflight(false, "Agent state and backup roots must be on a local fixed data volume formatted as NTFS or ReFS.");
        }
    }
}
catch (Exception exception)
{
    Preflight(false, exception.Message);
}
// These stay at their defaults unless the try block below changes them. The readiness endpoint
// captures both variables and sees their final values.
var preflightReady = true;
var preflightMessage = string.Empty;
try
{
    var summary = await AgentRepository.OpenAndVerifyAsync(options.DatabasePath);
    // The node contract is loaded before the migration because ApplyAsync takes it. It is loaded
    // again afterwards, so the binding check runs against the post-migration contract.
    var localNodeOptions = LocalNodeContract.LoadAndVerify(options);
    await SchemaV27SourceMigration.ApplyAsync(app, options, localNodeOptions);
    localNodeOptions = LocalNodeContract.LoadAndVerify(options);
    LocalNodeContract.VerifyDatabaseBinding(summary, localNodeOptions);
    var markerState = options.IsValidMaintenanceMarkerState();
    var markerStateText = markerState ? " (valid)" : " (invalid; refusing execution)";
    // Maintenance mode is reported as enabled only when the marker state is valid and the marker
    // file exists.
    Console.WriteLine($"ZenriZa.HyperV.Agent database ready: schema {summary.Version}, {summary.VmCount} VMs, {summary.TaskCount} tasks, maintenance mode {(markerState && File.Exists(options.MaintenanceMarkerPath) ? "enabled" : "disabled")}{markerStateText}.");
    // Execution permission is derived from the marker state. An invalid marker makes
    // preflightReady false even though the database opened.
    preflightReady = App.DependencyPreflight.ExecutionAllowed(markerState);
    if (!markerState)
    {
        // MissingMarkerFile gets the first wording; every other invalid state gets the second. The
        // leading space lets the text append to the sentence built at the failure check.
        preflightMessage = options.MaintenanceMarkerState == MaintenanceMarkerState.MissingMarkerFile
            ? " Marker contract: the setting is enabled but the marker file is absent."
            : " Marker contract: the ordinary marker file exists while the setting is disabled.";
    }
    // The backup runs inside the same try, so a backup failure marks preflight not ready, just as
    // a verification failure does.
    if (options.DatabaseBackupsBeforeStartupEnabled)
    {
        await AgentRepository.BackupBeforeStartupAsync(options.DatabasePath, options);
    }
}
catch (Exception exception)
{
    // Any exception from opening, migrating, binding or backing up ends up here. Its message is
    // kept for both the startup failure and the readiness response.
    preflightReady = false;
    preflightMessage = " " + exception.Message;
}
if (!preflightReady)
{
    Preflight(false, $"The Agent database or maintenance marker is unavailable.{preflightMessage}");
}
// IsFaulted is checked right away. A task that is still running passes this test, and GetResult
// then blocks until it finishes and rethrows a later fault directly.
var notOlderReady = LocalNodeContract.Repository!.EnsureTaskSourcesNotOlderAsync();
if (notOlderReady.IsFaulted)
{
    Preflight(false, "The local node task source-identity contract is unavailable.");
}
notOlderReady.GetAwaiter().GetResult();
// Template paths and storage roots are checked separately, so the failure message names which set
// was unusable.
if (!HyperVPreconditions.CanCreateVmStorageDirectories(options.TemplatePaths))
{
    Preflight(false, "Required platform template storage is unavailable on this data volume.");
}
if (!HyperVPreconditions.CanCreateVmStorageDirectories(options.StorageRoots))
{
    Preflight(false, "Required Hyper-V VM storage roots are unavailable, unsafe, or on a non-local volume.");
}
// All returns true for an empty list, so no executable requirement is configured when
// RequiredExecutablePaths is empty.
if (!options.RequiredExecutablePaths.All(File.Exists))
{
    Preflight(false, "A required platform executable is missing.");
}
// When the startup record asks for it, a fixed marker file is written into the governed agent
// root.
if (startupEndpoint.LogicalListenerProofRefresh)
{
    File.WriteAllText(Path.Combine(LocalNodeContract.GovernedAgentRoot, "logical-listener-proof.refresh"), "logical-listener-proof-refresh-v1");
}
Console.WriteLine(
    $"ZenriZa.HyperV.Agent listening on {(startupEndpoint.Loopback ? "0.0.0.0 (loopback peer)" : "*")}:{startupEndpoint.Port} (management {(startupEndpoint.Loopback ? "loopback" : "LAN")} role); system data {options.StateRoot}; user backups {options.BackupRoot}.");

// Only X-Forwarded-Proto is applied, so Request.Scheme can follow a proxy while RemoteIpAddress
// stays the direct peer. With the library defaults, forwarded headers are honored only from
// loopback proxies.
app.UseForwardedHeaders(new ForwardedHeadersOptions
{
    ForwardedHeaders = ForwardedHeaders.XForwardedProto
});
// Unhandled exceptions produce a fixed JSON 500 body, and the exception text is never written to
// the client.
app.UseExceptionHandler(exception => exception.Run(async context =>
{
    context.Response.StatusCode = StatusCodes.Status500InternalServerError;
    context.Response.ContentType = "application/json";
    await context.Response.WriteAsync(System.Text.Json.JsonSerializer.Serialize(
        ApiError("AGENT_INTERNAL_ERROR", "ZenriZa Host Agent could not complete the request.", false)));
}));
app.Use(async (context, next) =>
{
    // The headers are set before next runs, so they are in place before any downstream component
    // starts writing the response.
    context.Response.Headers.XContentTypeOptions = "nosniff";
    context.Response.Headers.XFrameOptions = "DENY";
    context.Response.Headers.CacheControl = "no-store";
    await next();
});
app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });
app.UseAuthentication();
app.UseAuthorization();
// This middleware sits inside the exception handler. It logs the failure under a request scope and
// then rethrows, so the handler above still writes the JSON 500.
app.Use(async (context, next) =>
{
    var properties = new Dictionary<string, object?>
    {
        ["CorrelationId"] = context.TraceIdentifier,
        ["HttpMethod"] = context.Request.Method,
        ["Path"] = context.Request.Path.Value,
        ["QueryString"] = RequestDiagnostics.RedactQuery(context.Request.QueryString.Value),
        ["ClientIp"] = RequestDiagnostics.ClientAddress(context),
        ["UserAgent"] = context.Request.Headers.UserAgent.ToString(),
        ["ControlPlanePeerIp"] = context.Connection.RemoteIpAddress?.ToString()
    };
    var logger = context.RequestServices
        .GetRequiredService<ILoggerFactory>()
        .CreateLogger("ZenriZa.HyperV.Agent.RequestDiagnostics");
    using var scope = logger.BeginScope(properties);
    try
    {
        await next();
    }
    catch (Exception exception)
    {
        // The status code can only change before headers are sent. Once the response has started,
        // the logged code is the one already sent.
        if (!context.Response.HasStarted)
        {
            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
        }
        logger.LogError(exception,
            "Control-plane request failed. Method={HttpMethod}; Path={RequestPath}; QueryString={RequestQuery}; StatusCode={StatusCode}; ClientIp={ClientIp}; ControlPlanePeerIp={ControlPlanePeerIp}; UserAgent={UserAgent}; CorrelationId={CorrelationId}",
            properties["HttpMethod"],
            properties["Path"],
            properties["QueryString"],
            context.Response.HasStarted ? context.Response.StatusCode : StatusCodes.Status500InternalServerError,
            properties["ClientIp"],
            properties["ControlPlanePeerIp"],
            properties["UserAgent"],
            properties["CorrelationId"]);
        throw;
    }
});

// The token is resolved only after the pipeline is set up. A blank value throws an unhandled
// exception from the top-level code, which ends the process before RunAsync.
var bootstrapToken = ResolveApiToken(contentRoot, options);
if (string.IsNullOrWhiteSpace(bootstrapToken))
{
    throw new InvalidOperationException("Agent API token is not configured.");
}
// Cost-center authentication is stored in a static property on OperationsAuthentication and set
// once during startup.
OperationsAuthentication.CostCenter = BuildCostCenterAuthentication(contentRoot, options);

app.MapGet("/health/live", () => App.PublicDiagnosticProjection.Liveness(bootstrapToken));
// Readiness first reuses the preflight verdict. It then re-verifies the database on each call and
// runs the full state-mount publication path only when a .host file sits in the mount source
// directory.
app.MapGet("/health/ready", async (AgentRepository repo, AgentMetrics metrics, CancellationToken cancellationToken) =>
{
    try
    {
        // A failed startup preflight keeps this endpoint at 503 for the life of the process,
        // because preflightReady is never set again after startup.
        if (!preflightReady)
        {
            return Results.Json(ApiError("MAINTENANCE_MARKER_INVALID", $"Agent maintenance marker contract is invalid or untrusted.{preflightMessage}", true), statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        var summary = await repo.VerifyAsync(cancellationToken);
        var store = new OrdinaryFileStore(options.GovernedFileRoot);
        var mountPoint = Path.Combine(store.Root, options.StateMount.SourceDirectoryRelativePath);
        if (File.Exists(Path.Combine(mountPoint, ".host")))
        {
            AuthenticatedControlPlaneTransport.ValidateServingBoundSecurityInvariants(options);
            await StateMountPublicationService.PublishAsync(
                options,
                ControlPlanePeerBoundRequestAuthenticator.TrustedPublicKey,
                new OrdinaryFileStore(options.GovernedFileRoot),
                new AtomicFileLock(Path.Combine(LocalNodeContract.GovernedAgentRoot, "state-mount-publication.lock")),
                cancellationToken);
            var probe = new VirtioSerialStateMountProbe();
            // The wait uses the configured timeout and poll interval, and its readiness result
            // supplies the revision, serial number and metadata hash reported below.
            var readiness = await StateMountActivationRuntime.WaitForPublishedMountAsync(
                options.StateMount,
                TimeSpan.FromSeconds(options.StateMount.ReadinessTimeoutSeconds),
                options.StateMount.ReadinessPollIntervalSeconds,
                probe,
                cancellationToken);
            var status = await StateMountPublicationService.SyncAndVerifyAsync(
                options, mountPoint, probe, cancellationToken);
            // Both the publication match and the peer-state trust must hold. Either one failing
            // returns 503 with the publication's own code.
            if (!status.PublicationMatches || !status.PeerStateTrustedCurrent)
            {
                return Results.Json(ApiError(
                    status.PublicationCode,
                    "Platform state-mount peer-state evidence is unavailable.",
                    true), statusCode: StatusCodes.Status503ServiceUnavailable);
            }
            return Results.Ok(new
            {
                status = "ready",
                database = summary.Version,
                stateMountPublication = status,
                stateMount = new
                {
                    mountPath = options.StateMount.MountPoint,
                    stableButSimilarDiskReadOnly = options.StateMount.StableButSimilarDiskReadOnly,
                    state = "published-and-b-stage-proven",
                    stateRevision = readiness.MetadataRevisionSha256,
                    volumeSerialNumber = readiness.VolumeSerialNumber,
                    metadataSha256 = readiness.MetadataSha256
                }
            });
        }
        return Results.Ok(new
        {
            status = "ready",
            database = summary.Version
        });
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
    {
        return Results.Json(ApiError(exception.Message)
            with { RequestId = AgentMetrics.Redact(exception.Message) }, statusCode: StatusCodes.Status503ServiceUnavailable);
    }
});
app.MapGet("/api/v1/capacity", async (HttpContext context,
    AgentRepository repo,
    FinanceIngressGate finance,
    AgentMetrics metrics,
    CancellationToken cancellationToken) => await App.BootstrapReadProjection.CapacityAsync(
        context, repo, finance, options, metrics, cancellationToken));
app.MapGet("/api/v1/health", async (HttpContext context, AgentRepository repo, IProvisioningExecutor executor, AgentMetrics metrics, CancellationToken cancellationToken) => await App.BootstrapReadProjection.HealthAsync(context, repo, executor, metrics, cancellationToken));
app.MapGet("/api/v1/node", async (HttpContext context,
    AgentRepository repo,
    FinanceIngressGate finance,
    AgentMetrics metrics,
    CancellationToken cancellationToken) => await App.BootstrapReadProjection.NodeAsync(
        context, repo, finance, options, metrics, cancellationToken));
app.MapGet("/api/v1/platform-alerts", async (HttpContext context, AgentRepository repo, IProvisioningExecutor executor, CancellationToken cancellationToken) =>
    await App.PublicDiagnosticProjection.PlatformAlertsAsync(context, repo, executor, cancellationToken));
app.MapGet("/api/v1/state-mount", async (
    HttpContext context,
    AgentRepository repo) =>
{
    var requestId = context.TraceIdentifier;
    // Either the master token or a current stored credential is accepted, and the stored
    // credential is checked only when the master comparison fails. These reads use
    // CancellationToken.None, so a client disconnect does not cancel them.
    if (!options.IsMasterToken(bootstrapToken, context.Request.Headers.Authorization.ToString())
        && !await repo.IsCurrentAuthorizedCredentialAsync(context.Request.Headers.Authorization.ToString(), CancellationToken.None))
    {
        return Results.Json(ApiError("UNAUTHORIZED", "A valid infrastructure bearer token is required.", false) with
        {
            RequestId = requestId
        }, statusCode: StatusCodes.Status401Unauthorized);
    }
    // Authentication alone is not enough: the status document policy also checks the Authorization
    // header against the dispatch mediation hash header and answers 403 with its own code when it
    // rejects the request.
    if (!StatusDocumentPolicy.TryAccept(
        context.Request.Headers.Authorization.ToString(),
        context.Request.Headers[DispatchMediationHash.HeaderName].ToString(),
        out var statusRejection))
    {
        return Results.Json(new
        {
            code = statusRejection.Code,
            message = statusRejection.Message,
            retryable = statusRejection.Retryable,
            requestId
        }, statusCode: StatusCodes.Status403Forbidden);
    }
    try
    {
        AuthenticatedControlPlaneTransport.ValidateServingBoundSecurityInvariants(options);
        var status = await repo.StateMountStatusAsync(options, CancellationToken.None);
        // Extra publication and completion proof runs only when the serving authority is the
        // published state mount and the .host file exists. Otherwise the stored status is returned
        // as is.
        if (status.ServingAuthority == "ago-published-state-mount")
        {
            var mountPoint = Path.Combine(options.GovernedFileRoot, options.StateMount.SourceDirectoryRelativePath);
            if (File.Exists(Path.Combine(mountPoint, ".host")))
            {
                var store = new OrdinaryFileStore(options.GovernedFileRoot);
                // Unlike the status read above, this sync follows RequestAborted and stops if the
                // client disconnects.
                var publicationStatus = await StateMountPublicationService.SyncAndVerifyAsync(
                    options,
                    mountPoint,
                    new VirtioSerialStateMountProbe(),
                    context.RequestAborted);
                if (!publicationStatus.PublicationMatches || !publicationStatus.PeerStateTrustedCurrent)
                {
                    return Results.Json(new
                    {
                        code = publicationStatus.PublicationCode,
                        message = "The authority's published peer-authenticated state-stage map is unavailable, stale, or unsigned.",
                        retryable = false,
                        requestId
                    }, statusCode: StatusCodes.Status503ServiceUnavailable);
                }
                var proof = await StateMountActivationRuntime.VerifyCurrentPublicationCompletionAsync(
                    options.StateMount,
                    new VirtioSerialStateMountProbe(),
                    context.RequestAborted);
                // The completion proof must also match. The 503 message lists the expected and
                // live volume serial, mount roots and whole-VHDX hash data so an operator can see
                // which part diverged.
                if (!proof.Matches)
                {
                    return Results.Json(new
                    {
                        code = "PUBLISHED_STATE_MOUNT_PRECONDITION_FAILED",
                        message = proof.Message + $" Expected {StateMountLimit.EncodeUInt64(proof.ExpectedVolumeSerialNumber!.Value)} at {proof.CheckedPath} / {proof.ExpectedMountRoot}; live {(proof.LiveVolumeSerialNumber is null ? "unavailable" : StateMountLimit.EncodeUInt64(proof.LiveVolumeSerialNumber.Value))} at {proof.LiveMountRoot ?? "unavailable"} / {proof.LiveMountPoint ?? "unavailable"}; stable mount readable {proof.StableMountReadable}; whole-VHDX SHA-256 {proof.WholeVhdSha256 ?? "unavailable"}; whole-VHDX stable {proof.WholeVhdStable}; expected whole-VHDX SHA-256 {proof.ExpectedWholeVhdSha256 ?? "unavailable"}; whole-VHDX range {proof.WholeVhdRangeOk}.",
                        retryable = false,
                        requestId
                    }, statusCode: StatusCodes.Status503ServiceUnavailable);
                }
            }
        }
        // The status record is copied with the request's trace identifier, which lets a caller tie
        // the response to the server logs.
        return Results.Ok(status with { RequestId = requestId });
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
    {
        return Results.Json(new
        {
            code = "STATE_MOUNT_PRECONDITION_FAILED",
            message = exception.Message,
            retryable = true,
            requestId
        }, statusCode: StatusCodes.Status503ServiceUnavailable);
    }
});
app.MapGet("/api/v1/handshake", async (HttpContext context,
    AgentRepository repo,
    FinanceIngressGate finance,
    IProvisioningExecutor executor,
    AgentMetrics metrics,
    CancellationToken cancellationToken) =>
    await App.BootstrapReadProjection.HandshakeAsync(
        context, repo, finance, executor, options, metrics, cancellationToken));
app.MapGet("/api/v1/capabilities", (HttpContext context) => App.BootstrapReadProjection.Capabilities(context, options));
app.MapGet("/metrics", (HttpContext context) => App.BootstrapReadProjection.Metrics(context, bootstrapToken));

// Every route mapped on this group inherits the Infrastructure authorization requirement.
var api = app.MapGroup("/api/v1").RequireAuthorization("Infrastructure");
var provisioningListeners = new ConcurrentDictionary<Guid, LifecycleCallbackPublisher.LifecycleReceiverStatus>();

api.MapGet("/state-mount/admission-proof", async (
    HttpContext context,
    AgentRepository repo,
    CancellationToken cancellationToken) => await App.ServiceObserveCommand.StateMountAdmissionProofAsync(
        context, options, repo, cancellationToken));

api.MapPost("/state-mount/publication/republish", async (
    HttpContext context,
    AgentRepository repo,
    CancellationToken cancellationToken) => await App.ServiceObserveCommand.StateMountRepublicationAsync(
        context, options, repo, cancellationToken));

api.MapGet("/vms/{vmRef}", async (string vmRef, AgentRepository repo, CancellationToken cancellationToken) => await App.ServiceObserveCommand.VmStatusAsync(
    vmRef, repo, cancellationToken));










// RunAsync keeps the host serving requests and running the hosted services until shutdown is
// requested.
await app.RunAsync();

public partial class Program
{
}
