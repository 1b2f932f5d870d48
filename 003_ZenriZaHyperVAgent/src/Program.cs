using ZenriZa.HyperV.Agent;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;
using ZenriZa.HyperV.Agent.Security;
using ZenriZa.HyperV.Agent.Services;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Options;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

// Moved here from ZenriZa.Hyperv.Agent.cs (an earlier start, out of the build).
internal static class ZenriZaProcessErrorMode
{
    private const uint SemFailCriticalErrors = 0x0001;
    private const uint SemNoGpFaultErrorBox = 0x0002;
    private const uint SemNoOpenFileErrorBox = 0x8000;

    [DllImport("kernel32.dll")]
    private static extern uint SetErrorMode(uint mode);

    public static void Apply()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        SetErrorMode(SemFailCriticalErrors | SemNoGpFaultErrorBox | SemNoOpenFileErrorBox);
    }
}

internal static class CertificateLocator
{
    public static X509Certificate2 FindLocalMachineCertificate(string thumbprint)
    {
        var normalized = (thumbprint ?? string.Empty).Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        if (normalized.Length == 0)
        {
            throw new InvalidOperationException("TlsCertificateThumbprint is required for HTTPS.");
        }

        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.OpenExistingOnly);
        var matches = store.Certificates.Find(X509FindType.FindByThumbprint, normalized, validOnly: false);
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
    private static async Task Main(string[] args)
    {
        // This runs first so that it applies before any other startup work in the process.
        ZenriZaProcessErrorMode.Apply();
        Mutex singleInstance;
        try
        {
            // The Global\ prefix puts the mutex in the machine-wide namespace, so a console run
            // and the service in session 0 see the same object. If another account created it with
            // an ACL this process cannot open, the constructor throws UnauthorizedAccessException,
            // which is treated here as "another instance owns it".
            singleInstance = new Mutex(initiallyOwned: false, "Global\\ZenriZa.HyperV.Agent.SingleInstance");
        }
        catch (UnauthorizedAccessException)
        {
            Console.Error.WriteLine("ZenriZa Hyper-V Agent single-instance mutex is owned by another process; this duplicate instance will exit before task recovery.");
            return;
        }
        // A zero timeout makes this a non-blocking probe: false means another live process holds
        // the mutex. The handle is disposed and the process exits before the host is built, so
        // queued tasks are never recovered by two agents at once. A previous owner that died
        // without releasing raises AbandonedMutexException here instead, and that exception is not
        // caught.
        if (!singleInstance.WaitOne(TimeSpan.Zero))
        {
            singleInstance.Dispose();
            Console.Error.WriteLine("ZenriZa Hyper-V Agent is already running; this duplicate instance will exit before task recovery.");
            return;
        }
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton(TimeProvider.System);
        builder.Services.AddSingleton<ApiRequestGate>();
        builder.Host.UseWindowsService();
        // Options are bound once, eagerly, because Kestrel URLs, the certificate and the
        // directories below must be fixed before Build. Validate throws before any directory, key
        // store or listener is created, so bad configuration leaves nothing on disk.
        var startupOptions = builder.Configuration.GetSection("Agent").Get<AgentOptions>()
            ?? throw new InvalidOperationException("Agent configuration is missing.");
        startupOptions.Validate();
        // This binds the same "Agent" section a second time for IOptions<AgentOptions>, which
        // endpoints read per request. The startup copy above is not what handlers see, so both
        // must keep reading the same section.
        builder.Services.Configure<AgentOptions>(options => builder.Configuration.GetSection("Agent").Bind(options));
        // The certificate is looked up only for an absolute https BindUrl. A plain http or
        // unparsable URL reaches UseUrls without any server certificate. The lookup happens once,
        // so a changed thumbprint takes effect only after a restart.
        if (Uri.TryCreate(startupOptions.BindUrl, UriKind.Absolute, out var bindUri) && bindUri.Scheme == "https")
        {
            var certificate = CertificateLocator.FindLocalMachineCertificate(startupOptions.TlsCertificateThumbprint);
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        }
        builder.WebHost.UseUrls(startupOptions.BindUrl);
        // These directories must exist before the file logger and the Data Protection key ring try
        // to write into them. CreateDirectory does nothing when a directory is already there.
        Directory.CreateDirectory(startupOptions.PayloadRoot);
        Directory.CreateDirectory(startupOptions.DataProtectionKeyRoot);
        Directory.CreateDirectory(startupOptions.StateRoot);
        Directory.CreateDirectory(startupOptions.LogRoot);
        Directory.CreateDirectory(startupOptions.BackupRoot);
        builder.Logging.AddProvider(new SafeFileLoggerProvider(startupOptions.LogRoot));
        // Keys persist to disk so protected payloads stay readable across restarts. The
        // application name isolates this key ring, and changing it makes existing protected data
        // unreadable. protectToLocalMachine scopes the DPAPI wrapping to the machine rather than
        // the service account, so a change of service account still opens the keys.
        builder.Services.AddDataProtection()
            .SetApplicationName("ZenriZa.HyperV.Agent")
            .PersistKeysToFileSystem(new DirectoryInfo(startupOptions.DataProtectionKeyRoot))
            .ProtectKeysWithDpapi(protectToLocalMachine: true);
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
        builder.Services.AddSingleton<LicenseStatusService>();
        builder.Services.AddHostedService<ProvisioningWorker>();
        // These are registered through a factory that resolves the existing singleton. Endpoints
        // and the background loop then share one instance and its in-memory state, whereas
        // AddHostedService<T> would construct a second, separate instance.
        builder.Services.AddHostedService(services => services.GetRequiredService<ConsoleSessionService>());
        builder.Services.AddHostedService(services => services.GetRequiredService<LicenseStatusService>());
        builder.Services.AddHostedService(services => services.GetRequiredService<VmMetricsHistoryService>());
        builder.Services.AddHostedService<NetworkLockReconciliationService>();
        // The source-generated context is appended to the resolver chain, so these types use
        // generated metadata and types outside it fall back to the resolvers already in the chain.
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.TypeInfoResolverChain.Add(ZenriZaJsonContext.Default));

