/*
 * Runs a Hyper-V host agent as a Windows service that serves an HTTP API. It first turns off
 * Windows error dialogs and takes a machine-wide single-instance mutex. It then binds and
 * validates the "Agent" configuration, registers singleton services and background workers, and
 * prepares directories, file logging and data protection. Before mapping routes it runs repository
 * and storage reconciliation. Read routes resolve the VM through AgentRepository and turn failures
 * into JSON errors, while most mutating routes either queue work through management-task helpers
 * or, for creation, store a protected payload and queue a provisioning task.
 */
using ZenriZa.HyperV.Agent;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;
using ZenriZa.HyperV.Agent.Security;
using ZenriZa.HyperV.Agent.Services;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Options;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Security.Cryptography.X509Certificates;

// Moved here from ZenriZa.Hyperv.Agent.cs (an earlier start, out of the build).
internal static class ZenriZaProcessErrorMode
{
    /// <summary>
    /// These are the standard Win32 SetErrorMode flags: no critical-error dialog, no
    /// general-protection-fault dialog, and no dialog when a file cannot be opened.
    /// </summary>
    private const uint SemFailCriticalErrors = 0x0001;
    private const uint SemNoGpFaultErrorBox = 0x0002;
    private const uint SemNoOpenFileErrorBox = 0x8000;

    /// <summary>
    /// The return value of SetErrorMode is the previous mode, and Apply ignores it.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern uint SetErrorMode(uint mode);

    /// <summary>
    /// With these flags set, failures come back to the caller as errors instead of raising system
    /// dialogs, which a service process has no user to dismiss. Main calls this before anything
    /// else.
    /// </summary>
    public static void Apply()
    {
        // Platform invoke binds on first call, so this guard is enough to keep kernel32.dll from
        // ever being loaded on non-Windows hosts.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // The OR gives 0x8003, and it replaces the whole process error mode rather than adding to
        // the existing flags.
        SetErrorMode(SemFailCriticalErrors | SemNoGpFaultErrorBox | SemNoOpenFileErrorBox);
    }
}

/// <summary>
/// Main uses this only when BindUrl is https. It turns the configured thumbprint into a certificate
/// that Kestrel can serve.
/// </summary>
internal static class CertificateLocator
{
    /// <summary>
    /// Spaces are stripped and the result is upper-cased, so "ab cd 12" becomes "ABCD12". A null or
    /// all-space thumbprint becomes empty and throws before the store is opened.
    /// </summary>
    public static X509Certificate2 FindLocalMachineCertificate(string thumbprint)
    {
        var normalized = (thumbprint ?? string.Empty).Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        if (normalized.Length == 0)
        {
            throw new InvalidOperationException("TlsCertificateThumbprint is required for HTTPS.");
        }

        // The LocalMachine/My store is opened with OpenExistingOnly, so the store is never
        // created. With no write flag it is opened read-only, and the using disposes it when the
        // method returns.
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.OpenExistingOnly);
        // validOnly: false lets expired or untrusted certificates match too, so chain validity is
        // not checked here. Only presence and the private key are.
        var matches = store.Certificates.Find(X509FindType.FindByThumbprint, normalized, validOnly: false);
        // If several entries match, the first is taken. A missing match or a certificate with no
        // private key throws, because Kestrel needs the key for the TLS handshake.
        var certificate = matches.OfType<X509Certificate2>().FirstOrDefault();
        if (certificate is null || !certificate.HasPrivateKey)
        {
            throw new InvalidOperationException("The configured LocalMachine/My TLS certificate was not found or has no private key.");
        }

        return certificate;
    }
}

