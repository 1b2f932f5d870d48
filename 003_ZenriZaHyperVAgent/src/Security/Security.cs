/*
 * Guards the agent's HTTP surface in two middleware steps and stores provisioning payloads. One
 * shared gate counts requests per source address and in total over fixed one-second windows, and
 * also caps in-flight requests. The protection middleware turns a refused lease into a 429 and
 * bounds JSON body sizes. The authentication middleware lets a few listed paths through unsigned
 * and checks the source CIDR list. It then verifies signed headers against an HMAC of a canonical
 * request string and registers the nonce before calling the next handler. Provisioning payloads
 * are encrypted with the data protection API into one file per task.
 */
namespace ZenriZa.HyperV.Agent.Security;

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;
using ZenriZa.HyperV.Agent.Services;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Options;

/// <summary>Protected-route rate and concurrency limits.</summary>
public sealed class ApiProtectionDefinition
{
    /// <summary>
    /// Defaults for each limit; each is checked against an inclusive range in Validate. The body
    /// limit defaults to 1 MiB and may range from 1 KiB to 16 MiB.
    /// </summary>
    public int RequestsPerSecondPerSource { get; set; } = 100;
    public int RequestsPerSecondTotal { get; set; } = 500;
    public int MaxConcurrentRequests { get; set; } = 64;
    public int MaxTrackedSources { get; set; } = 4096;
    public long MaxJsonBodyBytes { get; set; } = 1048576;

    public void Validate()
    {
        // The bounds are inclusive, and one bad value fails the whole section. For example,
        // MaxTrackedSources of 16 passes, while 15 throws.
        if (RequestsPerSecondPerSource is < 1 or > 10000 ||
            RequestsPerSecondTotal is < 1 or > 50000 ||
            MaxConcurrentRequests is < 1 or > 1024 ||
            MaxTrackedSources is < 16 or > 65536 ||
            MaxJsonBodyBytes is < 1024 or > 16777216)
        {
            throw new InvalidOperationException("Agent:ApiProtection limits are out of range.");
        }
    }
}

/// <summary>Enforces source, total and concurrent request limits.</summary>
public sealed class ApiRequestGate
{
    /// <summary>
    /// The gate reads this once and validates it in its constructor, so a bad configuration fails
    /// when the gate is created rather than on the first request.
    /// </summary>
    private readonly ApiProtectionDefinition limits;
    private readonly TimeProvider clock;
    /// <summary>
    /// Guards the sources table, windowStart, total and concurrent; Lease.Dispose takes the same
    /// lock to decrement concurrent.
    /// </summary>
    private readonly object sync = new();
    private readonly Dictionary<string, Bucket> sources = new(StringComparer.Ordinal);
    /// <summary>
    /// A TimeProvider timestamp, compared only through GetElapsedTime, not a wall-clock value.
    /// </summary>
    private long windowStart;
    private int total;
    /// <summary>
    /// Not cleared when the window resets; it falls only when a lease is disposed.
    /// </summary>
    private int concurrent;

    public ApiRequestGate(IOptions<AgentOptions> options, TimeProvider clock)
    {
        limits = options.Value.ApiProtection;
        limits.Validate();
        this.clock = clock;
        windowStart = clock.GetTimestamp();
    }

    public int TrackedSources { get { lock (sync) return sources.Count; } }

    /// <summary>
    /// Returns a lease to dispose when the request ends, or null when any limit refuses it or the
    /// address is unknown.
    /// </summary>
    public IDisposable? TryAcquire(System.Net.IPAddress? address)
    {
        if (address is null) return null;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        string key = address.ToString();
        lock (sync)
        {
            long now = clock.GetTimestamp();
            // A fixed window, not a sliding one: after one second everything resets at once. With
            // a per-source limit of 100, a client can send 100 requests at the end of one window
            // and 100 more right after the reset.
            if (clock.GetElapsedTime(windowStart, now) >= TimeSpan.FromSeconds(1))
            {
                sources.Clear();
                total = 0;
                windowStart = now;
            }
            if (total >= limits.RequestsPerSecondTotal || concurrent >= limits.MaxConcurrentRequests) return null;
            if (!sources.TryGetValue(key, out Bucket? bucket))
            {
                // When the table is full, unseen addresses are refused until the next reset, while
                // addresses already tracked keep their quota.
                if (sources.Count >= limits.MaxTrackedSources) return null;
                bucket = new Bucket();
                sources.Add(key, bucket);
            }
            if (bucket.Count >= limits.RequestsPerSecondPerSource) return null;
            // Counters rise only after every check passes, so refused requests use no quota.
            bucket.Count++;
            total++;
            concurrent++;
            return new Lease(this);
        }
    }

