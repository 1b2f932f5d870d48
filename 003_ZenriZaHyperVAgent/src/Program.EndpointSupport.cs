/*
 * Shared helpers for the agent's HTTP endpoints: they turn agent exceptions and license state into
 * JSON error envelopes, read and validate create-VM and resize requests, check VM names and paths,
 * and log rejected create requests using only sanitized metadata. CreateManagementTaskAsync
 * resolves a VM and hands it to CreateManagementTaskForVmAsync. That method checks the
 * Idempotency-Key header and the body hash stored in HttpContext.Items, and maps the VM's NICs to
 * configured networks. It then creates or replays a task row and, for new tasks only, saves the
 * protected payload before enqueueing the task id.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;
using ZenriZa.HyperV.Agent.Security;
using ZenriZa.HyperV.Agent.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Extensions.FileProviders;
using Microsoft.Net.Http.Headers;
using ZenriZa.HyperV.Agent;

public partial class Program
{
/// <summary>
/// Every error body in this class uses this envelope; retryable defaults to false, so callers opt
/// in for transient failures.
/// </summary>
internal static ApiErrorEnvelope CoreError(string code, string message, bool retryable = false) =>
    new(new ApiError(code, message, retryable));

/// <summary>
/// Known agent exceptions keep their own code and message. A ProvisioningException becomes 503 when
/// retryable and 400 otherwise. Any other exception becomes a fixed retryable 500 whose text does
/// not include the exception's message.
/// </summary>
internal static IResult MapException(Exception exception) => exception switch
{
    AgentUnauthorizedException auth => Results.Json(CoreError(auth.Code, auth.Message), statusCode: StatusCodes.Status401Unauthorized),
    AgentNotFoundException missing => Results.NotFound(CoreError(missing.Code, missing.Message)),
    AgentConflictException conflict => Results.Conflict(CoreError(conflict.Code, conflict.Message)),
    ProvisioningException provisioning => Results.Json(CoreError(provisioning.Code, provisioning.Message, provisioning.Retryable), statusCode: provisioning.Retryable ? StatusCodes.Status503ServiceUnavailable : StatusCodes.Status400BadRequest),
    _ => Results.Json(CoreError("MIGRATION_RECEIVE_FAILED", "The destination migration operation failed.", true), statusCode: StatusCodes.Status500InternalServerError)
};

/// <summary>
/// Returns null to let the mutation proceed, or an IResult the endpoint should return as-is. The
/// checks run in order: enforcement mode, per-feature requirement, status enabled, "starting",
/// licensed feature, server unavailable, then the specific denial.
/// </summary>
internal static IResult? RequireForMutation(
    AgentOptions options,
    LicenseStatusService license,
    string feature)
{
    // Outside an enabled "enforce" mode, nothing is ever blocked.
    if (!options.License.Enabled
        || options.License.NormalizedMode != "enforce")
    {
        return null;
    }

    // Each feature name yields the option flag, the key looked up in status.Features, and the
    // label used in messages. For example, "bandwidth" looks up "bandwidthControl". An
    // unrecognized feature gets required=false and is therefore always allowed.
    var (required, key, label) = feature switch
    {
        "provision" => (options.License.RequireValidLicenseForProvision, "provisioning", "provisioning"),
        "console" => (options.License.RequireValidLicenseForConsole, "console", "console"),
        "bandwidth" => (options.License.RequireValidLicenseForBandwidth, "bandwidthControl", "bandwidth control"),
        "securityGroups" => (options.License.RequireValidLicenseForSecurityGroups, "securityGroups", "security groups"),
        "liveMigration" => (options.License.RequireValidLicenseForLiveMigration, "liveMigration", "live migration"),
        _ => (false, feature, feature)
    };
    if (!required)
    {
        return null;
    }

    var status = license.GetStatus();
    // A disabled status means licensing is off at runtime, so the request passes.
    if (!status.Enabled)
    {
        return null;
    }

    // This is checked before validity so that a refresh still in progress yields a retryable 503
    // rather than a permanent 403.
    if (status.Status.Equals("starting", StringComparison.OrdinalIgnoreCase))
    {
        return Results.Json(
            CoreError(
                "LICENSE_STATUS_PENDING",
                "License status is still being refreshed. Please retry shortly.",
                true),
            statusCode: StatusCodes.Status503ServiceUnavailable);
    }

    // A valid or grace-period license passes only if the feature key is present and true.
    if ((status.Valid || status.InGracePeriod)
        && status.Features.TryGetValue(key, out var licensed)
        && licensed)
    {
        return null;
    }

    // A valid or grace-period license with the key missing or false is a permanent 403. Past this
    // block, only statuses that are neither valid nor in grace remain.
    if ((status.Valid || status.InGracePeriod)
        && (!status.Features.TryGetValue(key, out var negative) || !negative))
    {
        return Results.Json(
            CoreError(
                "LICENSE_FEATURE_NOT_LICENSED",
                $"The current license does not include {label}.",
                false),
            statusCode: StatusCodes.Status403Forbidden);
    }

    // A server outage with no grace left is the only remaining case reported as retryable.
    var normalized = LicenseStateRules.NormalizeServerStatus(status.Status);
    if (normalized == "server_unavailable")
    {
        return Results.Json(
            CoreError(
                "LICENSE_SERVER_UNAVAILABLE",
                "The license server is unavailable and no valid grace period remains.",
                true),
            statusCode: StatusCodes.Status503ServiceUnavailable);
    }

    // Any normalized status other than these three falls back to the generic LICENSE_REQUIRED
    // code.
    var (code, message) = normalized switch
    {
        "expired" => ("LICENSE_EXPIRED", "The license has expired."),
        "suspended" => ("LICENSE_SUSPENDED", "The license is suspended."),
        "revoked" => ("LICENSE_REVOKED", "The license has been revoked."),
        _ => ("LICENSE_REQUIRED", "A valid license is required for this feature.")
    };

    // When LastErrorCode is set it is appended, e.g. "The license has expired. Current license
    // status: X.".
    return Results.Json(
        CoreError(
            code,
            string.IsNullOrWhiteSpace(status.LastErrorCode)
                ? message
                : $"{message} Current license status: {status.LastErrorCode}.",
            false),
        statusCode: StatusCodes.Status403Forbidden);
}

/// <summary>
/// Same body shape as RequestInvalid, but the message can be overridden; the default wording
/// targets the create endpoint.
/// </summary>
internal static IResult BindingProblem(
    Dictionary<string, string[]> details,
    string message = "The create request is invalid.") =>
    Results.BadRequest(new
    {
        error = new
        {
            code = "REQUEST_INVALID",
            message,
            retryable = false,
            details,
        },
    });

internal static IResult RequestInvalid(Dictionary<string, string[]> details) =>
    Results.BadRequest(new
    {
        error = new
        {
            code = "REQUEST_INVALID",
            message = "The request is invalid.",
            retryable = false,
            details,
        },
    });

/// <summary>
/// Returns either a request with empty details, or null with details keyed by field. Each failure
/// path logs through LogCreateRequestRejected with a distinct reason.
/// </summary>
internal static async Task<(CreateVmRequest? Request, Dictionary<string, string[]> Details)> ReadCreateRequestAsync(
    HttpContext context,
    ILogger logger,
    CancellationToken cancellationToken)
{
    // Rewinding lets deserialization start at the beginning even if the stream was read earlier in
    // the pipeline; a non-seekable body is read from its current position.
    if (context.Request.Body.CanSeek)
    {
        context.Request.Body.Position = 0;
    }

    // Web defaults give camelCase, case-insensitive property matching.
    var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    try
    {
        var request = await JsonSerializer.DeserializeAsync<CreateVmRequest>(
            context.Request.Body,
            options,
            cancellationToken);
        // A body that is the JSON literal null deserializes to null and falls through to the "body
        // required" result. An empty stream throws JsonException and takes the catch below.
        if (request is not null)
        {
            return (request, []);
        }
    }
    catch (JsonException error)
    {
        // The exception's JSON path, e.g. "$.cpu", is reduced to "cpu" so the detail key names the
        // offending field.
        var field = NormalizeModelBindingField(error.Path);
        var details = new Dictionary<string, string[]>
        {
            [field] = ["Request JSON could not be bound to the create VM model."],
        };
        LogCreateRequestRejected(context, logger, "model_binding_json", details);
        return (null, details);
    }
    catch (NotSupportedException)
    {
        // NotSupportedException carries no path, so the whole request is named.
        var details = new Dictionary<string, string[]>
        {
            ["request"] = ["Request JSON uses an unsupported value type."],
        };
        LogCreateRequestRejected(context, logger, "model_binding_unsupported", details);
        return (null, details);
    }

    var emptyDetails = new Dictionary<string, string[]>
    {
        ["request"] = ["A JSON request body is required."],
    };
    LogCreateRequestRejected(context, logger, "model_binding_empty", emptyDetails);
    return (null, emptyDetails);
}

/// <summary>
/// Runs every validation attribute on the top-level object and groups messages by the first member
/// name, or "request" when none is given. Two errors on Cpu become "Cpu": [first, second]. A valid
/// object yields an empty dictionary. Keys are case-insensitive, so callers adding "confirmVmId"
/// replace any entry differing only in case.
/// </summary>
internal static Dictionary<string, string[]> ValidationDetails(object value)
{
    var results = new List<ValidationResult>();
    Validator.TryValidateObject(value, new ValidationContext(value), results, validateAllProperties: true);
    return results
        .GroupBy(x => x.MemberNames.FirstOrDefault() ?? "request")
        .ToDictionary(
            x => x.Key,
            x => x.Select(y => y.ErrorMessage ?? "Invalid value.").ToArray(),
            StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Accepts 1 to 80 characters: the first must be a letter or digit, and the rest may add dot,
/// underscore, space or hyphen. "web-01" passes; " web", "-web" and null fail.
/// </summary>
internal static bool IsSafeVmName(string? value) =>
    // A leading space made otherwise-distinct names visually deceptive in
    // every operator entry point. New names must be canonical.
    Regex.IsMatch(
        value ?? string.Empty,
        @"^[A-Za-z0-9][A-Za-z0-9._ -]{0,79}$");

/// <summary>
/// True only when value is a fully qualified local path whose last segment equals vmName, ignoring
/// case. For example, C:\VMs\web-01\ is trimmed to C:\VMs\web-01 and its file name "web-01" is
/// compared.
/// </summary>
internal static bool MatchesVmName(string? value, string? vmName)
{
    if (string.IsNullOrWhiteSpace(value)
        || string.IsNullOrWhiteSpace(vmName)
        || !Path.IsPathFullyQualified(value))
    {
        return false;
    }
    try
    {
        var full = Path.GetFullPath(value);
        var root = Path.GetPathRoot(full);
        // UNC roots (\\server\share) and paths without a root are rejected.
        if (string.IsNullOrWhiteSpace(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return false;
        }
        return Path.GetFileName(Path.TrimEndingDirectorySeparator(full))
            .Equals(vmName, StringComparison.OrdinalIgnoreCase);
    }
    catch
    {
        return false;
    }
}

/// <summary>
/// Fallback order is OrderId, then Name, then Id.
/// </summary>
internal static string VmDisplayId(VmRecord vm) =>
    // A first lifecycle job is keyed by the store-generated local ID before
    // provisioning assigns the durable OrderID. Report that actual identifier
    // rather than hiding it and returning an unusable empty string.
    !string.IsNullOrWhiteSpace(vm.OrderId)
        ? vm.OrderId
        : !string.IsNullOrWhiteSpace(vm.Name)
            ? vm.Name
            : vm.Id;

/// <summary>
/// Matches any of the three identifiers, ignoring case. A null OrderId or Name simply fails that
/// comparison, but reference itself must not be null.
/// </summary>
internal static bool SameVmReference(string reference, VmRecord vm) =>
    reference.Equals(vm.Id, StringComparison.OrdinalIgnoreCase)
    || reference.Equals(vm.OrderId, StringComparison.OrdinalIgnoreCase)
    || reference.Equals(vm.Name, StringComparison.OrdinalIgnoreCase);

/// <summary>
/// Carries both the display id and each raw identifier, plus the Replayed flag, so a client can
/// tell a repeated submission from a new one.
/// </summary>
internal static CreateVmAccepted AcceptedPayload(SubmissionResult submission) => new(
    VmDisplayId(submission.Vm),
    submission.Task.Id,
    submission.Task.Status,
    TaskExecutionStatus.Resolve(submission.Task.Status),
    submission.Replayed,
    submission.Vm.Id,
    submission.Vm.Name,
    submission.Vm.OrderId);

/// <summary>
/// Only the method, content type, length, body hash and sanitized field names are logged; body
/// content never reaches the log.
/// </summary>
internal static void LogCreateRequestRejected(
    HttpContext context,
    ILogger logger,
    string reason,
    Dictionary<string, string[]> details)
{
    // The body hash comes from HttpContext.Items; when absent the log shows "unavailable" instead
    // of failing.
    var hash = context.Items["ZenriZa.BodySha256"] as string ?? "unavailable";
    // Field names are sanitized, deduplicated and sorted so the same failure always produces the
    // same log text. Keys "cpu" and "Cpu" collapse to one entry.
    var fields = string.Join(
        ',',
        details.Keys
            .Select(SafeCreateModelField)
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
    if (string.IsNullOrWhiteSpace(fields))
    {
        fields = "request";
    }
    logger.LogWarning(
        "event=http_400_request_invalid endpoint=/api/v1/vms method={Method} reason={Reason} content_type={ContentType} body_length={BodyLength} body_hash={BodyHash} model_binding_fields={Fields}",
        context.Request.Method.ToUpperInvariant(),
        reason,
        context.Request.ContentType ?? string.Empty,
        RequestBodyLength(context),
        hash,
        fields);
}

/// <summary>
/// Prefers the Content-Length header, then a seekable body's length, and returns -1 when neither is
/// known or Length throws.
/// </summary>
internal static long RequestBodyLength(HttpContext context)
{
    if (context.Request.ContentLength is { } length)
    {
        return length;
    }
    try
    {
        return context.Request.Body.CanSeek ? context.Request.Body.Length : -1;
    }
    catch
    {
        return -1;
    }
}

/// <summary>
/// Converts a System.Text.Json path to a detail key: "$.nics[0].networkId" becomes
/// "nics[0].networkId", and "$" or a blank path becomes "request". "$['x']" loses "$" and then its
/// quotes, giving "[x]".
/// </summary>
internal static string NormalizeModelBindingField(string? path)
{
    if (string.IsNullOrWhiteSpace(path))
    {
        return "request";
    }
    var value = path.Trim();
    if (value.StartsWith("$.", StringComparison.Ordinal))
    {
        value = value[2..];
    }
    else if (value.Equals("$", StringComparison.Ordinal))
    {
        value = "request";
    }
    else if (value.StartsWith("$", StringComparison.Ordinal))
    {
        value = value[1..];
    }
    return SafeCreateModelField(value);
}

/// <summary>
/// Strips everything except letters, digits, underscore, dot, brackets and hyphen, so a field name
/// cannot add spaces or key=value pairs to the log line. An empty result becomes "request".
/// </summary>
internal static string SafeCreateModelField(string field)
{
    var safe = Regex.Replace(field ?? string.Empty, @"[^A-Za-z0-9_.\[\]-]", string.Empty);
    return string.IsNullOrWhiteSpace(safe) ? "request" : safe;
}

internal static async Task<IResult> CreateManagementTaskAsync(
    string vmRef,
    string action,
    object parameters,
    HttpContext context,
    AgentRepository repo,
    ProtectedPayloadStore payloadStore,
    ProvisioningQueue queue,
    AgentOptions options,
    CancellationToken cancellationToken,
    string initialStage = "queued")
{
    // Resolution by reference happens here; a miss is reported as 404 before any header or body
    // check.
    var existingVm = await repo.ResolveVmAsync(vmRef, cancellationToken);
    if (existingVm is null)
    {
        return Results.NotFound(CoreError("VM_NOT_FOUND", "The requested VM does not exist."));
    }
    return await CreateManagementTaskForVmAsync(
        existingVm,
        action,
        parameters,
        context,
        repo,
        payloadStore,
        queue,
        options,
        cancellationToken,
        initialStage);
}

/// <summary>
/// Overrides let internal callers replace the idempotency key and the attempt limit; otherwise the
/// header and options.MaxAttempts are used.
/// </summary>
internal static async Task<IResult> CreateManagementTaskForVmAsync(
    VmRecord requestedVm,
    string action,
    object parameters,
    HttpContext context,
    AgentRepository repo,
    ProtectedPayloadStore payloadStore,
    ProvisioningQueue queue,
    AgentOptions options,
    CancellationToken cancellationToken,
    string initialStage = "queued",
    string? idempotencyKeyOverride = null,
    int? maxAttemptsOverride = null)
{
    // A missing header reads as an empty string and fails the 8-to-160 length rule. The header
    // must still pass this check even when an override is supplied.
    var idempotencyKey = context.Request.Headers["Idempotency-Key"].ToString();
    if (idempotencyKey.Length < 8 || idempotencyKey.Length > 160)
    {
        return Results.BadRequest(CoreError("IDEMPOTENCY_KEY_REQUIRED", "A stable Idempotency-Key header is required."));
    }
    idempotencyKey = idempotencyKeyOverride ?? idempotencyKey;

    // The body hash lets the repository detect reuse of a key with a different body.
    var requestHash = context.Items["ZenriZa.BodySha256"] as string;
    if (string.IsNullOrWhiteSpace(requestHash))
    {
        return Results.BadRequest(CoreError("REQUEST_HASH_MISSING", "Authenticated request hash is unavailable."));
    }

    // NICs and the storage profile are checked before any task row is created, so configuration
    // drift rejects the request without leaving state behind.
    var nics = await repo.GetVmNicsAsync(requestedVm.Id, cancellationToken);
    var profile = options.FindStorageProfile(requestedVm.StorageProfileId);
    if (profile is null)
    {
        return Results.BadRequest(CoreError("STORAGE_PROFILE_NOT_FOUND", "The VM storage profile is no longer configured on this node."));
    }
    // Each persisted NIC is matched by network id, ignoring case. SingleOrDefault throws if two
    // configured networks share an id. Unmatched NICs become null and are dropped.
    var runtimeNics = nics
        .Select(nic => options.Networks.SingleOrDefault(
            x => x.NetworkId.Equals(nic.NetworkId, StringComparison.OrdinalIgnoreCase)) is { } network
            ? new ProvisionNicRuntime(
                network.NetworkId,
                network.SwitchName,
                network.NetworkRole.ToLowerInvariant(),
                network.VlanId)
            : null)
        .Where(x => x is not null)
        .Cast<ProvisionNicRuntime>()
        .ToArray();
    // With two persisted NICs and one network no longer configured, 1 != 2 produces the 400.
    if (runtimeNics.Length != nics.Count)
    {
        return Results.BadRequest(CoreError(
            "NETWORK_MAPPING_NOT_FOUND",
            "A persisted VM network is no longer mapped by this node."));
    }

    SubmissionResult submission;
    try
    {
        // Either creates a new task, or returns the existing one for the same VM and key with
        // Replayed set.
        submission = await repo.CreateManagementTaskOrReplayAsync(
            requestedVm.Id,
            action,
            idempotencyKey,
            requestHash,
            maxAttemptsOverride ?? options.MaxAttempts,
            cancellationToken,
            initialStage);
    }
    catch (AgentNotFoundException missing)
    {
        return Results.NotFound(CoreError(missing.Code, missing.Message));
    }
    catch (AgentConflictException conflict)
    {
        return Results.Conflict(CoreError(conflict.Code, conflict.Message));
    }

    // Same key with a different body hash is a 409, never a replay.
    if (submission.HashConflict)
    {
        return Results.Conflict(CoreError("IDEMPOTENCY_BODY_MISMATCH", "The idempotency key was already used with a different request body."));
    }

    // Replayed responses never re-enter the queue.
    if (!submission.Replayed)
    {
        // The envelope captures the node's current paths and settings at submission time, with
        // Attempt fixed at 1.
        var envelope = new ManagementTaskEnvelope(
            action,
            submission.Vm,
            nics,
            runtimeNics,
            JsonSerializer.Serialize(parameters, new JsonSerializerOptions(JsonSerializerDefaults.Web)),
            new ManagementRuntime(
                options.StateRoot,
                profile.InstanceRoot,
                profile.SystemVhdRoot,
                profile.DataVhdRoot,
                profile.ImageRoot,
                options.BackupRoot,
                options.PowerShellModulePath,
                options.ManagementScriptPath,
                options.GuestReadyTimeoutMinutes,
                Attempt: 1)
            {
                VmAutomaticStartDelaySeconds =
                    options.VmAutomaticStartDelaySeconds,
                SshClientPath = options.SshClientPath,
                SshKeygenPath = options.SshKeygenPath,
                NoCloudIsoToolPath = options.NoCloudIsoToolPath,
                PlatformManagementCidrs = options.PlatformManagementCidrs.ToArray(),
            });
        try
        {
            // The payload is stored under the task id, which is the only value placed on the
            // queue.
            await payloadStore.SaveAsync(
                submission.Task.Id,
                JsonSerializer.Serialize(
                    envelope,
                    new JsonSerializerOptions(JsonSerializerDefaults.Web)),
                cancellationToken);

            // A queued durable row without its payload is unrecoverable.
            // Persistence must therefore complete before enqueueing.
            await queue.EnqueueAsync(submission.Task.Id, cancellationToken);
        }
        catch (Exception)
        {
            // Do not hand the opaque storage exception to the caller and
            // leave no queued, payload-less task behind.
            await repo.FailAsync(
                submission.Task.Id,
                "PAYLOAD_PERSIST_FAILED",
                "The protected task payload could not be persisted.",
                cancellationToken);
            // The client gets a generic 500 title, and the task row has already been marked failed
            // above.
            return Results.Problem(statusCode: StatusCodes.Status500InternalServerError, title: "Task persistence failed.");
        }
    }

    // New and replayed submissions both return 202 with the same payload shape.
    return Results.Json(AcceptedPayload(submission), statusCode: StatusCodes.Status202Accepted);
}

internal static Dictionary<string, string[]> ValidateResizeRequest(
    HardwareResizeRequest request,
    VmRecord vm)
{
    // Trimming, and turning null into empty, runs first so attribute validation sees the trimmed
    // value and SameVmReference never receives null.
    request.ConfirmVmId = request.ConfirmVmId?.Trim() ?? string.Empty;
    var details = ValidationDetails(request);
    // Resizing requires the caller to restate the VM by id, order id or name as a confirmation.
    if (!SameVmReference(request.ConfirmVmId, vm))
    {
        details["confirmVmId"] = ["confirmVmId must match the requested VM."];
    }
    // Both fields absent means no change was requested.
    if (request.Cpu is null && request.MemoryMb is null)
    {
        details["hardware"] = ["At least one of cpu or memoryMb must be provided."];
    }
    return details;
}
}