public partial class Program
{
    /// <summary>
    /// Startup order matters here. Error mode, then the mutex, then configuration and validation,
    /// then directories, then service registration, build and reconciliation, then middleware and
    /// routes, and finally RunAsync.
    /// </summary>
    private static async Task Main(string[] args)
    {
        ZenriZaProcessErrorMode.Apply();
        // The "Global\" prefix puts the mutex in the machine-wide namespace, so a copy started in
        // another session or under another account still collides with the running service.
        Mutex singleInstance;
        try
        {
            // initiallyOwned is false, so creating or opening the mutex takes no ownership.
            // WaitOne below is what claims it.
            singleInstance = new Mutex(initiallyOwned: false, "Global\\ZenriZa.HyperV.Agent.SingleInstance");
        }
        catch (UnauthorizedAccessException)
        {
            // Opening fails with UnauthorizedAccessException when the existing mutex belongs to
            // another account whose access rules deny this process. That is treated the same as a
            // running instance.
            Console.Error.WriteLine("ZenriZa Hyper-V Agent single-instance mutex is owned by another process; this duplicate instance will exit before task recovery.");
            return;
        }
        // A zero timeout makes this a non-blocking check. A second process fails at once and exits
        // without waiting for the first to stop.
        if (!singleInstance.WaitOne(TimeSpan.Zero))
        {
            // The handle is disposed only on the losing path. The winning process keeps its handle
            // for the life of Main.
            singleInstance.Dispose();
            Console.Error.WriteLine("ZenriZa Hyper-V Agent is already running; this duplicate instance will exit before task recovery.");
            return;
        }
        var builder = WebApplication.CreateBuilder(args);
        // Registering TimeProvider.System as a singleton lets services take the clock by
        // injection, which allows a different provider in tests.
        builder.Services.AddSingleton(TimeProvider.System);
        builder.Services.AddSingleton<ApiRequestGate>();
        // UseWindowsService ties the host lifetime to the Service Control Manager when run as a
        // service. It has no effect when started from a console.
        builder.Host.UseWindowsService();
        // Get returns null when the "Agent" section is absent. That case throws here, before
        // anything listens.
        var startupOptions = builder.Configuration.GetSection("Agent").Get<AgentOptions>()
            ?? throw new InvalidOperationException("Agent configuration is missing.");
        // Validating the startup copy makes bad configuration stop the process at launch. The bind
        // URL, certificate, directories and key ring below are all read from this copy.
        startupOptions.Validate();
        // This binds the same "Agent" section a second time for IOptions<AgentOptions>, which
        // endpoints read per request. The startup copy above is not what handlers see, so both
        // must keep reading the same section, and both are validated: Validate() also resolves
        // ApiSecretProtected and derives BackupRoot and ManagementScriptPath.
        builder.Services.Configure<AgentOptions>(options =>
        {
            builder.Configuration.GetSection("Agent").Bind(options);
            // This delegate runs when IOptions<AgentOptions>.Value is first built. A validation
            // failure on this path surfaces during the first request that reads options, not at
            // startup.
            options.Validate();
        });
        if (Uri.TryCreate(startupOptions.BindUrl, UriKind.Absolute, out var bindUri) && bindUri.Scheme == "https")
        {
            // The lookup runs once at startup, so replacing the certificate in the store takes
            // effect only after a restart.
            var certificate = CertificateLocator.FindLocalMachineCertificate(startupOptions.TlsCertificateThumbprint);
            // ConfigureHttpsDefaults applies this certificate to every HTTPS endpoint Kestrel
            // creates, including the one from UseUrls.
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        }
        builder.WebHost.UseUrls(startupOptions.BindUrl);
        // This reads the raw configuration key, not startupOptions, and falls back to the default
        // when the key is absent. A value of 1073741824 sets both limits below to 1 GiB.
        var maximumUploadBytes = builder.Configuration.GetValue<long?>("Agent:MaximumMigrationPackageBytes") ?? AgentOptions.DefaultMaximumMigrationPackageBytes;
        // The multipart limit and the Kestrel limit get the same value, so a form upload is not
        // cut short by one limit while the other would allow it.
        builder.Services.Configure<FormOptions>(options => options.MultipartBodyLengthLimit = maximumUploadBytes);
        // MaxRequestBodySize is server-wide, so this ceiling applies to every request body, not
        // only migration uploads.
        builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = maximumUploadBytes);
        // CreateDirectory does nothing if the directory already exists. These calls run after
        // Validate because BackupRoot is derived there.
        Directory.CreateDirectory(startupOptions.PayloadRoot);
        Directory.CreateDirectory(startupOptions.DataProtectionKeyRoot);
        Directory.CreateDirectory(startupOptions.StateRoot);
        Directory.CreateDirectory(startupOptions.LogRoot);
        Directory.CreateDirectory(startupOptions.BackupRoot);
        // The file logger writes under LogRoot, which exists because of the CreateDirectory call
        // above.
        builder.Logging.AddProvider(new SafeFileLoggerProvider(startupOptions.LogRoot));
        // Keys persist to disk so protected payloads stay readable across restarts. The
        // application name isolates this key ring, and changing it makes existing protected data
        // unreadable. protectToLocalMachine scopes the DPAPI wrapping to the machine rather than
        // the service account, so a change of service account still opens the keys.
        // DPAPI exists only on Windows, so elsewhere the key ring stays unwrapped in its directory,
        // the same way ZenriZaProcessErrorMode guards its Windows call.
        var dataProtection = builder.Services.AddDataProtection()
            .SetApplicationName("ZenriZa.HyperV.Agent")
            .PersistKeysToFileSystem(new DirectoryInfo(startupOptions.DataProtectionKeyRoot));
        if (OperatingSystem.IsWindows())
            dataProtection.ProtectKeysWithDpapi(protectToLocalMachine: true);
        // Every service below is a singleton. Request handlers and hosted workers share one
        // instance per process, so any state these services hold is shared across concurrent
        // requests.
        builder.Services.AddSingleton<AgentRepository>();
        builder.Services.AddSingleton<ProtectedPayloadStore>();
        builder.Services.AddSingleton<ProvisioningQueue>();
        builder.Services.AddSingleton<PowerShellProvisioner>();
        builder.Services.AddSingleton<PowerShellManagementExecutor>();
        builder.Services.AddSingleton<LinuxSshAccessVerifier>();
        builder.Services.AddSingleton<LinuxPasswordChangeExecutor>();
        builder.Services.AddSingleton<LinuxRemoteAccessUpdateExecutor>();
        builder.Services.AddSingleton<LinuxAccessRepairExecutor>();
        builder.Services.AddSingleton<IpExpansionExecutor>();
        builder.Services.AddSingleton<HostInventoryService>();
        builder.Services.AddSingleton<HostMetricsService>();
        builder.Services.AddSingleton<VmMetricsHistoryService>();
        builder.Services.AddSingleton<StorageCapacityService>();
        builder.Services.AddSingleton<DiskExpansionService>();
        builder.Services.AddSingleton<VmOperationsQueryService>();
        builder.Services.AddSingleton<LiveMigrationPrecheckService>();
        builder.Services.AddSingleton<OfflineMigrationReceiveService>();
        builder.Services.AddSingleton<OfflineMigrationExecutor>();
        builder.Services.AddSingleton<BandwidthControlService>();
        builder.Services.AddSingleton<SecurityPolicyService>();
        builder.Services.AddSingleton<NetworkLockService>();
        builder.Services.AddSingleton<FailedTaskCleanupService>();
        builder.Services.AddSingleton<ConsoleSessionService>();
        // Consumers of IConsoleVmStateProbe get the Hyper-V-backed implementation.
        builder.Services.AddSingleton<IConsoleVmStateProbe, HyperVConsoleVmStateProbe>();
        builder.Services.AddSingleton<LicenseStatusService>();
        // ProvisioningWorker and NetworkLockReconciliationService are hosted by type, so each gets
        // its own instance owned by the host.
        builder.Services.AddHostedService<ProvisioningWorker>();
        // These three factory registrations resolve the existing singleton. The hosted service
        // that runs in the background is then the same object that handlers inject.
        // AddHostedService<T> would build a second, separate instance.
        builder.Services.AddHostedService(services => services.GetRequiredService<ConsoleSessionService>());
        builder.Services.AddHostedService(services => services.GetRequiredService<LicenseStatusService>());
        builder.Services.AddHostedService(services => services.GetRequiredService<VmMetricsHistoryService>());
        builder.Services.AddHostedService<NetworkLockReconciliationService>();
        // This adds the source-generated ZenriZaJsonContext to the resolvers the minimal-API
        // serializer consults for request and response bodies.
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.TypeInfoResolverChain.Add(ZenriZaJsonContext.Default));

        var app = builder.Build();
        // The repository is initialized before any route exists, so no request can reach it
        // uninitialized.
        await app.Services.GetRequiredService<AgentRepository>().InitializeAsync();
        // These awaits finish before RunAsync starts the hosted services. Storage reconciliation
        // therefore runs before ProvisioningWorker can pick up tasks. CancellationToken.None means
        // startup cannot cancel it.
        await app.Services.GetRequiredService<StorageCapacityService>().ReconcileCommittedAllocationsAsync(CancellationToken.None);
        // This uses the startup copy of the options, not IOptions, and is awaited before any
        // middleware is added.
        await InstallRestoreCleanupBridgeAsync(startupOptions);
        // Middleware runs in the order it is added: ApiProtectionMiddleware first, then WebSocket
        // upgrade handling, then HMAC authentication. Each sees every request before endpoint
        // routing runs.
        app.UseMiddleware<ApiProtectionMiddleware>();
        // Keep-alive frames go out every 20 seconds on open WebSockets, such as the console signal
        // channel.
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });
        app.UseMiddleware<HmacAuthenticationMiddleware>();
        app.MapGet("/health", (LicenseStatusService licenses) => Results.Ok(ApiResponse.Ok(licenses.GetStatus())));
        // The viewer handler gets the startup options captured here, not per-request IOptions.
        // Both paths below serve the same handler.
        IResult ConsoleViewer(HttpContext http) => ConsoleSessionService.Viewer(http, startupOptions);
        app.MapGet("/console-viewer", ConsoleViewer);
        app.MapGet("/zenriza-console/console-viewer", ConsoleViewer);
        // The host, metrics and capability reads wrap their result in the ApiResponse.Ok envelope.
        // Several VM routes further down return the bare object instead.
        app.MapGet("/api/v1/host", async (HostInventoryService inventory, CancellationToken ct) =>
            Results.Ok(ApiResponse.Ok(await inventory.GetAsync(ct))));
        app.MapGet("/api/v1/host/metrics", async (HostMetricsService metrics, CancellationToken ct) =>
            Results.Ok(ApiResponse.Ok(await metrics.GetAsync(ct))));
        app.MapGet("/api/v1/metrics/capabilities", (VmMetricsHistoryService history) =>
            Results.Ok(ApiResponse.Ok(history.GetCapabilities())));
        app.MapGet("/api/v1/storage/profiles", HandleSystemStorageCapacityAsync);
        app.MapGet("/api/v1/license/status", HandleLicenseStatus);
        app.MapPost("/api/v1/license/deactivate", HandleDeactivateLicenseAsync);
        app.MapGet("/api/v1/templates", HandleListTemplates);
        app.MapGet("/api/v1/templates/diagnostics", HandleGetTemplateDiagnostics);
        app.MapPost("/api/v1/templates/refresh", HandleTriggerTemplateDiscovery);
        app.MapGet("/api/v1/bandwidth/capabilities", HandleGetBandwidthCapabilities);
        app.MapGet("/api/v1/security-groups/capabilities", HandleGetSecurityPolicyCapabilitiesAsync);
        app.MapGet("/api/v1/network-lock/capabilities", () =>
            Results.Ok(ApiResponse.Ok(NetworkLockService.Capabilities())));
        app.MapGet("/api/v1/console/capabilities", HandleGetConsoleCapabilities);
        app.MapGet("/api/v1/migration/capabilities", HandleGetMigrationCapabilitiesAsync);
        app.MapPost("/api/v1/migration-receive-sessions", HandleCreateMigrationReceiveSessionAsync);
        // {sessionId} has no GUID constraint on the migration routes, so any string reaches these
        // handlers. The console-session routes use :guid, and a malformed id there gets a routing
        // 404.
        app.MapGet("/api/v1/migration-receive-sessions/{sessionId}", HandleGetMigrationReceiveSessionAsync);
        app.MapPut("/api/v1/migration-receive-sessions/{sessionId}/manifest", HandlePutMigrationManifestAsync);
        app.MapGet("/api/v1/migration-receive-sessions/{sessionId}/files/{fileId}", HandleGetMigrationFileStatusAsync);
        app.MapPut("/api/v1/migration-receive-sessions/{sessionId}/files/{fileId}", HandlePutMigrationChunkAsync);
        app.MapPost("/api/v1/migration-receive-sessions/{sessionId}/commit", HandleCommitMigrationSessionAsync);
        app.MapPost("/api/v1/migration-receive-sessions/{sessionId}/activate", HandleActivateMigrationSessionAsync);
        app.MapDelete("/api/v1/migration-receive-sessions/{sessionId}", HandleAbortMigrationSessionAsync);
        app.MapPost("/api/v1/vms/{vmRef}/migration/precheck", HandleMigrationPrecheckAsync);
        app.MapPost("/api/v1/vms/{vmRef}/migration", HandleExecuteMigrationAsync);
        app.MapPost("/api/v1/vms/{vmRef}/console-sessions", HandleCreateConsoleSessionAsync);
        app.MapGet("/api/v1/console-sessions/{sessionId:guid}", HandleGetConsoleSessionAsync);
        app.MapDelete("/api/v1/console-sessions/{sessionId:guid}", HandleCloseConsoleSessionAsync);
        // CONNECT is accepted alongside GET because WebSockets over HTTP/2 open with an extended
        // CONNECT request, while HTTP/1.1 upgrades use GET.
        app.MapMethods("/api/v1/console-sessions/{sessionId:guid}/signal", ["GET", "CONNECT"], HandleConsoleSignalAsync);
        app.MapGet("/api/v1/tasks/{taskId:guid}", HandleGetTaskAsync);
        app.MapPost("/api/v1/tasks/{taskId:guid}/cleanup", HandleCleanupFailedTaskAsync);
        // This list returns a plain object with no ApiResponse envelope, and nextCursor is always
        // null.
        app.MapGet("/api/v1/vms", async Task<IResult> (AgentRepository repo, HttpContext context, CancellationToken cancellationToken) =>
        {
            // A missing, non-numeric, zero, negative or over-500 limit becomes 100. For example,
            // limit=600 yields 100, not 500.
            if (!int.TryParse(context.Request.Query["limit"], out var limit) || limit <= 0 || limit > 500)
            {
                limit = 100;
            }

            var vms = await repo.ListVmsAsync(limit, cancellationToken);
            return Results.Ok(new { vms, nextCursor = (string?)null });
        });
        app.MapGet("/api/v1/vms/{vmRef}", GetVmStatusAsync);
        app.MapGet("/api/v1/vms/{vmRef}/hardware", GetVmHardwareAsync);
        app.MapPost("/api/v1/vms/{vmRef}/hardware/resize/preview", PrecheckVmHardwareAsync);
        app.MapPost("/api/v1/vms/{vmRef}/hardware/resize", ResizeVmHardwareAsync);
        app.MapGet("/api/v1/vms/{vmRef}/traffic", GetVmTrafficAsync);
        app.MapGet("/api/v1/vms/{vmRef}/bandwidth", GetVmBandwidthAsync);
        app.MapGet("/api/v1/vms/{vmRef}/security-policy", GetVmSecurityPolicyAsync);
        app.MapGet("/api/v1/vms/{vmRef}/network-lock", GetVmNetworkLockAsync);
        app.MapGet("/api/v1/vms/{vmRef}/metrics", GetVmMetricsAsync);
        // Omitted bounds default to the 24 hours ending now. Both bounds are converted to UTC. The
        // order of checks is: VM exists, history enabled, parse, range order, future limit,
        // retention clamp, interval bounds, point count.
        app.MapGet("/api/v1/vms/{vmRef}/metrics/history",
            async (string vmRef, string? from, string? to, int? intervalMinutes, AgentRepository repo,
                VmMetricsHistoryService metricsHistory, CancellationToken cancellationToken) =>
            {
                var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
                if (vm is null)
                    return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist."));
                var capabilities = metricsHistory.GetCapabilities();
                if (!capabilities.Enabled)
                {
                    return Results.Json(CoreError(
                        "METRICS_HISTORY_DISABLED",
                        "VM metrics history collection is disabled on this Agent."),
                        statusCode: StatusCodes.Status503ServiceUnavailable);
                }

                var end = DateTimeOffset.UtcNow;
                // TryParse overwrites end even on failure, but that path returns at once, so the
                // overwritten value is never used.
                if (!string.IsNullOrWhiteSpace(to) && !DateTimeOffset.TryParse(to, out end))
                    return RequestInvalid(new Dictionary<string, string[]>
                    {
                        ["to"] = ["to must be an ISO-8601 timestamp."]
                    });
                end = end.ToUniversalTime();

                // The default start is computed from the parsed end, so to=T alone queries T-24h
                // to T.
                var start = end.AddHours(-24);
                if (!string.IsNullOrWhiteSpace(from) && !DateTimeOffset.TryParse(from, out start))
                    return RequestInvalid(new Dictionary<string, string[]>
                    {
                        ["from"] = ["from must be an ISO-8601 timestamp."]
                    });
                start = start.ToUniversalTime();

                if (end <= start)
                    return RequestInvalid(new Dictionary<string, string[]>
                    {
                        ["timeRange"] = ["to must be later than from."]
                    });
                // An end up to five minutes past the current time is accepted. Anything later is
                // rejected.
                if (end > DateTimeOffset.UtcNow.AddMinutes(5))
                    return RequestInvalid(new Dictionary<string, string[]>
                    {
                        ["to"] = ["to cannot be more than five minutes in the future."]
                    });

                // The start is clamped only when the range straddles the retention boundary. With
                // RetentionDays 7, from 10 days ago and to now, start moves to 7 days ago. A range
                // wholly older than the boundary is left as is.
                var retentionBoundary = DateTimeOffset.UtcNow.AddDays(-capabilities.RetentionDays);
                if (end >= retentionBoundary && start < retentionBoundary)
                    start = retentionBoundary;

                // With no interval given, the default is the collection interval but never below 5
                // minutes. An explicit value skips that floor and is bounded only to 1 through
                // 1440.
                var resolvedInterval = intervalMinutes
                    ?? Math.Max(5, capabilities.CollectionIntervalMinutes);
                if (resolvedInterval is < 1 or > 1440)
                    return RequestInvalid(new Dictionary<string, string[]>
                    {
                        ["intervalMinutes"] = ["intervalMinutes must be between 1 and 1440."]
                    });
                // The point count uses the clamped range and rounds up. 24 hours at 5 minutes
                // gives 288, and 61 minutes at 5 gives 13. Only counts above MaxQueryPoints are
                // rejected.
                var queryIntervals = (long)Math.Ceiling((end - start).TotalMinutes / resolvedInterval);
                if (queryIntervals > capabilities.MaxQueryPoints)
                    return RequestInvalid(new Dictionary<string, string[]>
                    {
                        ["intervalMinutes"] =
                            [$"The requested range would return more than {capabilities.MaxQueryPoints} points. Increase intervalMinutes."]
                    });

                var history = await metricsHistory.GetHistoryAsync(
                    vm, start, end, resolvedInterval, cancellationToken);
                return Results.Ok(history);
            });
        // The disk expansion and IP expansion routes receive the licence gate, so their license
        // rejections are shaped by RequireForMutation.
        app.MapDiskExpansionEndpoints(RequireForMutation);
        // The storage view for a resolved VM is returned as a bare object, with no ApiResponse
        // envelope.
        app.MapGet("/api/v1/vms/{vmRef}/storage", async (string vmRef, AgentRepository repo, StorageCapacityService storage, CancellationToken cancellationToken) =>
        {
            var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
            if (vm is null)
                return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist."));
            return Results.Ok(await storage.GetVmAsync(vm, cancellationToken));
        });
        app.MapGet("/api/v1/vms/{vmRef}/snapshots", async (string vmRef, AgentRepository repo, VmOperationsQueryService queries, CancellationToken cancellationToken) =>
        {
            var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
            if (vm is null)
                return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist."));
            // Any failure while listing snapshots becomes a 502, and the exception message is
            // returned to the caller as the problem detail.
            try
            {
                return Results.Ok(await queries.GetSnapshotsAsync(vm.Name, cancellationToken));
            }
            catch (Exception exception)
            {
                return Results.Problem(
                    detail: exception.Message,
                    statusCode: StatusCodes.Status502BadGateway,
                    title: "Unable to list Hyper-V snapshots.");
            }
        });
        app.MapGet("/api/v1/vms/{vmRef}/backups", async (
            string vmRef,
            AgentRepository repo,
            VmOperationsQueryService queries,
            IOptions<AgentOptions> configured,
            ILoggerFactory loggerFactory,
            CancellationToken cancellationToken) =>
        {
            var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
            if (vm is null)
                return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist."));
            // Unlike the snapshot route, the exception is logged and the caller gets only a fixed
            // BACKUPS_UNAVAILABLE body with status 503.
            try
            {
                return Results.Ok(await queries.GetBackupsAsync(
                    configured.Value.BackupRoot, vm.OrderId, cancellationToken));
            }
            catch (Exception exception)
            {
                loggerFactory.CreateLogger("ZenriZa.HyperV.Agent.Backups")
                    .LogWarning(exception, "Unable to list backups for VM {VmName}.", vm.Name);
                return Results.Json(
                    CoreError("BACKUPS_UNAVAILABLE", "VM backups are temporarily unavailable.", true),
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }
        });
        app.MapGet("/api/v1/vms/{vmRef}/backups/{name}", async (
            string vmRef,
            string name,
            AgentRepository repo,
            VmOperationsQueryService queries,
            IOptions<AgentOptions> configured,
            ILoggerFactory loggerFactory,
            CancellationToken cancellationToken) =>
        {
            var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
            if (vm is null)
                return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist."));
            // The backup name must pass IsSafeVmName before it reaches GetBackupAsync with
            // BackupRoot and the VM's OrderId.
            if (!IsSafeVmName(name))
                return RequestInvalid(new Dictionary<string, string[]>
                {
                    ["name"] = ["Backup name contains unsupported characters."]
                });
            try
            {
                return Results.Ok(await queries.GetBackupAsync(
                    configured.Value.BackupRoot, vm.OrderId, name, cancellationToken));
            }
            catch (InvalidOperationException exception) when (exception.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
            {
                return Results.NotFound(CoreError("BACKUP_NOT_FOUND", "The requested backup does not exist."));
            }
            catch (Exception exception)
            {
                loggerFactory.CreateLogger("ZenriZa.HyperV.Agent.Backups")
                    .LogWarning(exception, "Unable to read backup {BackupName} for VM {VmName}.", name, vm.Name);
                return Results.Json(
                    CoreError("BACKUPS_UNAVAILABLE", "VM backups are temporarily unavailable.", true),
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }
        });
        app.MapPost("/api/v1/vms/{vmRef}/backups/{name}/restore/preview", async (
            string vmRef,
            string name,
            AgentRepository repo,
            VmOperationsQueryService queries,
            IOptions<AgentOptions> configured,
            ILoggerFactory loggerFactory,
            CancellationToken cancellationToken) =>
        {
            var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
            if (vm is null)
                return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist."));
            if (!IsSafeVmName(name))
                return RequestInvalid(new Dictionary<string, string[]>
                {
                    ["name"] = ["Backup name contains unsupported characters."]
                });
            // This preview does not separate a missing backup from other failures. Every exception
            // is logged and answered with the same 503 body.
            try
            {
                return Results.Ok(await queries.GetBackupRestorePreviewAsync(
                    configured.Value.BackupRoot, vm.OrderId, name, vm.Name, cancellationToken));
            }
            catch (Exception exception)
            {
                loggerFactory.CreateLogger("ZenriZa.HyperV.Agent.Backups")
                    .LogWarning(exception, "Unable to preview backup restore for backup {BackupName} and VM {VmName}.",
                        name, vm.Name);
                return Results.Json(
                    CoreError(
                        "BACKUP_RESTORE_PREVIEW_UNAVAILABLE",
                        "Backup restore preview is temporarily unavailable.",
                        true),
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }
        });
        app.MapPost("/api/v1/vms", async (
            HttpContext context,
            IOptions<AgentOptions> configured,
            AgentRepository repo,
            ProtectedPayloadStore payloadStore,
            ProvisioningQueue queue,
            LicenseStatusService license,
            StorageCapacityService storageCapacity,
            ILoggerFactory loggerFactory,
            CancellationToken cancellationToken) =>
        {
            // RequireForMutation returns null when the licence allows the "provision" operation. A
            // non-null result is the rejection response, returned unchanged.
            var write = RequireForMutation(configured.Value, license, "provision");
            if (write is not null)
                return write;
            return await CreateVmAsync(context, configured, repo, payloadStore, queue, loggerFactory, cancellationToken);
        });
        app.MapPost("/api/v1/vms/{vmRef}/power", async (
            string vmRef,
            HttpContext context,
            PowerRequest request,
            AgentRepository repo,
            ProtectedPayloadStore payloadStore,
            ProvisioningQueue queue,
            IOptions<AgentOptions> configured,
            CancellationToken cancellationToken) =>
        {
            // The body is validated before the VM lookup, so an invalid body gets a validation
            // error even when the VM does not exist.
            var errors = ValidationDetails(request);
            if (errors.Count > 0)
                return RequestInvalid(errors);
            // The action is trimmed and lower-cased, so " Start " becomes "power-start". That
            // string is compared with active tasks and used to build the task status below.
            var action = "power-" + request.Action.Trim().ToLowerInvariant();
            var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
            if (vm is null)
                return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist."));
            // && binds tighter than ||. A missing header, or a header whose joined value is
            // shorter than 8 or longer than 160 characters, gets IDEMPOTENCY_KEY_REQUIRED.
            if (!context.Request.Headers.TryGetValue("Idempotency-Key", out var keyValues)
                || keyValues.ToString() is var suppliedIdempotencyKey
                && suppliedIdempotencyKey.Length is < 8 or > 160)
                return Results.BadRequest(CoreError("IDEMPOTENCY_KEY_REQUIRED", "A stable Idempotency-Key header is required."));
            // A missing body hash becomes an empty string here, whereas the create route rejects
            // it.
            var requestHash = context.Items["ZenriZa.BodySha256"] as string ?? string.Empty;
            var active = await repo.GetActiveVmPowerTaskAsync(vm.Id, cancellationToken);
            // Only one power task may be active per VM. The same action with the same body hash
            // replays the running task as a 202. Anything else gets a 409 that points at the
            // running task.
            if (active is not null)
            {
                if (active.Action.Equals(action, StringComparison.OrdinalIgnoreCase)
                    && active.RequestHash.Equals(requestHash, StringComparison.OrdinalIgnoreCase))
                    return Results.Json(AcceptedPayload(new SubmissionResult(active, vm, true, false)), statusCode: StatusCodes.Status202Accepted);
                return Results.Conflict(new
                {
                    error = new
                    {
                        code = "POWER_OPERATION_IN_PROGRESS",
                        message = "Another power operation is already running for this VM. Query the original task; clearing a finance record does not cancel it.",
                        retryable = false,
                        taskId = active.Id,
                        statusUrl = $"/api/v1/tasks/{active.Id}"
                    }
                });
            }
            // The key stored with the task comes from PowerOperationIdempotency.Scope, given the
            // header value, the action and the VM's latest power task, rather than from the raw
            // header.
            var latest = await repo.GetLatestVmPowerTaskAsync(vm.Id, cancellationToken);
            var idempotencyKey = PowerOperationIdempotency.Scope(
                suppliedIdempotencyKey, action, latest);
            // Dashes in the action become underscores in the trailing status string, so
            // power-start yields "queued_power_start". The scoped key is passed last.
            return await CreateManagementTaskForVmAsync(vm, action, request, context, repo, payloadStore, queue,
                configured.Value, cancellationToken, "queued_" + action.Replace('-', '_'), idempotencyKey);
        });
        app.MapPost("/api/v1/vms/{vmRef}/bandwidth", async (string vmRef, HttpContext context,
            BandwidthLimitRequest request, AgentRepository repo, ProtectedPayloadStore payloadStore,
            ProvisioningQueue queue, IOptions<AgentOptions> configured, LicenseStatusService license,
            BandwidthControlService bandwidth, CancellationToken cancellationToken) =>
        {
            // The licence gate runs before body validation, so an unlicensed node rejects the
            // request whatever its content.
            var write = RequireForMutation(configured.Value, license, "bandwidth");
            if (write is not null)
                return write;
            return await SetVmBandwidthAsync(vmRef, context, request, repo, payloadStore, queue, configured, bandwidth, cancellationToken);
        });
        app.MapPut("/api/v1/vms/{vmRef}/remote-access", UpdateRemoteAccess);
        app.MapPut("/api/v1/vms/{vmRef}/security-policy", UpdateSecurityPolicy);
        app.MapPut("/api/v1/vms/{vmRef}/network-lock", UpdateNetworkLock);
        app.MapPost("/api/v1/vms/{vmRef}/delete", DeleteVm);
        app.MapPost("/api/v1/vms/{vmRef}/password", ChangePassword);
        app.MapPost("/api/v1/vms/{vmRef}/linux/access-repair", RepairLinuxAccess);
        // This route has no licence gate. It validates the body, resolves the VM, and resolves the
        // image code inside that VM's own storage profile rather than one named in the request.
        app.MapPost("/api/v1/vms/{vmRef}/reinstall", async (string vmRef, HttpContext http, ReinstallVmRequest request,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            IOptions<AgentOptions> options, CancellationToken ct) =>
        {
            var errors = ValidationDetails(request);
            if (errors.Count > 0)
                return RequestInvalid(errors);
            var vm = await repository.ResolveVmAsync(vmRef, ct);
            if (vm is null)
                return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist."));
            // The task names the template that the image code resolves to in the VM's storage profile,
            // so that the script copies that file and checks it against the catalog's hash.
            ResolvedTemplate? template;
            try
            {
                // If the VM's storage profile is no longer configured, template stays null. The
                // caller then gets the same imageCode error as for an unknown template.
                template = options.Value.FindStorageProfile(vm.StorageProfileId) is { } profile
                    ? await TemplateCatalog.ResolveAsync(options.Value, profile, request.ImageCode, ct)
                    : null;
            }
            catch (Exception exception)
            {
                // Exceptions from template resolution return TEMPLATE_INVALID carrying the
                // exception message, as in CreateVmAsync.
                return Results.BadRequest(CoreError("TEMPLATE_INVALID", exception.Message));
            }
            if (template is null)
                return RequestInvalid(new Dictionary<string, string[]>
                {
                    ["imageCode"] = ["The template filename identifier does not exist in the VM's storage profile."]
                });
            // The payload carries the resolved template path and hash next to the request fields,
            // so the queued task works from the template resolved at request time.
            return await CreateManagementTaskForVmAsync(vm, "reinstall", new
            {
                request.ImageCode,
                request.AdminPassword,
                request.PreserveDataDisks,
                request.RemoteAccess,
                TemplatePath = template.Path,
                TemplateSha256 = template.Sha256,
                template.GuestOs,
                template.AdminUsername,
                template.ProvisioningMode
            }, http, repository, protectedPayloads, queue, options.Value, ct);
        });
        app.MapPost("/api/v1/vms/{vmRef}/snapshots", async (string vmRef, HttpContext http, CreateSnapshotRequest request,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            IOptions<AgentOptions> options, CancellationToken ct) =>
        {
            // The snapshot, backup and dry-run routes all hand the VM reference and payload to
            // CreateManagementTaskAsync, which resolves the VM and records the task.
            return await CreateManagementTaskAsync(vmRef, "snapshot-create", request, http, repository, protectedPayloads, queue, options.Value, ct);
        });
        app.MapPost("/api/v1/vms/{vmRef}/snapshots/{name}/restore", async (string vmRef, string name, HttpContext http, RestoreSnapshotRequest request,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            IOptions<AgentOptions> options, CancellationToken ct) =>
        {
            // The name is unescaped and passed on as-is, with no IsSafeVmName check. The same
            // applies to snapshot delete, backup delete and the restore dry-run.
            return await CreateManagementTaskAsync(vmRef, "snapshot-restore", new { name = Uri.UnescapeDataString(name), request.ConfirmVmId }, http, repository, protectedPayloads, queue, options.Value, ct);
        });
        app.MapDelete("/api/v1/vms/{vmRef}/snapshots/{name}", async (string vmRef, string name, HttpContext http,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            IOptions<AgentOptions> options, CancellationToken ct) =>
        {
            return await CreateManagementTaskAsync(vmRef, "snapshot-delete", new { name = Uri.UnescapeDataString(name) }, http, repository, protectedPayloads, queue, options.Value, ct);
        });
        app.MapPost("/api/v1/vms/{vmRef}/backups", async (string vmRef, HttpContext http, CreateBackupRequest request,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            IOptions<AgentOptions> options, CancellationToken ct) =>
        {
            return await CreateManagementTaskAsync(vmRef, "backup-create", request, http, repository, protectedPayloads, queue, options.Value, ct);
        });
        app.MapDelete("/api/v1/vms/{vmRef}/backups/{name}", async (string vmRef, string name, HttpContext http,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            IOptions<AgentOptions> options, CancellationToken ct) =>
        {
            return await CreateManagementTaskAsync(vmRef, "backup-delete", new { name = Uri.UnescapeDataString(name) }, http, repository, protectedPayloads, queue, options.Value, ct);
        });
        app.MapPost("/api/v1/vms/{vmRef}/backups/{name}/restore/dry-run", async (string vmRef, string name, HttpContext http,
            BackupRestoreDryRunRequest request,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            IOptions<AgentOptions> options, CancellationToken ct) =>
        {
            // The dry-run payload nests the whole request body under "request", next to the
            // unescaped backup name.
            return await CreateManagementTaskAsync(vmRef, "backup-restore-dry-run", new { name = Uri.UnescapeDataString(name), request }, http, repository, protectedPayloads, queue, options.Value, ct);
        });
        // IP expansion routes get the same licence gate as disk expansion.
        app.MapIpExpansionEndpoints(RequireForMutation);
        // RunAsync starts the hosted services and Kestrel, and completes only when the host shuts
        // down.
        await app.RunAsync();
    }

    /// <summary>
    /// The work of POST /api/v1/vms/{vmRef}/bandwidth once its licence gate lets it pass.
    /// </summary>
    internal static async Task<IResult> SetVmBandwidthAsync(string vmRef, HttpContext context,
        BandwidthLimitRequest request, AgentRepository repo, ProtectedPayloadStore payloadStore,
        ProvisioningQueue queue, IOptions<AgentOptions> configured, BandwidthControlService bandwidth,
        CancellationToken cancellationToken)
    {
        // Bandwidth requests go through the same ValidationDetails check, and then receive additional
        // checks for bandwidth-control support.
        var errors = ValidationDetails(request);
        // Bandwidth-specific problems are added to the same dictionary as the model errors, under
        // the "bandwidth" context. One response reports all of them together.
        ValidateBandwidthLimit(request, configured.Value, bandwidth, errors, "bandwidth");
        if (errors.Count > 0)
            return RequestInvalid(errors);
        // Unlike the power route, no idempotency key or scoped status is built here. The trailing
        // status is simply "queued".
        return await CreateManagementTaskAsync(vmRef, "bandwidth-update", request, context, repo, payloadStore,
            queue, configured.Value, cancellationToken, "queued");
    }

    /// <summary>
    /// The create work of POST /api/v1/vms behind its licence gate: reads and validates the request,
    /// resolves the storage profile and template, records the task under its idempotency key, and
    /// saves the payload and queues the task for a new submission.
    /// </summary>
    internal static async Task<IResult> CreateVmAsync(
        HttpContext context,
        IOptions<AgentOptions> configured,
        AgentRepository repo,
        ProtectedPayloadStore payloadStore,
        ProvisioningQueue queue,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        // Every rejection in this method is logged under this category with a reason tag, such as
        // model_validation or template_not_found.
        var diagnosticsLogger = loggerFactory.CreateLogger("ZenriZa.HyperV.Agent.RequestDiagnostics");
        // ReadCreateRequestAsync reports binding failures in Details. The null-forgiving use of
        // Request below relies on Request being set whenever Details is empty.
        var parsed = await ReadCreateRequestAsync(context, diagnosticsLogger, cancellationToken);
        if (parsed.Details.Count > 0)
            return BindingProblem(parsed.Details, "The create request is invalid.");

        var request = parsed.Request!;
        // Normalizing happens before validation, so the validator and everything after it see the
        // normalized request.
        NormalizeCreateVmRequest(request, configured.Value);
        var fieldErrors = ValidateCreateVmRequest(request, configured.Value);
        if (fieldErrors.Count > 0) {
            LogCreateRequestRejected(context, diagnosticsLogger, "model_validation", fieldErrors);
            return BindingProblem(fieldErrors, "The create request is invalid.");
        }

        // The idempotency rule matches the power route: a header of 8 to 160 characters is
        // required.
        if (!context.Request.Headers.TryGetValue("Idempotency-Key", out var keyValues)
            || keyValues.ToString() is var idempotencyKey
            && idempotencyKey.Length is < 8 or > 160)
            return Results.BadRequest(CoreError("IDEMPOTENCY_KEY_REQUIRED", "A stable Idempotency-Key header is required."));
        // The create path insists on a non-blank body hash in context.Items. That hash is what
        // separates a true replay from key reuse with a different body.
        if (context.Items["ZenriZa.BodySha256"] is not string requestHash || string.IsNullOrWhiteSpace(requestHash))
            return Results.BadRequest(CoreError("REQUEST_HASH_MISSING", "Authenticated request hash is unavailable."));

        // The storage profile must be configured on this node. Its instance, system-VHD and
        // data-VHD roots feed the provisioning runtime.
        var storageProfile = configured.Value.FindStorageProfile(request.StorageProfileId);
        if (storageProfile is null)
        {
            var storageErrors = new Dictionary<string, string[]>
            {
                ["storageProfileId"] = ["The requested storage profile is not allowed on this node."]
            };
            LogCreateRequestRejected(context, diagnosticsLogger, "storage_profile_invalid", storageErrors);
            return BindingProblem(storageErrors, "The requested storage profile is not allowed on this node.");
        }

        ResolvedTemplate template;
        try
        {
            // Template resolution is scoped to the chosen profile, so the same image code can
            // resolve to different files in different profiles.
            template = await TemplateCatalog.ResolveAsync(
                configured.Value, storageProfile, request.ImageCode, cancellationToken);
        }
        catch (Exception exception)
        {
            // The log entry gets a fixed message, while the response carries the exception's own
            // message.
            LogCreateRequestRejected(context, diagnosticsLogger, "template_invalid", new Dictionary<string, string[]>
            {
                ["imageCode"] = ["The template filename identifier is invalid."]
            });
            return Results.BadRequest(CoreError("TEMPLATE_INVALID", exception.Message));
        }

        if (template is null)
        {
            var templateErrors = new Dictionary<string, string[]>
            {
                ["imageCode"] = ["The template filename identifier does not exist in the selected storage profile."]
            };
            LogCreateRequestRejected(context, diagnosticsLogger, "template_not_found", templateErrors);
            return BindingProblem(templateErrors, "The create request is invalid.");
        }

        // The compatibility check runs against the resolved template, so a request valid in
        // general can still be rejected for this image.
        var compatibilityErrors = Validate(request, template);
        if (compatibilityErrors.Count > 0)
            return BindingProblem(compatibilityErrors, "The request is incompatible with the selected template.");

        // ValidateCreateVmRequest has already rejected NICs whose network is not configured, so each
        // requested NIC maps to its one configured network here.
        var runtimeNics = request.Nics.Select(nic => configured.Value.Networks.Single(
            network => network.NetworkId.Equals(nic.NetworkId, StringComparison.OrdinalIgnoreCase)))
            .Select(network => new ProvisionNicRuntime(
                network.NetworkId, network.SwitchName, network.NetworkRole.ToLowerInvariant(), network.VlanId)).ToArray();
        SubmissionResult submission;
        try
        {
            // CreateOrReplayAsync records the task under the idempotency key and body hash, or
            // returns the earlier submission for that key. Storage shortfalls map to 507 and agent
            // conflicts to 409.
            submission = await repo.CreateOrReplayAsync(request, template.GuestOs, template.AdminUsername,
                template.ProvisioningMode, idempotencyKey, requestHash, configured.Value.MaxAttempts, cancellationToken);
        }
        catch (StorageCapacityException exception)
        {
            return Results.Json(CoreError(exception.Code, exception.Message),
                statusCode: StatusCodes.Status507InsufficientStorage);
        }
        catch (AgentConflictException exception)
        {
            return Results.Conflict(CoreError(exception.Code, exception.Message));
        }

        // A reused key with a different body hash is refused, and nothing new is queued.
        if (submission.HashConflict)
            return Results.Conflict(CoreError("IDEMPOTENCY_BODY_MISMATCH", "The idempotency key was already used with a different request body."));

        // Only a new submission builds and stores the payload and enqueues. A replay returns the
        // existing task without queuing it again.
        if (!submission.Replayed)
        {
            // The runtime freezes the current configuration and template details into the task.
            // Later configuration changes do not alter a task that is already queued.
            var runtime = new ProvisionRuntime(
                template.Path,
                template.Sha256,
                storageProfile.InstanceRoot,
                storageProfile.SystemVhdRoot,
                configured.Value.StateRoot,
                runtimeNics,
                configured.Value.PowerShellModulePath,
                configured.Value.GuestReadyTimeoutMinutes,
                true,
                true,
                1) {
                    VmAutomaticStartDelaySeconds = configured.Value.VmAutomaticStartDelaySeconds,
                    DataVhdRoot = storageProfile.DataVhdRoot,
                    StorageProfileId = storageProfile.StorageProfileId,
                    GuestOs = template.GuestOs,
                    OsDistribution = template.OsDistribution,
                    AdminUsername = template.AdminUsername,
                    ProvisioningMode = template.ProvisioningMode,
                    Generation = template.Generation,
                    SecureBootEnabled = template.SecureBootEnabled,
                    SecureBootTemplate = template.SecureBootTemplate,
                    SshClientPath = configured.Value.SshClientPath,
                    SshKeygenPath = configured.Value.SshKeygenPath,
                    NoCloudIsoToolPath = configured.Value.NoCloudIsoToolPath,
                    BandwidthDownloadProvider = configured.Value.BandwidthControl.DownloadProvider,
                    BandwidthDriverControlPath = configured.Value.BandwidthControl.DriverControlPath,
                    PlatformManagementCidrs = configured.Value.PlatformManagementCidrs.ToArray(),
                    BackupRoot = configured.Value.BackupRoot
                };
            var envelope = new ProvisionEnvelope(request, runtime);
            try
            {
                // The payload is serialized with web defaults (camelCase), independent of the HTTP
                // JSON options. It is saved before enqueueing so the task is queued only after its
                // payload is stored.
                await payloadStore.SaveAsync(
                    submission.Task.Id,
                    JsonSerializer.Serialize(envelope, new JsonSerializerOptions(JsonSerializerDefaults.Web)),
                    cancellationToken);
                await queue.EnqueueAsync(submission.Task.Id, cancellationToken);
            }
            catch (Exception)
            {
                // If saving or enqueueing fails, the recorded task is marked failed with
                // PAYLOAD_PERSIST_FAILED and the caller gets a 500.
                await repo.FailAsync(submission.Task.Id, "PAYLOAD_PERSIST_FAILED",
                    "The protected task payload could not be persisted.", cancellationToken);
                return Results.Problem(statusCode: StatusCodes.Status500InternalServerError,
                    title: "Task persistence failed.");
            }
        }
        // New and replayed submissions both return 202 built by AcceptedPayload from the same
        // SubmissionResult.
        return Results.Json(AcceptedPayload(submission), statusCode: StatusCodes.Status202Accepted);
    }
}
