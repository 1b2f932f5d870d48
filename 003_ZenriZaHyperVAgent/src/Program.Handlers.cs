/*
 * Maps HTTP requests onto agent services for storage capacity, licensing, templates, capability
 * reports, VM migration, console sessions and tasks, and turns service results and exceptions into
 * IResult responses. The receive-session, precheck, execute and console-create endpoints first
 * call RequireForMutation with a feature name, and a non-null result ends the request before any
 * VM lookup or validation. Receive-session, precheck and execute each split into a private gated
 * handler and an internal method that holds the normalization, validation and service call. Those
 * internal methods normalize the request in place, merge ValidationDetails output with extra field
 * checks into one dictionary, and reject all problems together through RequestInvalid before any
 * service runs. The migration transfer endpoints forward the X-Transfer-Token header and the
 * caller's remote address to OfflineMigrationReceiveService and send every exception through
 * MapException.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.Json;
using ZenriZa.HyperV.Agent;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;
using ZenriZa.HyperV.Agent.Security;
using ZenriZa.HyperV.Agent.Services;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Options;

public partial class Program
{
    /// <summary>
    /// Builds one capacity snapshot per storage profile, so the response lists configured profiles
    /// and never ad-hoc paths.
    /// </summary>
    private static async Task<IResult> HandleSystemStorageCapacityAsync(
        StorageCapacityService storage,
        IOptions<AgentOptions> configured,
        CancellationToken cancellationToken)
    {
        var items = new List<StorageCapacitySnapshot>();
        // When StorageProfiles is empty, a lookup for "default" is tried. If it finds nothing, the
        // list stays empty, the loop never runs, and the response is an empty items array rather
        // than an error.
        var profiles = configured.Value.StorageProfiles.Count > 0
            ? configured.Value.StorageProfiles
            : configured.Value.FindStorageProfile("default") is { } defaultProfile
                ? new List<StorageProfileDefinition> { defaultProfile }
                : new List<StorageProfileDefinition>();
        // Profiles are queried one at a time in configuration order, so the items come back in
        // that order and total latency is the sum of the individual calls.
        foreach (var profile in profiles)
        {
            items.Add(await storage.GetProfileAsync(profile.StorageProfileId, cancellationToken));
        }

        // observedAt is taken after every profile has been read, so it marks the end of the
        // sampling, not its start.
        return Results.Ok(new
        {
            items,
            observedAt = DateTimeOffset.UtcNow,
        });
    }

    private static IResult HandleLicenseStatus(LicenseStatusService license)
        => Results.Ok(license.GetStatus());

    /// <summary>
    /// The deactivation result carries its own HTTP status, which is passed through unchanged, so
    /// both success and refusal codes are decided by LicenseStatusService.
    /// </summary>
    private static async Task<IResult> HandleDeactivateLicenseAsync(
        LicenseDeactivationCommand request,
        LicenseStatusService license,
        CancellationToken cancellationToken)
    {
        var result = await license.DeactivateCurrentNodeAsync(request, cancellationToken);
        return Results.Json(result, statusCode: result.StatusCode);
    }

    /// <summary>
    /// The catalog is rebuilt from the current options on each call; nothing is cached here between
    /// requests.
    /// </summary>
    private static IResult HandleListTemplates(IOptions<AgentOptions> configured)
        => Results.Ok(new { items = TemplateCatalog.List(configured.Value) });

    private static IResult HandleGetTemplateDiagnostics(IOptions<AgentOptions> configured)
        => Results.Ok(TemplateCatalog.GetDiagnostics(configured.Value));

    /// <summary>
    /// Runs the same two catalog reads as the list and diagnostics endpoints and merges them. The
    /// items are wrapped as { items = [...] } so this field matches the list endpoint's whole body.
    /// triggered is a literal and is always true.
    /// </summary>
    private static IResult HandleTriggerTemplateDiscovery(IOptions<AgentOptions> configured)
    {
        var diagnostics = TemplateCatalog.GetDiagnostics(configured.Value);
        return Results.Ok(new
        {
            triggered = true,
            triggeredAt = DateTimeOffset.UtcNow,
            reason = "Template discovery is scan-based. This endpoint performs an immediate safe scan and returns the current catalog diagnostics.",
            items = new { items = TemplateCatalog.List(configured.Value) },
            diagnostics,
        });
    }

    private static IResult HandleGetBandwidthCapabilities(BandwidthControlService bandwidth)
        => Results.Ok(bandwidth.GetCapabilities());

    private static async Task<IResult> HandleGetSecurityPolicyCapabilitiesAsync(
        SecurityPolicyService securityPolicy,
        CancellationToken cancellationToken)
    {
        try
        {
            return Results.Ok(await securityPolicy.GetCapabilitiesAsync(cancellationToken));
        }
        catch (ProvisioningException ex)
        {
            // Only ProvisioningException becomes a 503, using the exception's own code and
            // retryable flag. Any other exception type is not caught here.
            return Results.Json(CoreError(ex.Code, ex.Message, ex.Retryable), statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }

    /// <summary>
    /// A fixed literal with no service or host query behind it, so it reports the same values on
    /// every host whatever its actual state.
    /// </summary>
    private static IResult HandleGetVirtualNicPolicyCapabilities()
        => Results.Ok(new
        {
            supported = true,
            backend = "hyperv-extended-port-acl",
            scope = "external",
            directions = new[] { "inbound", "outbound" },
            defaultAction = "deny",
            observedStateRequired = true,
            maxResults = 300,
            partialApply = false,
            rollbackOnFailure = false,
            policyVersionRequired = true,
            vmNameCurrentValueRequired = true,
        });

    private static IResult HandleGetConsoleCapabilities(ConsoleSessionService console)
        => Results.Ok(console.GetCapabilities());

    private static async Task<IResult> HandleGetMigrationCapabilitiesAsync(
        LiveMigrationPrecheckService migration,
        CancellationToken cancellationToken)
    {
        try
        {
            return Results.Ok(await migration.GetCapabilitiesAsync(cancellationToken));
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException from the capability probe is reported as a retryable
            // 503 with the fixed code MIGRATION_PRECHECK_UNAVAILABLE.
            return Results.Json(CoreError("MIGRATION_PRECHECK_UNAVAILABLE", ex.Message, true), statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }

    private static async Task<IResult> HandleCreateMigrationReceiveSessionAsync(
        CreateMigrationReceiveSessionRequest request,
        HttpContext context,
        IOptions<AgentOptions> configured,
        LicenseStatusService license,
        OfflineMigrationReceiveService receive,
        CancellationToken cancellationToken)
    {
        // The receive side is gated on the same "liveMigration" feature as the sending endpoints.
        var blocked = RequireForMutation(configured.Value, license, "liveMigration");
        if (blocked is not null)
            return blocked;
        return await CreateMigrationReceiveSessionAsync(request, context, receive, cancellationToken);
    }

    /// <summary>
    /// The work of POST /api/v1/migration-receive-sessions behind its licence gate: validates the
    /// request and opens the receive session.
    /// </summary>
    internal static async Task<IResult> CreateMigrationReceiveSessionAsync(
        CreateMigrationReceiveSessionRequest request,
        HttpContext context,
        OfflineMigrationReceiveService receive,
        CancellationToken cancellationToken)
    {
        // Null collections are replaced before validation so the loop below and the service can
        // iterate them without null checks. The replacement dictionary ignores key case.
        request.SwitchMappings ??= new(StringComparer.OrdinalIgnoreCase);
        request.AllowedSourceCidrs ??= Array.Empty<string>();
        // ValidationDetails returns a mutable dictionary, and the checks below add entries to it
        // so every problem is reported in one response.
        var validationErrors = ValidationDetails(request);
        if (!string.IsNullOrWhiteSpace(request.DestinationStoragePath) &&
            !MatchesVmName(request.DestinationStoragePath, request.VmName))
        {
            // The path check runs only when a path was supplied; whether an empty path is
            // acceptable is left to ValidationDetails.
            validationErrors["destinationStoragePath"] = ["DestinationStoragePath must be a local absolute path whose final directory equals vmName."];
        }
        // Source and destination checks write to the same "switchMappings.<key>" entry. When both
        // sides fail, only the destination message remains.
        foreach (var mapping in request.SwitchMappings)
        {
            if (!IsSafeVmName(mapping.Key))
                validationErrors["switchMappings." + mapping.Key] = ["Switch mapping source contains unsupported characters."];
            if (!IsSafeVmName(mapping.Value))
                validationErrors["switchMappings." + mapping.Key] = ["Switch mapping destination contains unsupported characters."];
        }
        // Any validation error returns before the service is called, so no session is created for
        // an invalid request.
        if (validationErrors.Count > 0)
            return RequestInvalid(validationErrors);

        try
        {
            // A missing Idempotency-Key header yields an empty string, not null, and the service
            // receives that empty string.
            var idempotencyKey = context.Request.Headers["Idempotency-Key"].ToString();
            // The request body's SHA-256 is read from HttpContext.Items. When nothing is stored
            // under that key, an empty string is passed instead.
            var bodyHash = context.Items["ZenriZa.BodySha256"] as string ?? string.Empty;
            return Results.Ok(await receive.CreateAsync(request, idempotencyKey, bodyHash, cancellationToken));
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, goes through MapException so the status
            // code is chosen in one place for all transfer endpoints.
            return MapException(ex);
        }
    }

    /// <summary>
    /// Every transfer step after creation authenticates through the X-Transfer-Token header
    /// together with the caller's IP address. Session lookup, the token check and the address check
    /// all happen inside the service.
    /// </summary>
    private static async Task<IResult> HandleGetMigrationReceiveSessionAsync(
        string sessionId,
        HttpContext context,
        OfflineMigrationReceiveService receive,
        CancellationToken cancellationToken)
    {
        try
        {
            return Results.Ok(await receive.GetStatusAsync(
                sessionId,
                context.Request.Headers["X-Transfer-Token"].ToString(),
                context.Connection.RemoteIpAddress,
                cancellationToken));
        }
        catch (Exception ex)
        {
            return MapException(ex);
        }
    }

    private static async Task<IResult> HandlePutMigrationManifestAsync(
        string sessionId,
        HttpContext context,
        MigrationTransferManifest manifest,
        OfflineMigrationReceiveService receive,
        CancellationToken cancellationToken)
    {
        // The manifest is validated before the service runs, so a malformed manifest gets a 400
        // whatever the state of the session or token.
        var errors = ValidationDetails(manifest);
        if (errors.Count > 0)
            return RequestInvalid(errors);
        try
        {
            return Results.Ok(await receive.PutManifestAsync(
                sessionId,
                context.Request.Headers["X-Transfer-Token"].ToString(),
                context.Connection.RemoteIpAddress,
                manifest,
                cancellationToken));
        }
        catch (Exception ex)
        {
            return MapException(ex);
        }
    }

    private static async Task<IResult> HandleGetMigrationFileStatusAsync(
        string sessionId,
        string fileId,
        HttpContext context,
        OfflineMigrationReceiveService receive,
        CancellationToken cancellationToken)
    {
        try
        {
            return Results.Ok(await receive.GetFileStatusAsync(
                sessionId,
                fileId,
                context.Request.Headers["X-Transfer-Token"].ToString(),
                context.Connection.RemoteIpAddress,
                cancellationToken));
        }
        catch (Exception ex)
        {
            return MapException(ex);
        }
    }

    /// <summary>
    /// Streams one chunk straight from the request body. The offset, the claimed X-Chunk-SHA256 and
    /// the Content-Length (null when absent) go to the service, which reads the stream, so nothing
    /// is buffered here.
    /// </summary>
    private static async Task<IResult> HandlePutMigrationChunkAsync(
        string sessionId,
        string fileId,
        long offset,
        HttpContext context,
        OfflineMigrationReceiveService receive,
        CancellationToken cancellationToken)
    {
        try
        {
            return Results.Ok(await receive.AppendChunkAsync(
                sessionId,
                fileId,
                offset,
                context.Request.Headers["X-Chunk-SHA256"].ToString(),
                context.Request.Headers["X-Transfer-Token"].ToString(),
                context.Connection.RemoteIpAddress,
                context.Request.Body,
                context.Request.ContentLength,
                cancellationToken));
        }
        catch (Exception ex)
        {
            return MapException(ex);
        }
    }

    /// <summary>
    /// Commit and activate differ only in the service call; both share the header, address and
    /// exception mapping used by the other transfer steps.
    /// </summary>
    private static async Task<IResult> HandleCommitMigrationSessionAsync(
        string sessionId,
        HttpContext context,
        OfflineMigrationReceiveService receive,
        CancellationToken cancellationToken)
    {
        try
        {
            return Results.Ok(await receive.CommitAsync(
                sessionId,
                context.Request.Headers["X-Transfer-Token"].ToString(),
                context.Connection.RemoteIpAddress,
                cancellationToken));
        }
        catch (Exception ex)
        {
            return MapException(ex);
        }
    }

    private static async Task<IResult> HandleActivateMigrationSessionAsync(
        string sessionId,
        HttpContext context,
        OfflineMigrationReceiveService receive,
        CancellationToken cancellationToken)
    {
        try
        {
            return Results.Ok(await receive.ActivateAsync(
                sessionId,
                context.Request.Headers["X-Transfer-Token"].ToString(),
                context.Connection.RemoteIpAddress,
                cancellationToken));
        }
        catch (Exception ex)
        {
            return MapException(ex);
        }
    }

    private static async Task<IResult> HandleAbortMigrationSessionAsync(
        string sessionId,
        HttpContext context,
        OfflineMigrationReceiveService receive,
        CancellationToken cancellationToken)
    {
        try
        {
            await receive.AbortAsync(
                sessionId,
                context.Request.Headers["X-Transfer-Token"].ToString(),
                context.Connection.RemoteIpAddress,
                cancellationToken);
            // A successful abort returns 204 with no body. Failures still go through MapException
            // like the other transfer steps.
            return Results.NoContent();
        }
        catch (Exception ex)
        {
            return MapException(ex);
        }
    }

    private static async Task<IResult> HandleMigrationPrecheckAsync(
        string vmRef,
        MigrationPrecheckRequest request,
        IOptions<AgentOptions> configured,
        LicenseStatusService license,
        AgentRepository repo,
        LiveMigrationPrecheckService migration,
        CancellationToken cancellationToken)
    {
        var blocked = RequireForMutation(configured.Value, license, "liveMigration");
        if (blocked is not null)
            return blocked;
        return await MigrationPrecheckAsync(vmRef, request, repo, migration, cancellationToken);
    }

    /// <summary>
    /// The work of POST /api/v1/vms/{vmRef}/migration/precheck behind its licence gate: validates
    /// the request and runs the precheck on the VM.
    /// </summary>
    internal static async Task<IResult> MigrationPrecheckAsync(
        string vmRef,
        MigrationPrecheckRequest request,
        AgentRepository repo,
        LiveMigrationPrecheckService migration,
        CancellationToken cancellationToken)
    {
        // The VM is resolved before anything else, so an unknown vmRef gets 404 even when the body
        // is also invalid.
        var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
        if (vm is null)
        {
            return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist."));
        }

        // Inputs are normalized in place before validation, so ValidationDetails and the service see
        // trimmed values and a lower-case mode that defaults to "live".
        request.DestinationHost = request.DestinationHost?.Trim() ?? string.Empty;
        request.DestinationStorageRoot = request.DestinationStorageRoot?.Trim() ?? string.Empty;
        // Mode normalization example: null or "  " becomes "live", and " Offline " becomes
        // "offline".
        request.Mode = string.IsNullOrWhiteSpace(request.Mode) ? "live" : request.Mode.Trim().ToLowerInvariant();
        request.SwitchMappings ??= new(StringComparer.OrdinalIgnoreCase);
        var errors = ValidationDetails(request);
        // The storage root is only matched against the VM name when one was given. An empty root
        // passes here and is left to ValidationDetails.
        if (!string.IsNullOrWhiteSpace(request.DestinationStorageRoot) && !MatchesVmName(request.DestinationStorageRoot, vm.Name))
        {
            errors["destinationStorageRoot"] = ["DestinationStorageRoot must be a local absolute path whose final directory equals the VM name."];
        }
        foreach (var mapping in request.SwitchMappings)
        {
            if (!IsSafeVmName(mapping.Key))
                errors["switchMappings." + mapping.Key] = ["Switch mapping source contains unsupported characters."];
            if (!IsSafeVmName(mapping.Value))
                errors["switchMappings." + mapping.Key] = ["Switch mapping destination contains unsupported characters."];
        }
        if (errors.Count > 0)
            return RequestInvalid(errors);

        try
        {
            // Both the caller's vmRef and the resolved VM name are passed, and name-based checks
            // in the service use the latter.
            return Results.Ok(await migration.PrecheckAsync(vmRef, vm.Name, request, cancellationToken));
        }
        catch (InvalidOperationException ex)
        {
            // Precheck failures surfaced as InvalidOperationException become a retryable 503
            // rather than a validation error.
            return Results.Json(CoreError("MIGRATION_PRECHECK_FAILED", ex.Message, true), statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }

    private static async Task<IResult> HandleExecuteMigrationAsync(
        string vmRef,
        HttpContext context,
        MigrationExecuteRequest request,
        IOptions<AgentOptions> configured,
        LicenseStatusService license,
        AgentRepository repo,
        ProtectedPayloadStore payloadStore,
        ProvisioningQueue queue,
        CancellationToken cancellationToken)
    {
        var blocked = RequireForMutation(configured.Value, license, "liveMigration");
        if (blocked is not null)
            return blocked;
        return await QueueMigrationAsync(vmRef, context, request, configured, repo, payloadStore, queue, cancellationToken);
    }

    /// <summary>
    /// The work of POST /api/v1/vms/{vmRef}/migration behind its licence gate: validates the
    /// request and queues the migration task.
    /// </summary>
    internal static async Task<IResult> QueueMigrationAsync(
        string vmRef,
        HttpContext context,
        MigrationExecuteRequest request,
        IOptions<AgentOptions> configured,
        AgentRepository repo,
        ProtectedPayloadStore payloadStore,
        ProvisioningQueue queue,
        CancellationToken cancellationToken)
    {
        // Resolution happens before normalization, so a request for an unknown VM returns 404
        // without its body being examined.
        var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
        if (vm is null)
        {
            return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist."));
        }

        request.ConfirmVmId = request.ConfirmVmId?.Trim() ?? string.Empty;
        request.DestinationHost = request.DestinationHost?.Trim() ?? string.Empty;
        request.DestinationStoragePath = request.DestinationStoragePath?.Trim() ?? string.Empty;
        request.Mode = string.IsNullOrWhiteSpace(request.Mode) ? "live" : request.Mode.Trim().ToLowerInvariant();
        request.DestinationAgentBaseUrl = request.DestinationAgentBaseUrl?.Trim().TrimEnd('/') ?? string.Empty;
        request.DestinationSessionId = request.DestinationSessionId?.Trim() ?? string.Empty;
        request.DestinationTransferToken = request.DestinationTransferToken?.Trim() ?? string.Empty;
        request.SwitchMappings ??= new(StringComparer.OrdinalIgnoreCase);
        var errors = ValidationDetails(request);
        // The confirmation may repeat the display ID, the VM name or the internal ID, compared
        // without regard to case. Any one match is enough.
        if (!string.Equals(request.ConfirmVmId, VmDisplayId(vm), StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(request.ConfirmVmId, vm.Name, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(request.ConfirmVmId, vm.Id, StringComparison.OrdinalIgnoreCase))
            errors["confirmVmId"] = ["confirmVmId must match the requested VM."];
        // Unlike the precheck, the destination path is checked even when empty, so its result for
        // an empty path decides whether such a request can pass.
        if (!MatchesVmName(request.DestinationStoragePath, vm.Name))
            errors["destinationStoragePath"] = ["DestinationStoragePath must be a local absolute path whose final directory equals the VM name."];
        // The three destination fields are checked only in offline mode. For live mode they are
        // normalized but not required.
        if (request.Mode.Equals("offline", StringComparison.OrdinalIgnoreCase))
        {
            if (!Uri.TryCreate(request.DestinationAgentBaseUrl, UriKind.Absolute, out var destination) ||
                destination.Scheme != Uri.UriSchemeHttps && (destination.Scheme != Uri.UriSchemeHttp || !destination.IsLoopback))
                errors["destinationAgentBaseUrl"] = ["Offline migration requires an HTTPS destination Agent URL; HTTP is allowed only for loopback testing."];
            if (!Guid.TryParse(request.DestinationSessionId, out _))
                errors["destinationSessionId"] = ["A valid destination receive session ID is required for offline migration."];
            // The bounds are inclusive: a 31-character token is rejected, while tokens of 32 to
            // 256 characters pass.
            if (request.DestinationTransferToken.Length is < 32 or > 256)
                errors["destinationTransferToken"] = ["A valid one-time destination transfer token is required for offline migration."];
        }
        foreach (var mapping in request.SwitchMappings)
        {
            if (!IsSafeVmName(mapping.Key))
                errors["switchMappings." + mapping.Key] = ["Switch mapping source contains unsupported characters."];
            if (!IsSafeVmName(mapping.Value))
                errors["switchMappings." + mapping.Key] = ["Switch mapping destination contains unsupported characters."];
        }
        if (errors.Count > 0)
            return RequestInvalid(errors);

        // The migration is not run here. A management task is stored in state "queued" with the
        // request as its payload, and the queue's worker carries it out later.
        return await CreateManagementTaskForVmAsync(
            vm,
            "migration",
            request,
            context,
            repo,
            payloadStore,
            queue,
            configured.Value,
            cancellationToken,
            "queued",
            null,
            null);
    }

    private static async Task<IResult> HandleCreateConsoleSessionAsync(
        string vmRef,
        HttpContext context,
        CreateConsoleSessionRequest request,
        IOptions<AgentOptions> configured,
        LicenseStatusService license,
        AgentRepository repo,
        ConsoleSessionService console,
        CancellationToken cancellationToken)
    {
        // The gate runs before the VM lookup, so a blocked feature hides whether the VM exists.
        var blocked = RequireForMutation(configured.Value, license, "console");
        if (blocked is not null)
            return blocked;

        var vm = await repo.ResolveVmAsync(vmRef, cancellationToken);
        // A VM whose state is "Deleted" in any letter case is treated the same as a missing one.
        if (vm is null || vm.State.Equals("Deleted", StringComparison.OrdinalIgnoreCase))
        {
            return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist."));
        }

        var idempotencyKey = context.Request.Headers["Idempotency-Key"].ToString();
        var bodyHash = context.Items["ZenriZa.BodySha256"] as string ?? string.Empty;
        try
        {
            var response = await console.CreateAsync(vm, request, idempotencyKey, bodyHash, cancellationToken);
            // no-store is set only on the 201 path, keeping the session response, which may hold
            // connection details, out of caches.
            context.Response.Headers.CacheControl = "no-store";
            return Results.Json(response, statusCode: StatusCodes.Status201Created);
        }
        catch (ConsoleSessionException ex)
        {
            // ConsoleSessionException carries its own status code, so conflicts, limits and
            // similar refusals keep the status the service chose.
            return Results.Json(CoreError(ex.Code, ex.Message), statusCode: ex.StatusCode);
        }
    }

    /// <summary>
    /// GetStatus returns null for an unknown ID, which is mapped to 404. The call is synchronous
    /// despite the method name.
    /// </summary>
    private static IResult HandleGetConsoleSessionAsync(string sessionId, ConsoleSessionService console)
        => console.GetStatus(sessionId) is { } status
            ? Results.Ok(status)
            : Results.NotFound(CoreError("CONSOLE_SESSION_NOT_FOUND", "The console session does not exist."));

    private static async Task<IResult> HandleCloseConsoleSessionAsync(
        string sessionId,
        ConsoleSessionService console,
        CancellationToken cancellationToken)
    {
        // CloseAsync signals an unknown session with null, which becomes 404. Any other result is
        // returned as 200.
        var response = await console.CloseAsync(sessionId, cancellationToken);
        return response is null
            ? Results.NotFound(CoreError("CONSOLE_SESSION_NOT_FOUND", "The console session does not exist."))
            : Results.Ok(response);
    }

    /// <summary>
    /// Returns no IResult because the service works with the HttpContext directly and produces the
    /// whole response itself.
    /// </summary>
    private static async Task HandleConsoleSignalAsync(
        string sessionId,
        HttpContext context,
        ConsoleSessionService console,
        CancellationToken cancellationToken)
    {
        await console.HandleSignalAsync(context, sessionId, cancellationToken);
    }

    private static async Task<IResult> HandleGetTaskAsync(
        string taskId,
        AgentRepository repo,
        CancellationToken cancellationToken)
    {
        // The task row is the only required record. Its VM is fetched afterwards and may be gone.
        var task = await repo.GetTaskAsync(taskId, cancellationToken);
        if (task is null)
        {
            return Results.NotFound(CoreError("TASK_NOT_FOUND", "The requested task does not exist."));
        }

        // When the VM row no longer exists, vmId falls back to the raw internal ID and vmName and
        // orderId serialize as null.
        var vm = await repo.GetVmAsync(task.VmId, cancellationToken);
        // Stored result JSON is parsed into a JsonElement so it is emitted as a nested object
        // rather than an escaped string. A null column stays null.
        object? result = task.ResultJson is null ? null : JsonSerializer.Deserialize<JsonElement>(task.ResultJson);
        // status and state carry the same raw value, and executionStatus is derived from it by
        // TaskExecutionStatus.Resolve.
        return Results.Ok(new
        {
            id = task.Id,
            vmId = vm is null ? task.VmId : VmDisplayId(vm),
            internalVmId = task.VmId,
            vmName = vm?.Name,
            orderId = vm?.OrderId,
            action = task.Action,
            status = task.Status,
            state = task.Status,
            executionStatus = TaskExecutionStatus.Resolve(task.Status),
            stage = task.Stage,
            progress = task.Progress,
            attempt = task.Attempt,
            maxAttempts = task.MaxAttempts,
            errorCode = task.ErrorCode,
            errorMessage = task.ErrorMessage,
            result,
            createdAt = task.CreatedAt,
            updatedAt = task.UpdatedAt,
        });
    }

    private static async Task<IResult> HandleCleanupFailedTaskAsync(
        string taskId,
        CleanupFailedTaskRequest request,
        FailedTaskCleanupService cleanup,
        CancellationToken cancellationToken)
    {
        // Cleanup is destructive, so the body must repeat the route's task ID and give the
        // internal VM ID as a UUID. All failed checks are returned together.
        var errors = ValidationDetails(request);
        // The route ID is repeated in the body as a deliberate confirmation; ValidationDetails runs
        // first, so ConfirmTaskId is presumed non-null at this point.
        if (!request.ConfirmTaskId.Equals(taskId, StringComparison.OrdinalIgnoreCase))
            errors["confirmTaskId"] = ["ConfirmTaskId must equal the taskId in the route."];
        if (!Guid.TryParse(request.ConfirmInternalVmId, out _))
            errors["confirmInternalVmId"] = ["ConfirmInternalVmId must be a UUID."];
        if (errors.Count > 0) return RequestInvalid(errors);
        try
        {
            // CleanupAsync can report a replay of an earlier cleanup through result.Replayed, and
            // that replay is still answered with 200.
            var result = await cleanup.CleanupAsync(taskId, request, cancellationToken);
            // The deleted flags are literal true values. Only the identifiers, the replay flag and
            // the timestamp come from the cleanup result.
            return Results.Ok(new
            {
                accepted = true,
                replayed = result.Replayed,
                taskId = result.TaskId,
                internalVmId = result.InternalVmId,
                orderId = result.OrderId,
                vmName = result.VmName,
                cleanedAt = result.CleanedAt,
                deleted = new
                {
                    hypervVm = true,
                    registryRow = true,
                    vhdRoot = true,
                    trackedPayloads = true,
                },
            });
        }
        catch (AgentNotFoundException ex)
        {
            // A missing task or VM maps to 404 and a state that forbids cleanup maps to 409, each
            // keeping the exception's own code. Other exceptions are not caught here.
            return Results.NotFound(CoreError(ex.Code, ex.Message));
        }
        catch (AgentConflictException ex)
        {
            return Results.Conflict(CoreError(ex.Code, ex.Message));
        }
    }
}