    /// <summary>
    /// A reference type, so incrementing Count updates the dictionary entry in place without
    /// storing it back.
    /// </summary>
    private sealed class Bucket { public int Count; }
    private sealed class Lease(ApiRequestGate owner) : IDisposable
    {
        /// <summary>
        /// Swapped to null atomically in Dispose, so a second Dispose is a no-op and concurrent is
        /// decremented once per lease.
        /// </summary>
        private ApiRequestGate? gate = owner;
        public void Dispose()
        {
            ApiRequestGate? owner = Interlocked.Exchange(ref gate, null);
            if (owner is null) return;
            lock (owner.sync) owner.concurrent--;
        }
    }
}

/// <summary>Applies rate limits and content-length boundaries before protected handlers run.</summary>
public sealed class ApiProtectionMiddleware
{
    private readonly RequestDelegate next;
    public ApiProtectionMiddleware(RequestDelegate next) { this.next = next; }

    public async Task InvokeAsync(HttpContext context, ApiRequestGate gate, IOptions<AgentOptions> options)
    {
        // The lease is taken before next runs, so every request reaching this middleware counts
        // toward the limits.
        IDisposable? lease = gate.TryAcquire(context.Connection.RemoteIpAddress);
        if (lease is null)
        {
            context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            // One second, matching the length of the gate's window.
            context.Response.Headers.RetryAfter = "1";
            await context.Response.WriteAsJsonAsync(
                new ApiErrorEnvelope(new ApiError("API_RATE_LIMITED", "Request limit exceeded. Retry later.", true)),
                context.RequestAborted);
            return;
        }

        try
        {
            // For a WebSocket upgrade, the slot is released as soon as the 101 or 200 response
            // starts, so a long-lived socket does not hold a concurrency slot. Clearing lease
            // makes the finally block skip it.
            context.Response.OnStarting(() =>
            {
                if (context.WebSockets.IsWebSocketRequest &&
                    context.Response.StatusCode is StatusCodes.Status101SwitchingProtocols or StatusCodes.Status200OK)
                {
                    lease?.Dispose();
                    lease = null;
                }
                return Task.CompletedTask;
            });
            // The && binds tighter than ||, so this guards every /api path except PUT file chunks,
            // plus any request whose media type is application/json. For example, a PUT to a
            // session's files/x with an octet-stream type is left unbounded here.
            bool guardJson = context.Request.Path.StartsWithSegments("/api") && !IsTransferFile(context.Request) ||
                string.Equals(context.Request.ContentType?.Split(';')[0].Trim(), "application/json", StringComparison.OrdinalIgnoreCase);
            if (guardJson)
            {
                long max = options.Value.ApiProtection.MaxJsonBodyBytes;
                // A missing Content-Length compares as false, so chunked bodies pass this check
                // and rely on the server limit set below.
                if (context.Request.ContentLength > max) { await TooLarge(context); return; }
                IHttpMaxRequestBodySizeFeature? feature = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
                // The feature is read-only once the body has started being read. Math.Min keeps a
                // stricter existing limit, and an unlimited (null) one becomes max.
                if (feature is { IsReadOnly: false })
                    feature.MaxRequestBodySize = Math.Min(feature.MaxRequestBodySize ?? max, max);
            }
            await next(context);
        }
        catch (BadHttpRequestException ex) when (ex.StatusCode == StatusCodes.Status413RequestEntityTooLarge && !context.Response.HasStarted)
        {
            // Kestrel reports streamed chunk overflow after the optimistic
            // Content-Length check. Keep DTO parsing bounded and observable.
            await TooLarge(context);
        }
        finally { lease?.Dispose(); }
    }

    private static Task TooLarge(HttpContext context)
    {
        context.Response.StatusCode = StatusCodes.Status413RequestEntityTooLarge;
        return context.Response.WriteAsJsonAsync(new ApiErrorEnvelope(new ApiError("REQUEST_TOO_LARGE", "JSON request body exceeds the configured limit.", false)), context.RequestAborted);
    }