        var app = builder.Build();
        // The store is initialized and committed storage is reconciled before RunAsync, which
        // means before any hosted service starts or any request is accepted. Workers and handlers
        // therefore never see an uninitialized repository or stale allocations.
        // CancellationToken.None means startup waits for these steps to finish.
        await app.Services.GetRequiredService<AgentRepository>().InitializeAsync();
        await app.Services.GetRequiredService<StorageCapacityService>().ReconcileCommittedAllocationsAsync(CancellationToken.None);
        // This is awaited here so the bridge is in place before the queue worker can pick up
        // restore tasks.
        await InstallRestoreCleanupBridgeAsync(startupOptions);
        // Middleware order matters. The protection layer sees every request first, including
        // health and the viewer. WebSockets must be registered before the endpoints so the console
        // relay can upgrade. HMAC runs after both, so upgrade requests are authenticated as well.
        app.UseMiddleware<ApiProtectionMiddleware>();
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });
        app.UseMiddleware<HmacAuthenticationMiddleware>();
        // Health returns the current license status, so callers can read licensing without hitting
        // a licensed route.
        app.MapGet("/health", (LicenseStatusService licenses) => Results.Ok(ApiResponse.Ok(licenses.Current())));
        // One handler serves both the bare path and the prefixed path, so a viewer reached through
        // either path behaves identically.
        IResult ConsoleViewer(HttpContext http) => ConsoleSessionService.Viewer(http, startupOptions);
        app.MapGet("/console-viewer", ConsoleViewer);
        app.MapGet("/zenriza-console/console-viewer", ConsoleViewer);
        app.MapGet("/api/v1/host", async (HostInventoryService inventory, CancellationToken ct) =>
            Results.Ok(ApiResponse.Ok(await inventory.GetAsync(ct))));
        app.MapGet("/api/v1/host/metrics", async (HostMetricsService metrics, CancellationToken ct) =>
            Results.Ok(ApiResponse.Ok(await metrics.GetAsync(ct))));
        app.MapGet("/api/v1/metrics/capabilities", (VmMetricsHistoryService history) =>
            Results.Ok(ApiResponse.Ok(history.Capabilities())));
        app.MapGet("/api/v1/storage/profiles", async (StorageCapacityService storage, IOptions<AgentOptions> options, CancellationToken ct) =>
            Results.Ok(ApiResponse.Ok(await storage.ProfilesAsync(options.Value, ct))));
        app.MapGet("/api/v1/license/status", (LicenseStatusService licenses) =>
            Results.Ok(ApiResponse.Ok(licenses.Current())));
        app.MapPost("/api/v1/license/deactivate", async (LicenseDeactivationCommand command, LicenseStatusService licenses, CancellationToken ct) =>
            Results.Ok(ApiResponse.Ok(await licenses.DeactivateAsync(command, ct))));
        app.MapGet("/api/v1/templates", (IOptions<AgentOptions> options) =>
            Results.Ok(ApiResponse.Ok(new TemplateInventoryService(options.Value).List())));
        app.MapGet("/api/v1/templates/diagnostics", (IOptions<AgentOptions> options) =>
            Results.Ok(ApiResponse.Ok(new TemplateInventoryService(options.Value).Diagnostics())));
        app.MapPost("/api/v1/templates/refresh", (IOptions<AgentOptions> options) =>
            Results.Ok(ApiResponse.Ok(new TemplateInventoryService(options.Value).Refresh())));
        app.MapGet("/api/v1/bandwidth/capabilities", (BandwidthControlService service) =>
            Results.Ok(ApiResponse.Ok(service.Capabilities())));
        app.MapGet("/api/v1/security-groups/capabilities", async (SecurityPolicyService service, CancellationToken ct) =>
            Results.Ok(ApiResponse.Ok(await service.CapabilitiesAsync(ct))));
        app.MapGet("/api/v1/network-lock/capabilities", () =>
            Results.Ok(ApiResponse.Ok(NetworkLockService.Capabilities())));
        app.MapGet("/api/v1/console/capabilities", (ConsoleSessionService consoleSessions) =>
            Results.Ok(ApiResponse.Ok(consoleSessions.Capabilities())));
        app.MapGet("/api/v1/migration/capabilities", async (LiveMigrationPrecheckService migration, CancellationToken ct) =>
            Results.Ok(ApiResponse.Ok(await migration.CapabilitiesAsync(ct))));
        app.MapPost("/api/v1/migration-receive-sessions", async (CreateMigrationReceiveSessionRequest request, HttpContext http, IOptions<AgentOptions> options, LicenseStatusService licenses, OfflineMigrationReceiveService receive, CancellationToken ct) =>
        {
            // Creation-type operations are gated on CanCreate, while bandwidth and security policy
            // are gated on CanManage. Current() is read again for each response, so the status
            // echoed back can differ from the one that was checked.
            if (!licenses.Current().CanCreate)
                return Results.Conflict(ApiResponse.Error("License is not valid for migration session creation.", licenses.Current()));
            return Results.Ok(ApiResponse.Ok(await receive.CreateAsync(Auth.Subject(http), request, options.Value.HostId, ct)));
        });
        app.MapGet("/api/v1/migration-receive-sessions/{sessionId}", async (string sessionId, HttpContext http, OfflineMigrationReceiveService receive, CancellationToken ct) =>
            Results.Ok(ApiResponse.Ok(await receive.StatusAsync(sessionId, Auth.Subject(http), ct))));
        app.MapPut("/api/v1/migration-receive-sessions/{sessionId}/manifest", async (string sessionId, HttpContext http, MigrationTransferManifest manifest, OfflineMigrationReceiveService receive, CancellationToken ct) =>
            Results.Ok(ApiResponse.Ok(await receive.PutManifestAsync(sessionId, Auth.Subject(http), manifest, ct))));
        app.MapGet("/api/v1/migration-receive-sessions/{sessionId}/files/{fileId}", async (string sessionId, string fileId, HttpContext http, OfflineMigrationReceiveService receive, CancellationToken ct) =>
            Results.Ok(ApiResponse.Ok(await receive.GetFileAsync(sessionId, fileId, Auth.Subject(http), ct))));
        // The offset comes from the query string and the raw request body is handed straight to
        // the store as a stream, without model binding or buffering here.
        app.MapPut("/api/v1/migration-receive-sessions/{sessionId}/files/{fileId}", async (string sessionId, string fileId, long offset, HttpContext http, OfflineMigrationReceiveService receive, CancellationToken ct) =>
            Results.Ok(ApiResponse.Ok(await receive.PutChunkAsync(sessionId, fileId, offset, http.Request.Body, Auth.Subject(http), ct))));
        app.MapPost("/api/v1/migration-receive-sessions/{sessionId}/commit", async (string sessionId, HttpContext http, OfflineMigrationReceiveService receive, CancellationToken ct) =>
            Results.Ok(ApiResponse.Ok(await receive.CommitAsync(sessionId, Auth.Subject(http), ct))));
        app.MapPost("/api/v1/migration-receive-sessions/{sessionId}/activate", async (string sessionId, HttpContext http, OfflineMigrationReceiveService receive, CancellationToken ct) =>
            Results.Ok(ApiResponse.Ok(await receive.ActivateAsync(sessionId, Auth.Subject(http), ct))));
        app.MapDelete("/api/v1/migration-receive-sessions/{sessionId}", async (string sessionId, HttpContext http, OfflineMigrationReceiveService receive, CancellationToken ct) =>
            Results.Ok(ApiResponse.Ok(await receive.AbortAsync(sessionId, Auth.Subject(http), ct))));
        app.MapPost("/api/v1/vms/{vmRef}/migration/precheck", async (string vmRef, MigrationPrecheckRequest request, IOptions<AgentOptions> options, LicenseStatusService licenses, AgentRepository repository, LiveMigrationPrecheckService migration, CancellationToken ct) =>
        {
            if (!licenses.Current().CanCreate)
                return Results.Conflict(ApiResponse.Error("License is not valid for migration prechecks.", licenses.Current()));
            var secret = await repository.GetMigrationSecretAsync(request.SessionId, ct);
            // IsValid is evaluated first, so a missing secret short-circuits before the
            // null-forgiving dereference. Both an unknown session and a mismatched token produce
            // the same 400 message.
            if (!MigrationSecretEnvelope.IsValid(secret?.TransportToken) || !TransportTokenMatches(request.TransportToken, secret!.TransportToken))
                return Results.BadRequest(ApiResponse.Error("Migration transport token is required.", licenses.Current()));
            return Results.Ok(ApiResponse.Ok(await migration.PrecheckAsync(vmRef, request, options.Value, ct), licenses.Current()));
        });
        app.MapPost("/api/v1/vms/{vmRef}/migration", async (string vmRef, HttpContext http,
            MigrationExecuteRequest request,
            IOptions<AgentOptions> options, LicenseStatusService licenses,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads,
            ProvisioningQueue queue, CancellationToken ct) =>
        {
            if (!licenses.Current().CanCreate)
                return Results.Conflict(ApiResponse.Error("License is not valid for migration.", licenses.Current()));
            var migrationSecret = await repository.GetMigrationSecretAsync(request.Precheck.SessionId, ct);
            // This applies the same rule as the precheck. The session and token come from the
            // embedded precheck, so execution cannot pass with a session different from the one
            // that was prechecked.
            if (!MigrationSecretEnvelope.IsValid(migrationSecret?.TransportToken)
                || !TransportTokenMatches(request.Precheck.TransportToken, migrationSecret!.TransportToken))
                return Results.BadRequest(ApiResponse.Error("Migration transport token is required.", licenses.Current()));
            // A missing VM is signalled by throwing KeyNotFoundException rather than returning a
            // result, so the response code depends on whatever handles exceptions in the pipeline.
            // Every vmRef route follows this pattern.
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            return Results.Ok(ApiResponse.Ok(await ExecutionTaskFactory.MigrateAsync(vm, request, repository, protectedPayloads, options.Value, queue, Auth.Subject(http), ct), licenses.Current()));
        });
        app.MapPost("/api/v1/vms/{vmRef}/console-sessions", async (string vmRef, HttpContext http, CreateConsoleSessionRequest request,
            IOptions<AgentOptions> options, LicenseStatusService licenses, AgentRepository repository, ConsoleSessionService consoleSessions, CancellationToken ct) =>
        {
            if (!licenses.Current().CanCreate)
                return Results.Conflict(ApiResponse.Error("License is not valid for console session creation.", licenses.Current()));
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            var context = ConsoleSessionContext.FromVm(vm, request, Auth.Subject(http), http.Connection.RemoteIpAddress);
            return Results.Ok(ApiResponse.Ok(await consoleSessions.CreateAsync(vmRef, request, options.Value, context, licenses.Current(), ct), licenses.Current()));
        });
        // The guid constraint rejects malformed ids at routing, yet the value still reaches the
        // service as a string.
        app.MapGet("/api/v1/console-sessions/{sessionId:guid}", (string sessionId, ConsoleSessionService consoleSessions) =>
            Results.Ok(ApiResponse.Ok(consoleSessions.Get(sessionId))));
        app.MapDelete("/api/v1/console-sessions/{sessionId:guid}", async (string sessionId, ConsoleSessionService consoleSessions, CancellationToken ct) =>
            Results.Ok(ApiResponse.Ok(await consoleSessions.CleanupAsync(sessionId, ct))));
        // GET covers HTTP/1.1 WebSocket upgrades, and CONNECT covers the HTTP/2 extended CONNECT
        // form. Removing either method breaks console clients on that protocol.
        app.MapMethods("/api/v1/console-sessions/{sessionId:guid}/signal", ["GET", "CONNECT"], async (string sessionId, HttpContext http, ConsoleSessionService consoleSessions, CancellationToken ct) =>
            await consoleSessions.RelayAsync(sessionId, http, ct));
        app.MapGet("/api/v1/tasks/{taskId:guid}", async (string taskId, AgentRepository repository, CancellationToken ct) =>
            Results.Ok(ApiResponse.Ok(await repository.GetTaskAsync(taskId, ct))));
        app.MapPost("/api/v1/tasks/{taskId:guid}/cleanup", async (string taskId, CleanupFailedTaskRequest request,
            FailedTaskCleanupService cleanup, CancellationToken ct) =>
            Results.Ok(ApiResponse.Ok(await cleanup.CleanupAsync(taskId, request, ct))));
        app.MapGet("/api/v1/vms/{vmRef}", async (string vmRef, AgentRepository repository, VmOperationsQueryService queries, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            return Results.Ok(ApiResponse.Ok(await queries.SummaryAsync(vm, ct)));
        });
        app.MapGet("/api/v1/vms/{vmRef}/hardware", async (string vmRef, AgentRepository repository, VmOperationsQueryService queries, StorageCapacityService storage, ILoggerFactory loggerFactory, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            var hardware = await queries.HardwareAsync(vm, ct);
            return Results.Ok(ApiResponse.Ok(await storage.AttachIfPossibleAsync(vm, hardware, ct)));
        });
        app.MapPost("/api/v1/vms/{vmRef}/hardware/resize/preview", async (string vmRef, HardwareResizeRequest request, AgentRepository repository, VmOperationsQueryService queries, ILoggerFactory loggerFactory, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            var preview = queries.PreviewHardwareResize(vm, request);
            return Results.Ok(ApiResponse.Ok(preview));
        });
        app.MapPost("/api/v1/vms/{vmRef}/hardware/resize", async (string vmRef, HttpContext http, HardwareResizeRequest request,
            IOptions<AgentOptions> options, LicenseStatusService licenses,
            AgentRepository repository, VmOperationsQueryService queries,
            ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            ILoggerFactory loggerFactory, CancellationToken ct) =>
        {
            if (!licenses.Current().CanCreate)
                return Results.Conflict(ApiResponse.Error("License is not valid for VM hardware resize.", licenses.Current()));
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            return Results.Ok(ApiResponse.Ok(await ExecutionTaskFactory.ResizeHardwareAsync(vm, request, repository, queries, protectedPayloads, options.Value, queue, Auth.Subject(http), ct), licenses.Current()));
        });
        app.MapGet("/api/v1/vms/{vmRef}/traffic", async (string vmRef, AgentRepository repository, VmOperationsQueryService queries, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            return Results.Ok(ApiResponse.Ok(await queries.TrafficAsync(vm, ct)));
        });
        app.MapGet("/api/v1/vms/{vmRef}/bandwidth", async (string vmRef, AgentRepository repository, BandwidthControlService bandwidth, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            return Results.Ok(ApiResponse.Ok(await bandwidth.StatusAsync(vm, ct)));
        });
        app.MapGet("/api/v1/vms/{vmRef}/security-policy", async (string vmRef, AgentRepository repository, SecurityPolicyService policy, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            return Results.Ok(ApiResponse.Ok(await policy.StatusAsync(vm, ct)));
        });
        app.MapGet("/api/v1/vms/{vmRef}/network-lock", async (string vmRef, AgentRepository repository, NetworkLockService networkLock, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            return Results.Ok(ApiResponse.Ok(await networkLock.StatusAsync(vm, ct)));
        });
        app.MapGet("/api/v1/vms/{vmRef}/metrics", async (string vmRef, AgentRepository repository, VmOperationsQueryService queries, ILoggerFactory loggerFactory, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            return Results.Ok(ApiResponse.Ok(await queries.MetricsAsync(vm, ct)));
        });
        // from and to are passed through as unparsed strings, and maxPoints may be null.
        // Interpretation of all three is left to the history service.
        app.MapGet("/api/v1/vms/{vmRef}/metrics/history", async (string vmRef, string? from, string? to, int? maxPoints, AgentRepository repository, VmMetricsHistoryService history, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            return Results.Ok(ApiResponse.Ok(await history.QueryAsync(vm, from, to, maxPoints, ct)));
        });
        // The disk expansion and IP expansion routes receive LicenseConflict, so their license
        // rejections are shaped by that helper.
        app.MapDiskExpansionEndpoints(LicenseConflict);
        app.MapGet("/api/v1/vms/{vmRef}/storage", async (string vmRef, AgentRepository repository, StorageCapacityService storage, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            return Results.Ok(ApiResponse.Ok(await storage.VmCapacityAsync(vm, ct)));
        });
        app.MapGet("/api/v1/vms/{vmRef}/snapshots", async (string vmRef, AgentRepository repository, VmOperationsQueryService queries, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            return Results.Ok(ApiResponse.Ok(await queries.SnapshotsAsync(vm, ct)));
        });
        app.MapGet("/api/v1/vms/{vmRef}/backups", async (string vmRef, AgentRepository repository, VmOperationsQueryService queries,
            IOptions<AgentOptions> options, ILoggerFactory loggerFactory, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            return Results.Ok(ApiResponse.Ok(await queries.BackupsAsync(vm, options.Value, ct)));
        });
        app.MapGet("/api/v1/vms/{vmRef}/backups/{name}", async (string vmRef, string name, AgentRepository repository, VmOperationsQueryService queries,
            IOptions<AgentOptions> options, ILoggerFactory loggerFactory, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            // The route value is unescaped once more and then reduced by SafeDisplayName before
            // the lookup. Read and preview routes therefore look up backups by the sanitized name,
            // not the raw one.
            var safeName = RestorePointPreviewService.SafeDisplayName(Uri.UnescapeDataString(name));
            return Results.Ok(ApiResponse.Ok(await queries.BackupAsync(vm, safeName, options.Value, ct)));
        });
        app.MapPost("/api/v1/vms/{vmRef}/backups/{name}/restore/preview", async (string vmRef, string name, AgentRepository repository, VmOperationsQueryService queries,
            IOptions<AgentOptions> options, ILoggerFactory loggerFactory, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            var safeName = RestorePointPreviewService.SafeDisplayName(Uri.UnescapeDataString(name));
            return Results.Ok(ApiResponse.Ok(await queries.BackupRestorePreviewAsync(vm, safeName, options.Value, ct)));
        });
        app.MapPost("/api/v1/vms", async (HttpContext http, IOptions<AgentOptions> options, AgentRepository repository, ProtectedPayloadStore protectedPayloads,
            ProvisioningQueue queue, LicenseStatusService licenses, StorageCapacityService storage, ILoggerFactory loggerFactory, CancellationToken ct) =>
        {
            if (!licenses.Current().CanCreate)
                return Results.Conflict(ApiResponse.Error("License is not valid for VM creation.", licenses.Current()));
            // The body is parsed from HttpContext rather than bound as a parameter. Validation
            // runs first, then the name uniqueness check, and only then is the job started, so a
            // rejected request queues nothing.
            var request = Auth.ParseBody<CreateVmRequest>(http);
            await request.Validate(options.Value);
            await repository.EnsureNameAvailableAsync(request.Name, ct);
            // The idempotency key comes from the request, so a retried create can be matched to
            // the task already started instead of starting another.
            return Results.Ok(ApiResponse.Ok(await storage.StartCreateVmAsync(request, options.Value, Auth.Subject(http), Auth.IdempotencyKey(http), repository, protectedPayloads, queue, ct), licenses.Current()));
        });
        app.MapPost("/api/v1/vms/{vmRef}/power", async (string vmRef, HttpContext http, PowerRequest request,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            IOptions<AgentOptions> options, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            // Power, remote access, delete, password, repair, reinstall, snapshot and backup
            // routes check no license before queuing.
            return Results.Ok(ApiResponse.Ok(await ExecutionTaskFactory.PowerAsync(vm, request, repository, protectedPayloads, queue, options.Value, Auth.Subject(http), ct)));
        });
        app.MapPost("/api/v1/vms/{vmRef}/bandwidth", async (string vmRef, HttpContext http, BandwidthLimitRequest request,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            IOptions<AgentOptions> options, LicenseStatusService licenses, BandwidthControlService bandwidth, CancellationToken ct) =>
        {
            if (!licenses.Current().CanManage)
                return Results.Conflict(ApiResponse.Error("License is not valid for VM bandwidth management.", licenses.Current()));
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            var precheck = await bandwidth.PrecheckAsync(vm, request, ct);
            // An unsupported precheck returns 409 with the precheck itself as the payload, so the
            // caller sees the reason. Nothing is queued in that case.
            if (!precheck.Supported) return Results.Conflict(ApiResponse.Error(precheck.Reason ?? "Bandwidth limit is unsupported.", precheck));
            return Results.Ok(ApiResponse.Ok(await ExecutionTaskFactory.SetBandwidthAsync(vm, request, repository, protectedPayloads, options.Value, queue, Auth.Subject(http), ct), licenses.Current()));
        });
        app.MapPut("/api/v1/vms/{vmRef}/remote-access", async (string vmRef, HttpContext http, RemoteAccessUpdateRequest request,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            IOptions<AgentOptions> options, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            return Results.Ok(ApiResponse.Ok(await ExecutionTaskFactory.UpdateRemoteAccessAsync(vm, request, repository, protectedPayloads, options.Value, queue, Auth.Subject(http), ct)));
        });
        app.MapPut("/api/v1/vms/{vmRef}/security-policy", async (string vmRef, HttpContext http, SecurityPolicyUpdateRequest request,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            IOptions<AgentOptions> options, LicenseStatusService licenses, SecurityPolicyService policy, CancellationToken ct) =>
        {
            if (!licenses.Current().CanManage)
                return Results.Conflict(ApiResponse.Error("License is not valid for VM security policy management.", licenses.Current()));
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            var precheck = await policy.PrecheckAsync(vm, request, ct);
            if (!precheck.Supported) return Results.Conflict(ApiResponse.Error(precheck.Reason ?? "Security policy is unsupported.", precheck));
            return Results.Ok(ApiResponse.Ok(await ExecutionTaskFactory.UpdateSecurityPolicyAsync(vm, request, repository, protectedPayloads, options.Value, queue, Auth.Subject(http), ct), licenses.Current()));
        });
        app.MapPut("/api/v1/vms/{vmRef}/network-lock", async (string vmRef, HttpContext http, NetworkLockUpdateRequest request,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            IOptions<AgentOptions> options, SecurityPolicyService policy, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            // The network lock precheck runs through the security policy service, not
            // NetworkLockService. Unlike bandwidth and policy updates, this route has no license
            // gate.
            var precheck = await policy.NetworkLockPrecheckAsync(vm, request, ct);
            if (!precheck.Supported) return Results.Conflict(ApiResponse.Error(precheck.Reason ?? "Network lock is unsupported.", precheck));
            return Results.Ok(ApiResponse.Ok(await ExecutionTaskFactory.UpdateNetworkLockAsync(vm, request, repository, protectedPayloads, options.Value, queue, Auth.Subject(http), ct)));
        });
        app.MapPost("/api/v1/vms/{vmRef}/delete", async (string vmRef, HttpContext http, DeleteVmRequest request,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            IOptions<AgentOptions> options, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            return Results.Ok(ApiResponse.Ok(await ExecutionTaskFactory.DeleteVmAsync(vm, request, repository, protectedPayloads, options.Value, queue, Auth.Subject(http), ct)));
        });
        app.MapPost("/api/v1/vms/{vmRef}/password", async (string vmRef, HttpContext http, ChangePasswordRequest request,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            IOptions<AgentOptions> options, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            return Results.Ok(ApiResponse.Ok(await ExecutionTaskFactory.ChangePasswordAsync(vm, request, repository, protectedPayloads, options.Value, queue, Auth.Subject(http), ct)));
        });
        app.MapPost("/api/v1/vms/{vmRef}/linux/access-repair", async (string vmRef, HttpContext http, LinuxAccessRepairRequest request,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            IOptions<AgentOptions> options, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            return Results.Ok(ApiResponse.Ok(await ExecutionTaskFactory.LinuxAccessRepairAsync(vm, request, repository, protectedPayloads, options.Value, queue, Auth.Subject(http), ct)));
        });
        app.MapPost("/api/v1/vms/{vmRef}/reinstall", async (string vmRef, HttpContext http, ReinstallVmRequest request,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            IOptions<AgentOptions> options, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            return Results.Ok(ApiResponse.Ok(await ExecutionTaskFactory.ReinstallAsync(vm, request, repository, protectedPayloads, options.Value, queue, Auth.Subject(http), ct)));
        });
        app.MapPost("/api/v1/vms/{vmRef}/snapshots", async (string vmRef, HttpContext http, CreateSnapshotRequest request,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            IOptions<AgentOptions> options, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            return Results.Ok(ApiResponse.Ok(await ExecutionTaskFactory.SnapshotAsync(vm, request, repository, protectedPayloads, options.Value, queue, Auth.Subject(http), ct)));
        });
        app.MapPost("/api/v1/vms/{vmRef}/snapshots/{name}/restore", async (string vmRef, string name, HttpContext http, RestoreSnapshotRequest request,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            IOptions<AgentOptions> options, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            // The name is unescaped and passed on as-is, with no SafeDisplayName step. The same
            // applies to snapshot delete, backup delete and the restore dry-run.
            return Results.Ok(ApiResponse.Ok(await ExecutionTaskFactory.RestoreSnapshotAsync(vm, Uri.UnescapeDataString(name), request, repository, protectedPayloads, options.Value, queue, Auth.Subject(http), ct)));
        });
        app.MapDelete("/api/v1/vms/{vmRef}/snapshots/{name}", async (string vmRef, string name, HttpContext http,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            IOptions<AgentOptions> options, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            return Results.Ok(ApiResponse.Ok(await ExecutionTaskFactory.RemoveSnapshotAsync(vm, Uri.UnescapeDataString(name), repository, protectedPayloads, options.Value, queue, Auth.Subject(http), ct)));
        });
        app.MapPost("/api/v1/vms/{vmRef}/backups", async (string vmRef, HttpContext http, CreateBackupRequest request,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            IOptions<AgentOptions> options, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            return Results.Ok(ApiResponse.Ok(await ExecutionTaskFactory.BackupAsync(vm, request, repository, protectedPayloads, options.Value, queue, Auth.Subject(http), ct)));
        });
        app.MapDelete("/api/v1/vms/{vmRef}/backups/{name}", async (string vmRef, string name, HttpContext http,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            IOptions<AgentOptions> options, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            return Results.Ok(ApiResponse.Ok(await ExecutionTaskFactory.RemoveBackupAsync(vm, Uri.UnescapeDataString(name), repository, protectedPayloads, options.Value, queue, Auth.Subject(http), ct)));
        });
        app.MapPost("/api/v1/vms/{vmRef}/backups/{name}/restore/dry-run", async (string vmRef, string name, HttpContext http,
            BackupRestoreDryRunRequest request,
            AgentRepository repository, ProtectedPayloadStore protectedPayloads, ProvisioningQueue queue,
            IOptions<AgentOptions> options, CancellationToken ct) =>
        {
            var vm = await repository.FindVmAsync(vmRef, ct)
                     ?? throw new KeyNotFoundException($"VM {vmRef} not found.");
            return Results.Ok(ApiResponse.Ok(await ExecutionTaskFactory.BackupRestoreDryRunAsync(vm, Uri.UnescapeDataString(name), request, repository, protectedPayloads, options.Value, queue, Auth.Subject(http), ct)));
        });
        app.MapIpExpansionEndpoints(LicenseConflict);
        // RunAsync starts the hosted services and listeners and returns only on shutdown.
        await app.RunAsync();
    }
}
