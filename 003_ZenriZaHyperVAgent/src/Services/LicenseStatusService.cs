/*
 * Keeps a current license status for this agent node. It posts a validation request carrying a
 * hashed machine fingerprint to the configured endpoint and turns the reply into a
 * LicenseStatusSnapshot that GetStatus hands out. StartAsync seeds the snapshot from configuration
 * before ExecuteAsync runs, and ExecuteAsync waits the startup jitter and then calls
 * RefreshOnceAsync on a fixed interval. Every snapshot change goes through the _sync lock. When
 * the server rejects the request or cannot be reached, a DPAPI-protected cache file under the
 * state root is read, and its license details carry forward with a seven-day grace date only if it
 * passes the stored-proof check.
 */
using System.Net.Http.Json;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace ZenriZa.HyperV.Agent.Services;

public sealed class LicenseStatusService(
    IOptions<AgentOptions> configured,
    ILogger<LicenseStatusService> logger)
    : BackgroundService
{
    /// <summary>
    /// Guards _status: each read and each replacement of the field below happens inside a lock on
    /// this object, so callers of GetStatus see one whole snapshot at a time.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Holds the disabled snapshot only until StartAsync replaces it with one derived from
    /// configuration.
    /// </summary>
    private LicenseStatusSnapshot _status = LicenseStatusSnapshot.Disabled();

    /// <summary>
    /// Returns whatever snapshot was last published. Until the first refresh finishes, which the
    /// startup jitter can delay, this is the Unconfigured or Starting seed from StartAsync.
    /// </summary>
    public LicenseStatusSnapshot GetStatus()
    {
        lock (_sync)
        {
            return _status;
        }
    }

    /// <summary>
    /// Sets the status before base.StartAsync launches ExecuteAsync, so early readers never see
    /// Disabled on a node with licensing on. The cases are: licensing off gives Disabled, licensing
    /// on with a blank key gives Unconfigured, and any other key gives Starting. The last two carry
    /// the current fingerprint hash.
    /// </summary>
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        var options = configured.Value;
        lock (_sync)
        {
            _status = options.License.Enabled
                ? string.IsNullOrWhiteSpace(options.License.LicenseKey)
                    ? LicenseStatusSnapshot.Unconfigured(options.License.NormalizedMode, GetMachineFingerprintHash())
                    : LicenseStatusSnapshot.Starting(options.License.NormalizedMode, GetMachineFingerprintHash())
                : LicenseStatusSnapshot.Disabled();
        }

        return base.StartAsync(cancellationToken);
    }

    /// <summary>
    /// Runs the refresh loop. When licensing is off or the key is blank it logs once and returns,
    /// leaving the StartAsync seed in place and never contacting the server.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var options = configured.Value;
        if (!options.License.Enabled)
        {
            logger.LogInformation("event=license_observation_disabled mode=disabled");
            return;
        }

        if (string.IsNullOrWhiteSpace(options.License.LicenseKey))
        {
            logger.LogInformation("event=license_configuration_pending status=unconfigured mode={Mode}", options.License.NormalizedMode);
            return;
        }

        // Delays the first check by the configured jitter. A zero or negative value skips the wait
        // because the check below requires a positive span.
        var startupJitter = TimeSpan.FromSeconds(options.License.StartupJitterSeconds);
        if (startupJitter > TimeSpan.Zero)
        {
            await Task.Delay(startupJitter, stoppingToken);
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            await RefreshOnceAsync(stoppingToken);
            // The interval is floored at five minutes, so a configured 1 becomes 5 while 30 stays
            // 30. Cancellation during this delay throws and ends the loop.
            await Task.Delay(TimeSpan.FromMinutes(Math.Max(5, options.License.RefreshIntervalMinutes)), stoppingToken);
        }
    }

    /// <summary>
    /// Performs one check and publishes its result. It is called by the loop and can also be called
    /// directly. The cache is read first so both failure paths can fall back on it. Exceptions
    /// raised inside the try, including timeouts, JSON errors and cancellation, become an
    /// unreachable snapshot rather than propagating.
    /// </summary>
    public async Task<LicenseStatusSnapshot> RefreshOnceAsync(CancellationToken cancellationToken)
    {
        var options = configured.Value;
        var cachePath = GetCachePath(options);
        // Null when the file is missing, cannot be unprotected or cannot be deserialized. Each of
        // these leaves no stored proof.
        var previous = TryReadCache(cachePath);

        // When licensing is off, the cache file is overwritten with the disabled snapshot and no
        // request is sent.
        if (!options.License.Enabled)
        {
            var disabled = LicenseStatusSnapshot.Disabled();
            WriteCache(cachePath, disabled);
            lock (_sync)
            {
                _status = disabled;
            }

            return disabled;
        }

        var now = DateTimeOffset.UtcNow;
        var request = BuildRequest(options);
        try
        {
            // A fresh client is created for each check, with its timeout floored at five seconds.
            // When that timeout elapses, the request throws and is handled by the catch block.
            using var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(Math.Max(5, options.License.HttpTimeoutSeconds)),
            };
            if (!string.IsNullOrWhiteSpace(options.License.ApiKey))
            {
                // The API key header is added only when one is configured.
                client.DefaultRequestHeaders.Add("X-Api-Key", options.License.ApiKey);
            }

            using var response = await client.PostAsJsonAsync(options.License.ValidateUrl, request, cancellationToken);
            // The body is read before the status check so a 403 reply's Status can refine the
            // error code. A JSON null becomes an empty response. A body that is not JSON makes
            // this call throw, so that reply is handled by the catch block instead of the mapping
            // below.
            var body = await response.Content.ReadFromJsonAsync<LicenseValidationResponse>(cancellationToken: cancellationToken)
                ?? new LicenseValidationResponse();

            if (!response.IsSuccessStatusCode)
            {
                // Maps the HTTP outcome to a backend error code. 401 means an invalid API key, and
                // 429 means rate limited. A 403 is refined by the body status, compared ignoring
                // case, so a 403 whose status matches Expired yields LicenseExpired and an
                // unmatched one yields AgentNodeForbidden. Codes of 500 and above mean the service
                // is unavailable, and anything else means the check failed.
                var errorCode = response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => LicenseBackendErrorCodes.AgentApiKeyInvalid,
                    HttpStatusCode.Forbidden => body.Status switch
                    {
                        var bodyStatus when string.Equals(bodyStatus, LicenseAgentStatuses.NodeLimitExceeded, StringComparison.OrdinalIgnoreCase)
                            => LicenseBackendErrorCodes.LicenseNodeLimitExceeded,
                        var bodyStatus when string.Equals(bodyStatus, LicenseAgentStatuses.Expired, StringComparison.OrdinalIgnoreCase)
                            => LicenseBackendErrorCodes.LicenseExpired,
                        var bodyStatus when string.Equals(bodyStatus, LicenseAgentStatuses.Suspended, StringComparison.OrdinalIgnoreCase)
                            => LicenseBackendErrorCodes.LicenseSuspended,
                        var bodyStatus when string.Equals(bodyStatus, LicenseAgentStatuses.Revoked, StringComparison.OrdinalIgnoreCase)
                            => LicenseBackendErrorCodes.AgentLicenseInvalid,
                        _ => LicenseBackendErrorCodes.AgentNodeForbidden,
                    },
                    HttpStatusCode.TooManyRequests => LicenseBackendErrorCodes.AgentRateLimited,
                    _ when (int)response.StatusCode >= 500 => LicenseBackendErrorCodes.BundleServiceUnavailable,
                    _ => LicenseBackendErrorCodes.AgentCheckFailed,
                };
                // Only 401 and 403 mark the node as out of circle. Every other failing status
                // leaves it Unknown.
                var licenseStatus = response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => LicenseAgentStatuses.OutOfCircle,
                    HttpStatusCode.TooManyRequests => LicenseAgentStatuses.Unknown,
                    _ => LicenseAgentStatuses.Unknown,
                };
                // Stored proof needs a cached snapshot that passes the engine's validity check at
                // the current time. It alone decides whether cached details may be reused.
                var hasStoredProof = previous is not null
                    && LicenseComplianceDecisionEngine.HasValidStoredProof(previous, now);
                var isVerifiedOffline = hasStoredProof;
                // NormalizeFailure picks the status and grace window from the license status, the
                // error code and the stored proof.
                var failure = NormalizeFailure(licenseStatus, errorCode, isVerifiedOffline, now);
                // Valid is false on this path. With stored proof, the license details, limits,
                // features and node fields are copied from the cached snapshot; without it they
                // are zeroed or emptied. The fingerprint always comes from the current request,
                // and so does the key prefix unless the cache supplies one. LastErrorMessage holds
                // a message key chosen by HTTP status.
                var snapshot = new LicenseStatusSnapshot(
                    Enabled: true,
                    Mode: options.License.NormalizedMode,
                    Status: failure.Status,
                    Valid: false,
                    InGracePeriod: failure.InGracePeriod,
                    LastErrorMessage: response.StatusCode switch
                    {
                        HttpStatusCode.Unauthorized => "licenseApiKeyInvalid",
                        HttpStatusCode.Forbidden => "licenseKeyNotActivated",
                        HttpStatusCode.TooManyRequests => "licenseRateLimited",
                        var code when (int)code >= 500 => "licenseServiceUnavailable",
                        _ => "licenseCheckUnavailable",
                    },
                    LastCheckedAt: now,
                    LastValidAt: isVerifiedOffline ? previous?.LastValidAt : null,
                    ExpiresAt: isVerifiedOffline ? previous?.ExpiresAt : null,
                    MaxNodes: isVerifiedOffline ? previous?.MaxNodes ?? 0 : 0,
                    MaxVms: isVerifiedOffline ? previous?.MaxVms ?? 0 : 0,
                    LicenseKeyPrefix: isVerifiedOffline ? previous?.LicenseKeyPrefix ?? request.LicenseKeyPrefix : request.LicenseKeyPrefix,
                    MachineFingerprintHash: request.MachineFingerprintHash,
                    Features: isVerifiedOffline && previous is not null ? previous.Features : new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase),
                    GraceUntil: failure.GraceUntil,
                    LastErrorCode: failure.ErrorCode,
                    LicenseId: isVerifiedOffline ? previous?.LicenseId ?? string.Empty : string.Empty,
                    NodeId: isVerifiedOffline ? previous?.NodeId ?? string.Empty : string.Empty,
                    NodeStatus: isVerifiedOffline ? previous?.NodeStatus ?? string.Empty : string.Empty,
                    NodeCount: isVerifiedOffline ? previous?.NodeCount ?? 0 : 0);
                lock (_sync)
                {
                    _status = snapshot;
                }

                return snapshot;
            }

            // On a success status, the body's Status is normalized by the engine, with
            // "licenseActive" supplied as its second argument.
            var normalizedStatus = LicenseComplianceDecisionEngine.NormalizeAgentStatus(
                body.Status,
                "licenseActive");
            // The normalized status is turned into an error code by the local display function.
            // Statuses outside its list, an active one included, map to AgentLicenseInvalid, and
            // Evaluate decides what that code means.
            var normalizedErrorCode = display(normalizedStatus);
            // Evaluate receives no previous snapshot and is told the result is not offline, so a
            // successful reply is judged only on what the server returned now.
            var compliance = LicenseComplianceDecisionEngine.Evaluate(
                normalizedStatus,
                normalizedErrorCode,
                previous: null,
                isVerifiedOffline: false,
                now);
            // On success the snapshot is not written to the cache here.
            var status = new LicenseStatusSnapshot(
                Enabled: true,
                Mode: options.License.NormalizedMode,
                Status: compliance.Status,
                Valid: !compliance.FeatureBlocked,
                InGracePeriod: compliance.GraceUntil is not null,
                LastErrorMessage: body.Message,
                LastCheckedAt: now,
                LastValidAt: compliance.FeatureBlocked ? null : now,
                ExpiresAt: body.ExpiresAt,
                MaxNodes: body.MaxNodes,
                MaxVms: body.MaxVms,
                LicenseKeyPrefix: request.LicenseKeyPrefix,
                MachineFingerprintHash: request.MachineFingerprintHash,
                Features: body.Features,
                GraceUntil: compliance.GraceUntil,
                LastErrorCode: compliance.ErrorCode,
                LicenseId: body.LicenseId,
                NodeId: body.NodeId,
                NodeStatus: body.NodeStatus,
                NodeCount: body.NodeCount);

            // Publishes the success snapshot. In it, Valid is the inverse of FeatureBlocked,
            // LastValidAt is set to now only when not blocked, and InGracePeriod follows whether
            // Evaluate returned a GraceUntil. Expiry, limits, features and node fields come
            // straight from the response body.
            lock (_sync)
            {
                _status = status;
            }

            // Unlike the 403 mapping above, this switch compares constants exactly, so case
            // matters. The normalized status must already match a constant's casing to get its
            // specific code.
            string display(string statusValue)
                => statusValue switch
                {
                    LicenseAgentStatuses.NodeLimitExceeded => LicenseBackendErrorCodes.LicenseNodeLimitExceeded,
                    LicenseAgentStatuses.Expired => LicenseBackendErrorCodes.LicenseExpired,
                    LicenseAgentStatuses.Suspended => LicenseBackendErrorCodes.LicenseSuspended,
                    LicenseAgentStatuses.Revoked => LicenseBackendErrorCodes.AgentLicenseInvalid,
                    LicenseAgentStatuses.OutOfCircle => LicenseBackendErrorCodes.AgentNodeForbidden,
                    _ => LicenseBackendErrorCodes.AgentLicenseInvalid,
                };

            return status;
        }
        catch
        {
            // Reached for any exception thrown in the try: send failures, timeouts, unreadable
            // bodies or cancellation. All of them are treated as an Unknown status with
            // BundleServiceUnavailable.
            var hasStoredProof = previous is not null
                && LicenseComplianceDecisionEngine.HasValidStoredProof(previous, now);
            var failure = NormalizeFailure(
                LicenseAgentStatuses.Unknown,
                LicenseBackendErrorCodes.BundleServiceUnavailable,
                hasStoredProof,
                now);
            // Uses the same carry-forward rule as the HTTP failure path, but with a fixed message
            // key.
            var unreachable = new LicenseStatusSnapshot(
                Enabled: true,
                Mode: options.License.NormalizedMode,
                Status: failure.Status,
                Valid: false,
                InGracePeriod: failure.InGracePeriod,
                LastErrorMessage: "licenseCheckUnavailable",
                LastCheckedAt: now,
                LastValidAt: hasStoredProof ? previous?.LastValidAt : null,
                ExpiresAt: hasStoredProof ? previous?.ExpiresAt : null,
                MaxNodes: hasStoredProof ? previous?.MaxNodes ?? 0 : 0,
                MaxVms: hasStoredProof ? previous?.MaxVms ?? 0 : 0,
                LicenseKeyPrefix: hasStoredProof ? previous?.LicenseKeyPrefix ?? request.LicenseKeyPrefix : request.LicenseKeyPrefix,
                MachineFingerprintHash: request.MachineFingerprintHash,
                Features: hasStoredProof && previous is not null ? previous.Features : new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase),
                GraceUntil: failure.GraceUntil,
                LastErrorCode: failure.ErrorCode,
                LicenseId: hasStoredProof ? previous?.LicenseId ?? string.Empty : string.Empty,
                NodeId: hasStoredProof ? previous?.NodeId ?? string.Empty : string.Empty,
                NodeStatus: hasStoredProof ? previous?.NodeStatus ?? string.Empty : string.Empty,
                NodeCount: hasStoredProof ? previous?.NodeCount ?? 0 : 0);

            lock (_sync)
            {
                _status = unreachable;
            }

            return unreachable;
        }

        // Decides the failure outcome in order of priority. A BundleCheckNotInitialized code or a
        // Revoked status always gives Limited with no grace, even with stored proof. Next, stored
        // proof plus a status the engine allows offline keeps that status, with grace until now
        // plus seven days. Otherwise the result is Limited, and GraceUntil is still set seven days
        // ahead when proof exists, while InGracePeriod stays false.
        static LicenseFailureDecision NormalizeFailure(
            string licenseStatus,
            string? errorCode,
            bool isVerifiedOffline,
            DateTimeOffset now)
        {
            // Uses ordinal equality, so both comparisons are case sensitive.
            if (errorCode == LicenseBackendErrorCodes.BundleCheckNotInitialized
                || licenseStatus == LicenseAgentStatuses.Revoked)
            {
                return new LicenseFailureDecision(
                    LicenseAgentStatuses.Limited,
                    InGracePeriod: false,
                    GraceUntil: null,
                    ErrorCode: errorCode ?? LicenseBackendErrorCodes.AgentLicenseInvalid);
            }

            if (isVerifiedOffline && LicenseAgentStatuses.MayKeepRunningOffline(licenseStatus))
            {
                // If no code was given, one is built from the status; a status "paused" would give
                // AGENT_LICENSE_PAUSED.
                return new LicenseFailureDecision(
                    licenseStatus,
                    InGracePeriod: true,
                    GraceUntil: now.AddDays(7),
                    ErrorCode: errorCode ?? $"AGENT_LICENSE_{licenseStatus.ToUpperInvariant()}");
            }

            return new LicenseFailureDecision(
                LicenseAgentStatuses.Limited,
                InGracePeriod: false,
                GraceUntil: isVerifiedOffline ? now.AddDays(7) : null,
                ErrorCode: errorCode ?? LicenseBackendErrorCodes.AgentLicenseInvalid);
        }
    }

    /// <summary>
    /// Asks the server to release this node. It returns a failure result without any request when
    /// the action is not exactly "deactivateNode" (ordinal) or when the trimmed key is blank. It
    /// neither changes _status nor touches the cache. Network errors and unreadable bodies are not
    /// caught here and reach the caller.
    /// </summary>
    public async Task<LicenseDeactivationResult> DeactivateCurrentNodeAsync(
        LicenseDeactivationCommand command,
        CancellationToken cancellationToken)
    {
        if (!string.Equals(command.Action, "deactivateNode", StringComparison.Ordinal))
        {
            return LicenseDeactivationResult.Fail(LicenseBackendErrorCodes.AgentRequestInvalid, "Unsupported license deactivation command.", StatusCodes.Status400BadRequest);
        }

        var options = configured.Value;
        var licenseKey = options.License.LicenseKey.Trim();
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return LicenseDeactivationResult.Fail(LicenseBackendErrorCodes.AgentLicenseNotActivated, "No License Key is configured on this node.", StatusCodes.Status409Conflict);
        }

        var machineFingerprintHash = GetMachineFingerprintHash();
        using var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(Math.Max(5, options.License.HttpTimeoutSeconds)),
        };
        if (!string.IsNullOrWhiteSpace(options.License.ApiKey))
        {
            client.DefaultRequestHeaders.Add("X-Api-Key", options.License.ApiKey);
        }

        // The caller's deactivation id, trimmed, is sent as the idempotency key so retries of one
        // request match. Without one, each call sends a new 32-hex-digit GUID, so those calls
        // cannot be matched.
        var payload = new
        {
            agentVersion = typeof(LicenseStatusService).Assembly.GetName().Version?.ToString() ?? "unknown",
            nodeName = Environment.MachineName,
            machineFingerprintHash,
            credentialVersion = command.CredentialVersion,
            idempotencyKey = string.IsNullOrWhiteSpace(command.DeactivationId)
                ? Guid.NewGuid().ToString("N")
                : command.DeactivationId.Trim(),
            deactivatedBy = string.IsNullOrWhiteSpace(command.RequestedBy)
                ? "croup-agent"
                : command.RequestedBy.Trim(),
        };

        using var response = await client.PostAsJsonAsync(
            options.License.NodeDeactivateUrl,
            payload,
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            // 400 maps to an invalid request, 401 and 403 map to credential and node errors, and
            // 5xx maps to service unavailable. 404 and every other status map to AgentCheckFailed.
            // The raw HTTP status is passed through in the result.
            var errorCode = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => LicenseBackendErrorCodes.AgentApiKeyInvalid,
                HttpStatusCode.Forbidden => LicenseBackendErrorCodes.AgentNodeForbidden,
                HttpStatusCode.NotFound => LicenseBackendErrorCodes.AgentCheckFailed,
                System.Net.HttpStatusCode.BadRequest => LicenseBackendErrorCodes.AgentRequestInvalid,
                _ when (int)response.StatusCode >= 500 => LicenseBackendErrorCodes.BundleServiceUnavailable,
                _ => LicenseBackendErrorCodes.AgentCheckFailed,
            };

            return LicenseDeactivationResult.Fail(errorCode, "The license server refused the deactivation.", (int)response.StatusCode);
        }

        var completion = await response.Content.ReadFromJsonAsync<LicenseDeactivationServerResponse>(
            cancellationToken: cancellationToken);
        // A success response with an empty or null body is treated as a validation failure. The
        // server's body is merged with its HTTP status code.
        return completion is null
            ? throw new InvalidOperationException(LicenseBackendErrorCodes.AgentValidationFailed)
            : new LicenseDeactivationResult(completion.Ok, completion.Status, completion.Message, (int)response.StatusCode,
                completion.LicenseId, completion.LicenseKeyPrefix, completion.NodeId, completion.NodeStatus, completion.Released);
    }

    /// <summary>
    /// Builds the validation payload. It holds the full key and its short prefix, the assembly
    /// version (or "unknown"), the machine name, the fingerprint hash and a fixed list of seven
    /// requested features.
    /// </summary>
    private LicenseValidationRequest BuildRequest(AgentOptions options)
    {
        var version = typeof(LicenseStatusService).Assembly.GetName().Version?.ToString() ?? "unknown";

        return new LicenseValidationRequest
        {
            LicenseKey = options.License.LicenseKey,
            LicenseKeyPrefix = GetLicenseKeyPrefix(options.License.LicenseKey),
            AgentVersion = version,
            NodeName = Environment.MachineName,
            MachineFingerprintHash = GetMachineFingerprintHash(),
            RequestedFeatures =
            [
                "provisioning",
                "console",
                "bandwidthControl",
                "securityGroups",
                "templates",
                "remoteAccess",
                "liveMigration",
            ],
        };
    }

    /// <summary>
    /// Creates the state root on each call, so cache reads and writes always have a directory. The
    /// file name comes from configuration.
    /// </summary>
    private string GetCachePath(AgentOptions options)
    {
        Directory.CreateDirectory(options.StateRoot);
        return Path.Combine(options.StateRoot, options.License.CacheFileName);
    }

    /// <summary>
    /// Returns at most the first seven characters of the trimmed key. For example, " ABCDEFGHIJ "
    /// becomes "ABCDEFG", "ABC" stays "ABC", and a blank key gives an empty string.
    /// </summary>
    private static string GetLicenseKeyPrefix(string? licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return string.Empty;
        }

        var normalized = licenseKey.Trim();
        return normalized.Length <= 7 ? normalized : normalized[..7];
    }

    /// <summary>
    /// Joins the machine name, OS version string and MachineGuid with '|', skipping blank parts. It
    /// hashes the result with SHA-256 and returns 64 uppercase hex characters. If the registry
    /// value cannot be read, only two parts are joined, so the hash differs from one that includes
    /// it.
    /// </summary>
    private static string GetMachineFingerprintHash()
    {
        var values = new[]
        {
            Environment.MachineName,
            Environment.OSVersion.VersionString,
            ReadMachineGuid(),
        }.Where(value => !string.IsNullOrWhiteSpace(value));

        var bytes = System.Text.Encoding.UTF8.GetBytes(string.Join('|', values));
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Reads the MachineGuid value under HKLM. A missing key, a non-string value or any exception
    /// gives an empty string, which the filter above drops.
    /// </summary>
    private static string ReadMachineGuid()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Unprotects the file with machine-scope DPAPI and then deserializes it. Any failure returns
    /// null, which callers treat as having no stored proof.
    /// </summary>
    private static LicenseStatusSnapshot? TryReadCache(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<LicenseStatusSnapshot>(bytes);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Serializes the snapshot and protects it with machine-scope DPAPI. The result can be read
    /// back by processes on this machine but not on another one. The file is replaced whole, and
    /// exceptions are not caught.
    /// </summary>
    private static void WriteCache(string path, LicenseStatusSnapshot snapshot)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(snapshot);
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine);
        File.WriteAllBytes(path, protectedBytes);
    }

    /// <summary>
    /// Deletes the cache file if it exists, ignoring any error.
    /// </summary>
    private static void TryDeleteCache(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