    /// <summary>
    /// True only for PUT to {guid}/files/{name} under the migration receive sessions path.
    /// </summary>
    private static bool IsTransferFile(HttpRequest request)
    {
        if (!HttpMethods.IsPut(request.Method) ||
            !request.Path.StartsWithSegments("/api/v1/migration-receive-sessions", out PathString suffix))
            return false;
        // For "/{guid}/files/a.vhdx" this yields three parts: the guid, "files" and "a.vhdx".
        string[] parts = (suffix.Value ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries);
        // This is the file-chunk path shape of HmacAuthenticationMiddleware.IsMigrationTransferPath,
        // restricted here to PUT. Keep the two in step.
        return parts.Length == 3 && Guid.TryParse(parts[0], out _) && parts[1] == "files" && !string.IsNullOrEmpty(parts[2]);
    }
}

/// <summary>Authenticates and replay-protects all non-health endpoints.</summary>
public sealed class HmacAuthenticationMiddleware
{
    private readonly RequestDelegate next;
    private readonly ILogger<HmacAuthenticationMiddleware> logger;

    public HmacAuthenticationMiddleware(RequestDelegate next, ILogger<HmacAuthenticationMiddleware> logger)
    {
        this.next = next;
        this.logger = logger;
    }

    /// <summary>
    /// The exemptions run before the CIDR check, so the viewer page, signal sockets and migration
    /// URLs skip source filtering. /health comes after it, so it is source-filtered but unsigned.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, IOptions<AgentOptions> configuredOptions, AgentRepository repository)
    {
        long timestamp = 0;
        AgentOptions options = configuredOptions.Value;

        // The integrated KVM viewer is an authenticated PC console. Its HTML
        // page contains no agent credentials and is public by design: the PC
        // app supplies both production and guest-override token URLs, and the
        // viewer cannot add HMAC headers to a browser WebSocket upgrade.
        if (context.Request.Method.Equals(HttpMethods.Get, StringComparison.OrdinalIgnoreCase) &&
            IsAnonymousConsoleViewerPath(context.Request.Path))
        {
            await next(context);
            return;
        }

        // Browser WebSocket clients cannot add agent HMAC headers. These paths
        // are still protected by a short-lived, single-use console token.
        if ((HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsConnect(context.Request.Method)) &&
            context.Request.Path.StartsWithSegments("/api/v1/console-sessions", out PathString consolePath))
        {
            string suffix = consolePath.Value ?? string.Empty;
            // Any depth under console-sessions qualifies if the path ends in /signal, compared
            // case-insensitively.
            if (suffix.EndsWith("/signal", StringComparison.OrdinalIgnoreCase))
            {
                await next(context);
                return;
            }
        }

        // Migration data is authenticated once at session creation. The later
        // session URLs (status, manifest, files, commit, activate, abort) are
        // exact, session-scoped capabilities used with the one-time transfer
        // token returned inside that protected response.
        if (IsMigrationTransferPath(context.Request.Path))
        {
            await next(context);
            return;
        }

        // An empty list turns source filtering off entirely.
        if (options.AllowedRemoteCidrs.Count > 0 && !RemoteAddressPolicy.IsAllowed(context.Connection.RemoteIpAddress, options.AllowedRemoteCidrs))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsJsonAsync(new ApiErrorEnvelope(new ApiError("SOURCE_IP_FORBIDDEN", "The remote source address is not allowed.", false)));
            return;
        }

        if (context.Request.Path.Equals(PathString.FromUriComponent("/health"), StringComparison.OrdinalIgnoreCase))
        {
            await next(context);
            return;
        }

        string apiKey = context.Request.Headers["X-Api-Key"].ToString();
        string timestampText = context.Request.Headers["X-Timestamp"].ToString();
        string nonce = context.Request.Headers["X-Nonce"].ToString();
        string providedSignature = context.Request.Headers["X-Signature"].ToString();
        // NumberStyles.None accepts only plain digits, with no sign or whitespace. The
        // 64-character length matches the lowercase or uppercase hex of a SHA-256 HMAC.
        if (!CryptographicEquals(apiKey, options.ApiKeyId) || !long.TryParse(timestampText, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out timestamp) ||
            nonce.Length is < 16 or > 128 || providedSignature.Length != 64)
        {
            await Unauthorized(context, "AUTH_HEADERS_INVALID");
            return;
        }

        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Rejects in both directions. For example, with a skew of 300, timestamp 1000 fails at now
        // 1301 and passes at 1300.
        if (Math.Abs(now - timestamp) > options.RequestClockSkewSeconds)
        {
            await Unauthorized(context, "AUTH_TIMESTAMP_EXPIRED");
            return;
        }

        // Buffering lets the body be read for hashing and then rewound for the handler.
        context.Request.EnableBuffering();
        string bodyHash;
        using (SHA256 sha = SHA256.Create())
        {
            byte[] bodyHashBytes = await sha.ComputeHashAsync(context.Request.Body, context.RequestAborted);
            // This portable shared contract is lowercase hexadecimal. At 64
            // characters it is always valid UTF-8.
            bodyHash = Convert.ToHexStringLower(bodyHashBytes);
        }
        // Without rewinding, the next handler would read an already consumed, empty body.
        context.Request.Body.Position = 0;
        // Makes the hex body hash available to later code in the same request through Items.
        context.Items["ZenriZa.BodySha256"] = bodyHash;
        string path = context.Request.Path.Value ?? "/";
        // Five newline-joined fields. The timestamp is the raw header text rather than the parsed
        // number, and Request.Path excludes the query string. For example:
        // "POST\n/api/v1/x\n1000\n<nonce>\n<body hex>".
        string canonical = string.Join(
            '\n',
            context.Request.Method.ToUpperInvariant(),
            path,
            timestampText,
            nonce,
            bodyHash);
        // Used only in the mismatch log below, so both sides can compare canonical strings without
        // logging them.
        string canonicalHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        using HMACSHA256 hmac = new(Encoding.UTF8.GetBytes(options.ApiSecret));
        // The key is the UTF-8 bytes of the configured secret, and the output is lowercase hex
        // like the body hash.
        string expectedSignature = Convert.ToHexStringLower(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical)));
        // Lowercasing the received signature means uppercase hex signatures also verify.
        string normalizedProvided = providedSignature.ToLowerInvariant();
        if (!CryptographicEquals(normalizedProvided, expectedSignature))
        {
            // Both signatures are known to be 64 characters here, so the 8-character prefixes are
            // always in range.
            logger.LogWarning(
                "event=auth_signature_invalid method={Method} path={Path} body_hash={BodyHash} timestamp={Timestamp} timestamp_length={TimestampLength} nonce={Nonce} nonce_length={NonceLength} received_signature_length={ReceivedSignatureLength} received_signature_prefix={ReceivedSignaturePrefix} expected_signature_prefix={ExpectedSignaturePrefix} canonical_sha256={CanonicalSha256}",
                context.Request.Method.ToUpperInvariant(),
                path,
                bodyHash,
                timestampText,
                timestampText.Length,
                nonce,
                nonce.Length,
                providedSignature.Length,
                providedSignature.Substring(0, 8),
                expectedSignature.Substring(0, 8),
                canonicalHash);
            await Unauthorized(context, "AUTH_SIGNATURE_INVALID");
            return;
        }
        // The nonce is stored only after the signature verifies, so unsigned traffic cannot fill
        // the store. The retention argument is twice the skew, matching the full accepted
        // timestamp span either side of now. A false result is reported as a replay.
        if (!await repository.TryRegisterNonceAsync(apiKey, nonce, timestamp, options.RequestClockSkewSeconds * 2, context.RequestAborted))
        {
            await Unauthorized(context, "AUTH_NONCE_REPLAYED");
            return;
        }
        await next(context);
    }

    /// <summary>
    /// Differing byte lengths return false at once; equal-length inputs are compared in time that
    /// does not depend on where they differ.
    /// </summary>
    private static bool CryptographicEquals(string left, string right)
    {
        byte[] a = Encoding.UTF8.GetBytes(left);
        byte[] b = Encoding.UTF8.GetBytes(right);
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }

    private static bool IsAnonymousConsoleViewerPath(PathString path)
    {
        return path.Equals(PathString.FromUriComponent("/console-viewer"), StringComparison.OrdinalIgnoreCase) ||
            path.Equals(PathString.FromUriComponent("/zenriza-console/console-viewer"), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsMigrationTransferPath(PathString path)
    {
        // Accepts {guid}, {guid}/manifest|commit|activate and {guid}/files/{name}, for any HTTP
        // method.
        if (!path.StartsWithSegments("/api/v1/migration-receive-sessions", out PathString suffix)) return false;
        string[] parts = (suffix.Value ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 1 && Guid.TryParse(parts[0], out _) &&
            (parts.Length == 1 || parts.Length == 2 && parts[1] is "manifest" or "commit" or "activate" ||
             parts.Length == 3 && parts[1] == "files" && !string.IsNullOrEmpty(parts[2]));
    }

    /// <summary>
    /// Every failure shares one message; only the code tells the caller which check failed.
    /// </summary>
    private static Task Unauthorized(HttpContext context, string code)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return context.Response.WriteAsJsonAsync(new ApiErrorEnvelope(new ApiError(code, "Request authentication failed.", false)));
    }
}

/// <summary>Stores provisioning payloads encrypted with the data protector, never in SQLite.</summary>
public sealed class ProtectedPayloadStore
{
    private readonly string root;
    private readonly IDataProtector protector;

    public ProtectedPayloadStore(IOptions<AgentOptions> options, IDataProtectionProvider provider)
    {
        root = options.Value.PayloadRoot;
        Directory.CreateDirectory(root);
        // The purpose string scopes the keys: only a protector created with this same purpose can
        // unprotect these payloads.
        protector = provider.CreateProtector("ZenriZa.HyperV.Agent.ProvisionPayload.v1");
    }

    public async Task SaveAsync(string taskId, string plaintextJson, CancellationToken cancellationToken)
    {
        string encrypted = protector.Protect(plaintextJson);
        string path = GetPath(taskId);
        string temporary = path + ".tmp";
        // Writing to a temporary file and then moving it means readers see either the old file or
        // the complete new one. A failed write leaves only the .tmp file behind.
        await File.WriteAllTextAsync(temporary, encrypted, cancellationToken);
        File.Move(temporary, path, overwrite: true);
    }

    public async Task<string> LoadAsync(string taskId, CancellationToken cancellationToken)
    {
        string encrypted = await File.ReadAllTextAsync(GetPath(taskId), cancellationToken);
        // Unprotect throws if the text was altered or the protecting key is unavailable.
        return protector.Unprotect(encrypted);
    }

    public void Delete(string taskId)
    {
        string path = GetPath(taskId);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Requiring a parseable GUID keeps directory separators out of the name, so the file stays
    /// under root.
    /// </summary>
    private string GetPath(string taskId)
    {
        // Task IDs are server-generated GUID strings.
        if (!Guid.TryParse(taskId, out _)) throw new InvalidDataException("Invalid task id.");
        return Path.Combine(root, taskId + ".payload");
    }
}

public static class RemoteAddressPolicy
{
    public static bool IsAllowed(System.Net.IPAddress? remoteAddress, IReadOnlyCollection<string> allowedCidrs)
    {
        if (remoteAddress is null) return false;
        if (remoteAddress.IsIPv4MappedToIPv6) remoteAddress = remoteAddress.MapToIPv4();
        // Loopback is accepted before the list is consulted, whatever the list contains.
        if (System.Net.IPAddress.IsLoopback(remoteAddress)) return true;

        // Every CIDR string is parsed again on each call, and an invalid entry throws here.
        return allowedCidrs.Any(cidr => ParseCidr(cidr).Contains(remoteAddress));
    }

    public static CidrRange ParseCidr(string value)
    {
        string[] parts = (value ?? string.Empty).Trim().Split('/', StringSplitOptions.TrimEntries);
        if (parts.Length is < 1 or > 2 || !System.Net.IPAddress.TryParse(parts[0], out System.Net.IPAddress? address))
            throw new InvalidOperationException("Invalid allowed CIDR: " + value);
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            throw new InvalidOperationException("Only IPv4 CIDRs are supported: " + value);

        // A bare address means /32, a single host. An unparseable prefix becomes -1 and is
        // rejected on the next line.
        int prefix = parts.Length == 2 && int.TryParse(parts[1], out int parsed) ? parsed : parts.Length == 1 ? 32 : -1;
        if (prefix is < 0 or > 32) throw new InvalidOperationException("Invalid IPv4 CIDR prefix: " + value);
        return new CidrRange(address, prefix);
    }
}

public sealed class CidrRange(System.Net.IPAddress network, int prefixLength)
{
    private readonly uint networkValue = ToUInt32(network) & Mask(prefixLength);
    private readonly uint mask = Mask(prefixLength);

    public bool Contains(System.Net.IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        // IPv6 addresses never match, since only IPv4 ranges can be built.
        return address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && (ToUInt32(address) & mask) == networkValue;
    }

    /// <summary>
    /// Zero is special-cased because C# masks a 32-bit shift count to its low 5 bits, so shifting
    /// by 32 would leave all ones. For example, /24 gives 0xFFFFFF00.
    /// </summary>
    private static uint Mask(int prefix) => prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
    private static uint ToUInt32(System.Net.IPAddress address)
    {
        byte[] b = address.GetAddressBytes();
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }
}
