/*
 * Runs browser console sessions for VMs. CreateAsync validates the request, checks that the VM is
 * running, picks free ports, starts a console host process, waits until it listens and then stores
 * the session in a shared dictionary keyed by id. HandleSignalAsync lets one browser WebSocket per
 * session, proven by the session's token, relay messages to the host's local signalling socket. A
 * session leaves the dictionary through CloseAsync, the five-second sweep, a failed start or Agent
 * shutdown; each path removes the entry first and then calls StopAsync, which kills the host and
 * deletes its data folder. Creates are serialized by a semaphore, and the attach check locks the
 * session object.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Security;

namespace ZenriZa.HyperV.Agent.Services;

/// <summary>
/// Browser consoles. Each session starts one console host process (Console:ConsoleHostPath) for
/// the VM on a signalling port and a media port of the configured ranges; the browser reaches it
/// through this Agent's WebSocket relay at /api/v1/console-sessions/{id}/signal. The first message
/// on that socket must carry the session's one-time access token. Expired sessions are closed by
/// the background sweep, and every session is closed when the Agent stops.
/// </summary>
public sealed class ConsoleSessionService(
    IOptions<AgentOptions> configured,
    IConsoleVmStateProbe vmState,
    ILogger<ConsoleSessionService> logger) : BackgroundService
{
    /// <summary>
    /// Live sessions keyed by id, case-insensitive. The creating path, CloseAsync, the sweep and
    /// shutdown all remove entries, and TryRemove decides which of them gets to stop a session.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConsoleSession> sessions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serializes CreateAsync, so the idempotency lookup, the capacity count and the port choice
    /// all see the same set of sessions. Without it, two concurrent creates could pick the same
    /// free port.
    /// </summary>
    private readonly SemaphoreSlim createLock = new(1, 1);

    /// <summary>
    /// Reports the enabled flag and the TTL and concurrency limits from configuration; every other
    /// value is a fixed constant.
    /// </summary>
    public ConsoleSessionCapabilities GetCapabilities()
    {
        var console = configured.Value.Console;
        return new ConsoleSessionCapabilities(
            console.Enabled,
            "webrtc",
            false,
            console.DefaultTtlSeconds,
            console.MaxTtlSeconds,
            console.MaxConcurrentSessions,
            "h264",
            true,
            true,
            false,
            true,
            false);
    }

    /// <summary>
    /// Validates cheap inputs first, then, under createLock, replays or refuses an earlier create
    /// with the same key and starts a new host process. It returns only after the host accepts
    /// connections on its signalling port.
    /// </summary>
    public async Task<ConsoleSessionResponse> CreateAsync(
        VmRecord vm,
        CreateConsoleSessionRequest request,
        string idempotencyKey,
        string bodyHash,
        CancellationToken cancellationToken)
    {
        var console = configured.Value.Console;
        if (!console.Enabled)
            throw new ConsoleSessionException("CONSOLE_DISABLED", "Browser consoles are disabled on this node.", StatusCodes.Status503ServiceUnavailable);
        // The key must be 8 to 160 characters long and the body hash non-blank, because replays
        // are matched on both.
        if (idempotencyKey.Length is < 8 or > 160 || string.IsNullOrWhiteSpace(bodyHash))
            throw new ConsoleSessionException("IDEMPOTENCY_KEY_REQUIRED", "A stable Idempotency-Key header is required.", StatusCodes.Status400BadRequest);
        // Without a requested TTL the configured default is used. For example, with a maximum of
        // 3600, a ttlSeconds of 20 or 4000 is rejected.
        var ttl = request.TtlSeconds ?? console.DefaultTtlSeconds;
        if (ttl < 30 || ttl > console.MaxTtlSeconds)
            throw new ConsoleSessionException("CONSOLE_TTL_INVALID", $"ttlSeconds must be between 30 and {console.MaxTtlSeconds}.", StatusCodes.Status400BadRequest);
        try
        {
            // Each CIDR is parsed only to validate it, and a parse failure becomes a 400. An empty
            // list passes here and later means any source may attach.
            foreach (var source in request.AllowedSourceCidrs) RemoteAddressPolicy.ParseCidr(source);
        }
        catch (InvalidOperationException exception)
        {
            throw new ConsoleSessionException("CONSOLE_SOURCE_INVALID", exception.Message, StatusCodes.Status400BadRequest);
        }

        await createLock.WaitAsync(cancellationToken);
        try
        {
            // A retried create with the same key and body gets the session it created, token
            // included, while the browser has not attached yet.
            if (sessions.Values.FirstOrDefault(x => x.IdempotencyKey == idempotencyKey) is { } replay)
            {
                if (!replay.BodyHash.Equals(bodyHash, StringComparison.OrdinalIgnoreCase))
                    throw new ConsoleSessionException("IDEMPOTENCY_BODY_MISMATCH", "The idempotency key was already used with a different request body.");
                // Once a browser has attached, the one-time token is spent, so replaying the
                // response would hand out a useless token.
                if (replay.BrowserAttached || replay.Status != "ready")
                    throw new ConsoleSessionException("CONSOLE_SESSION_ALREADY_USED", "The console session for this key was already used.");
                return replay.Response;
            }
            // Only sessions in the "ready" state count toward MaxConcurrentSessions.
            if (sessions.Values.Count(x => x.Status == "ready") >= console.MaxConcurrentSessions)
                throw new ConsoleSessionException("CONSOLE_CAPACITY_EXHAUSTED", "All console sessions of this node are in use.", StatusCodes.Status429TooManyRequests);
            // Throws a ConsoleSessionException when the VM is not running or its state cannot be
            // read, before any port or process is taken.
            await vmState.EnsureRunningAsync(vm.Name, cancellationToken);
            // Each port is the lowest one in its range not held by a session still in the
            // dictionary, so a port is reused once its session has been removed.
            var signalingPort = FreePort(console.SignalingPortStart, console.SignalingPortEnd, x => x.SignalingPort);
            var mediaPort = FreePort(console.MediaPortStart, console.MediaPortEnd, x => x.MediaPort);
            var id = Guid.NewGuid().ToString();
            // 32 random bytes become a 64-character lowercase hex token. Only its SHA-256 hash is
            // kept for checking; the plain token lives only inside the stored response, for
            // replays.
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            var now = DateTimeOffset.UtcNow;
            // A per-session folder named by the session id; StopAsync deletes it.
            var dataRoot = Path.Combine(console.DataRoot, id);
            Directory.CreateDirectory(dataRoot);
            var start = new ProcessStartInfo(console.ConsoleHostPath) { UseShellExecute = false, CreateNoWindow = true };
            // ArgumentList passes each value as a separate argument, so a VM name with spaces
            // reaches the host intact without manual quoting.
            foreach (var argument in new[]
            {
                "--session-id", id, "--vm-name", vm.Name, "--vm-id", vm.HyperVVmId ?? string.Empty,
                "--signaling-port", signalingPort.ToString(), "--media-bind", console.MediaBindAddress,
                "--media-port", mediaPort.ToString(), "--gateway", console.GatewayPath, "--data-root", dataRoot,
                "--ttl-seconds", ttl.ToString(),
            })
                start.ArgumentList.Add(argument);
            var process = Process.Start(start)
                ?? throw new ConsoleSessionException("CONSOLE_HOST_START_FAILED", "The console host could not be started.", StatusCodes.Status503ServiceUnavailable);
            // The signal and viewer URLs both carry the session id and token.
            var urls = ConsolePublicUrls.Build(console.PublicBaseUrl, id, token);
            var response = new ConsoleSessionResponse(
                id,
                Program.VmDisplayId(vm),
                vm.Id,
                "ready",
                "webrtc",
                false,
                now,
                now.AddSeconds(ttl),
                urls.SignalUrl,
                token,
                request.AllowedSourceCidrs,
                new ConsoleControlCapabilities(true, true, false, true, false),
                "h264")
            { ViewerUrl = urls.ViewerUrl };
            // The session is stored before the readiness probe, so the shutdown loop in
            // ExecuteAsync can also find and stop it.
            var session = sessions[id] = new ConsoleSession
            {
                Id = id,
                VmId = response.VmId,
                InternalVmId = vm.Id,
                IdempotencyKey = idempotencyKey,
                BodyHash = bodyHash,
                TokenHash = SHA256.HashData(Encoding.UTF8.GetBytes(token)),
                AllowedSourceCidrs = request.AllowedSourceCidrs,
                SignalingPort = signalingPort,
                MediaPort = mediaPort,
                DataRoot = dataRoot,
                Process = process,
                CreatedAt = now,
                ExpiresAt = response.ExpiresAt,
                UpdatedAt = now,
                Response = response,
            };
            // The session is ready once its host listens on the signalling port, so that a
            // browser attaching at once reaches it instead of spending its one-time token.
            if (!await HostListensAsync(session, cancellationToken))
            {
                // Removing the entry first keeps the sweep from stopping the same session a second
                // time.
                sessions.TryRemove(id, out _);
                await StopAsync(session, "closed", "CONSOLE_HOST_START_FAILED");
                throw new ConsoleSessionException("CONSOLE_HOST_START_FAILED", "The console host could not be started.", StatusCodes.Status503ServiceUnavailable);
            }
            logger.LogInformation("event=console_session_created session={SessionId} vm={VmName} signalingPort={Port}", id, vm.Name, signalingPort);
            return response;
        }
        finally
        {
            createLock.Release();
        }
    }

    /// <summary>
    /// Returns null for unknown ids, and also for sessions that have already been closed or swept,
    /// because those are removed from the dictionary.
    /// </summary>
    public ConsoleSessionStatusResponse? GetStatus(string sessionId) =>
        sessions.TryGetValue(sessionId, out var session) ? Status(session) : null;

    public async Task<ConsoleSessionStatusResponse?> CloseAsync(string sessionId, CancellationToken cancellationToken)
    {
        // Only the caller that removes the entry stops the session. Cancelling its Closing token
        // inside StopAsync also ends any relay that is running for it.
        if (!sessions.TryRemove(sessionId, out var session)) return null;
        await StopAsync(session, "closed", string.Empty);
        return Status(session);
    }

    /// <summary>
    /// Relays one browser WebSocket to the session's console host. The browser must come from an
    /// allowed origin and source, and its first text message must be the access token; the token
    /// works once.
    /// </summary>
    public async Task HandleSignalAsync(HttpContext context, string sessionId, CancellationToken cancellationToken)
    {
        var console = configured.Value.Console;
        if (!context.WebSockets.IsWebSocketRequest)
        {
            await Reject(context, StatusCodes.Status400BadRequest, "CONSOLE_WEBSOCKET_REQUIRED", "The signal endpoint accepts WebSocket connections only.");
            return;
        }
        // Expiry is checked here as well, because the sweep only runs every five seconds.
        if (!sessions.TryGetValue(sessionId, out var session) || session.Status != "ready" || session.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            await Reject(context, StatusCodes.Status404NotFound, "CONSOLE_SESSION_NOT_FOUND", "The console session does not exist.");
            return;
        }
        var origin = context.Request.Headers.Origin.ToString();
        if (!console.AllowedOrigins.Any(x => x.TrimEnd('/').Equals(origin.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)))
        {
            await Reject(context, StatusCodes.Status403Forbidden, "CONSOLE_ORIGIN_FORBIDDEN", "The browser origin is not allowed.");
            return;
        }
        // An empty CIDR list means there is no source restriction.
        if (session.AllowedSourceCidrs.Count > 0 && !RemoteAddressPolicy.IsAllowed(context.Connection.RemoteIpAddress, session.AllowedSourceCidrs))
        {
            await Reject(context, StatusCodes.Status403Forbidden, "CONSOLE_SOURCE_FORBIDDEN", "This source may not open the console.");
            return;
        }
        // All rejections above are written as JSON HTTP errors before the upgrade; after this
        // point, failures can only be reported by closing the socket.
        using var browser = await context.WebSockets.AcceptWebSocketAsync();
        var first = await ReceiveTextAsync(browser, cancellationToken);
        bool valid;
        // The token check and the setting of BrowserAttached happen together under the lock, so
        // two sockets presenting the same token at the same time cannot both attach.
        lock (session)
        {
            // The token is trimmed before hashing, so surrounding whitespace such as a trailing
            // newline still matches. The hashes are compared in fixed time.
            valid = first is not null
                && CryptographicOperations.FixedTimeEquals(SHA256.HashData(Encoding.UTF8.GetBytes(first.Trim())), session.TokenHash)
                && !session.BrowserAttached;
            if (valid)
            {
                session.BrowserAttached = true;
                session.UpdatedAt = DateTimeOffset.UtcNow;
            }
        }
        if (!valid)
        {
            await browser.CloseAsync(WebSocketCloseStatus.PolicyViolation, "CONSOLE_TOKEN_INVALID", cancellationToken);
            return;
        }
        using var host = new ClientWebSocket();
        // The local host socket is opened only after the browser has proved the token.
        await host.ConnectAsync(new Uri($"ws://127.0.0.1:{session.SignalingPort}/"), cancellationToken);
        // The linked token ends both pumps when the request is aborted or when StopAsync cancels
        // the session's Closing token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, session.Closing.Token);
        // The relay ends as soon as either direction finishes, for example when the browser
        // closes.
        await Task.WhenAny(PumpAsync(browser, host, linked.Token), PumpAsync(host, browser, linked.Token));
        // Cancelling stops the pump that is still waiting, and then both sockets are closed.
        linked.Cancel();
        await CloseQuietlyAsync(browser);
        await CloseQuietlyAsync(host);
    }

    /// <summary>
    /// Serves the console viewer page beside the executable; it is public because it carries no
    /// credentials (the token stays in the URL fragment).
    /// </summary>
    public static IResult Viewer(HttpContext context, AgentOptions options)
    {
        // The page is looked up next to the running executable, and a 404 is returned while
        // consoles are disabled.
        var page = Path.Combine(AppContext.BaseDirectory, "console-viewer.html");
        if (!options.Console.Enabled || !File.Exists(page))
            return Results.NotFound();
        context.Response.Headers.CacheControl = "no-store";
        // Scripts and styles may only be inline, and connections may go to this origin or to any
        // ws:/wss: endpoint, which the signalling socket needs.
        context.Response.Headers["Content-Security-Policy"] = "default-src 'self'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; connect-src 'self' ws: wss:; media-src 'self' blob:";
        context.Response.Headers["X-Content-Type-Options"] = "nosniff";
        return Results.File(page, "text/html; charset=utf-8");
    }

    /// <summary>
    /// Every five seconds this removes and stops sessions that have expired or whose host process
    /// has exited. When the Agent stops, the finally block stops every remaining session.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                // ToList takes a snapshot, so entries can be removed while the loop iterates.
                foreach (var session in sessions.Values.Where(x => x.ExpiresAt <= DateTimeOffset.UtcNow || x.Process.HasExited).ToList())
                {
                    // TryRemove settles a race with CloseAsync. A host that has exited is recorded
                    // as "expired" with CONSOLE_HOST_EXITED.
                    if (sessions.TryRemove(session.Id, out _))
                        await StopAsync(session, "expired", session.Process.HasExited ? "CONSOLE_HOST_EXITED" : string.Empty);
                }
            }
        }
        finally
        {
            foreach (var session in sessions.Values.ToList())
                if (sessions.TryRemove(session.Id, out _))
                    await StopAsync(session, "closed", string.Empty);
        }
    }

    /// <summary>
    /// Scans the range from the first port up and returns the first port no live session holds; if
    /// the range is exhausted it throws a 429.
    /// </summary>
    private int FreePort(int first, int last, Func<ConsoleSession, int> used)
    {
        var taken = sessions.Values.Select(used).ToHashSet();
        for (var port = first; port <= last; port++)
            if (!taken.Contains(port)) return port;
        throw new ConsoleSessionException("CONSOLE_CAPACITY_EXHAUSTED", "No console port is free.", StatusCodes.Status429TooManyRequests);
    }

    /// <summary>
    /// Waits up to 30 seconds for the host to accept a connection on its signalling port; false
    /// when it exits or never listens.
    /// </summary>
    private static async Task<bool> HostListensAsync(ConsoleSession session, CancellationToken cancellationToken)
    {
        // 300 attempts with a 100 ms pause between them comes to about 30 seconds. The loop ends
        // early if the process exits, and cancellation throws out of the wait.
        for (var attempt = 0; attempt < 300 && !session.Process.HasExited; attempt++)
        {
            using var probe = new TcpClient();
            try
            {
                await probe.ConnectAsync(IPAddress.Loopback, session.SignalingPort, cancellationToken);
                return true;
            }
            catch (SocketException)
            {
                await Task.Delay(100, cancellationToken);
            }
        }
        return false;
    }

    /// <summary>
    /// Marks the session, cancels its relays, kills the host process tree and deletes the data
    /// folder. Kill and cleanup failures are logged rather than thrown, so callers always finish
    /// their removal.
    /// </summary>
    private async Task StopAsync(ConsoleSession session, string status, string errorCode)
    {
        session.Status = status;
        // When no new error code is given, an earlier one is kept.
        session.ErrorCode = string.IsNullOrEmpty(errorCode) ? session.ErrorCode : errorCode;
        session.UpdatedAt = DateTimeOffset.UtcNow;
        // Cancelling before the kill ends the relays promptly instead of leaving them waiting on a
        // dead socket.
        session.Closing.Cancel();
        try
        {
            if (!session.Process.HasExited)
            {
                session.Process.Kill(entireProcessTree: true);
                // The wait is bounded to 10 seconds; a timeout is logged by the catch below.
                await session.Process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or TimeoutException or System.ComponentModel.Win32Exception)
        {
            logger.LogWarning(exception, "event=console_host_stop_failed session={SessionId}", session.Id);
        }
        try
        {
            if (Directory.Exists(session.DataRoot)) Directory.Delete(session.DataRoot, recursive: true);
        }
        catch (IOException exception)
        {
            logger.LogWarning(exception, "event=console_data_cleanup_failed session={SessionId}", session.Id);
        }
        logger.LogInformation("event=console_session_stopped session={SessionId} status={Status}", session.Id, status);
    }

    /// <summary>
    /// Builds the status reply from the session's current fields.
    /// </summary>
    private static ConsoleSessionStatusResponse Status(ConsoleSession session) => new(
        session.Id, session.VmId, session.InternalVmId, session.Status, session.BrowserAttached,
        session.CreatedAt, session.ExpiresAt, session.UpdatedAt, session.ErrorCode);

    /// <summary>
    /// Reads one complete text message of at most 4096 bytes. It returns null for binary or close
    /// frames and for longer messages, and HandleSignalAsync treats null as an invalid token.
    /// </summary>
    private static async Task<string?> ReceiveTextAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[4096];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType != WebSocketMessageType.Text) return null;
            message.Write(buffer, 0, result.Count);
            // The limit applies to the accumulated total: two 3000-byte fragments make 6000 bytes
            // and are rejected.
            if (message.Length > 4096) return null;
            if (result.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
        }
    }

    /// <summary>
    /// Copies messages one way until either socket stops being open, a close frame arrives or the
    /// token is cancelled. Socket errors and cancellation end the pump quietly.
    /// </summary>
    private static async Task PumpAsync(WebSocket from, WebSocket to, CancellationToken cancellationToken)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (from.State == WebSocketState.Open && to.State == WebSocketState.Open)
            {
                var result = await from.ReceiveAsync(buffer, cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close) return;
                // Each received chunk is forwarded with its own message type and end flag, so a
                // message fragmented across reads keeps its boundaries.
                await to.SendAsync(buffer.AsMemory(0, result.Count), result.MessageType, result.EndOfMessage, cancellationToken);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
        {
        }
    }

    private static async Task CloseQuietlyAsync(WebSocket socket)
    {
        try
        {
            // CloseAsync is only attempted in the Open or CloseReceived states; errors while
            // closing are ignored.
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closed", CancellationToken.None);
        }
        catch (WebSocketException)
        {
        }
    }

    private static Task Reject(HttpContext context, int statusCode, string code, string message)
    {
        context.Response.StatusCode = statusCode;
        return context.Response.WriteAsJsonAsync(new ApiErrorEnvelope(new ApiError(code, message)));
    }

    /// <summary>
    /// Per-session state. Init-only fields are fixed at creation, while Status, BrowserAttached,
    /// UpdatedAt and ErrorCode change during attach and StopAsync.
    /// </summary>
    private sealed class ConsoleSession
    {
        public required string Id { get; init; }
        public required string VmId { get; init; }
        public required string InternalVmId { get; init; }
        public required string IdempotencyKey { get; init; }
        public required string BodyHash { get; init; }
        public required byte[] TokenHash { get; init; }
        public required IReadOnlyList<string> AllowedSourceCidrs { get; init; }
        public required int SignalingPort { get; init; }
        public required int MediaPort { get; init; }
        public required string DataRoot { get; init; }
        public required Process Process { get; init; }
        public required ConsoleSessionResponse Response { get; init; }
        public DateTimeOffset CreatedAt { get; init; }
        public DateTimeOffset ExpiresAt { get; init; }
        public DateTimeOffset UpdatedAt { get; set; }
        public string Status { get; set; } = "ready";
        public bool BrowserAttached { get; set; }
        public string ErrorCode { get; set; } = string.Empty;
        /// <summary>
        /// Cancelled by StopAsync to end the session's relay.
        /// </summary>
        public CancellationTokenSource Closing { get; } = new();
    }
}

/// <summary>
/// A console opens only against a running VM: the probe asks Hyper-V for the VM's state.
/// </summary>
public sealed class HyperVConsoleVmStateProbe(VmOperationsQueryService queries) : IConsoleVmStateProbe
{
    /// <summary>
    /// Throws a 503 when the power state cannot be read and a ConsoleSessionException when the VM
    /// is not running; otherwise it returns.
    /// </summary>
    public async Task EnsureRunningAsync(string vmName, CancellationToken cancellationToken)
    {
        string state;
        try
        {
            state = await queries.GetPowerStateAsync(vmName, cancellationToken);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        {
            throw new ConsoleSessionException("CONSOLE_VM_STATE_UNAVAILABLE", "The VM's power state could not be read.", StatusCodes.Status503ServiceUnavailable);
        }
        // Only the exact state "Running", ignoring case, passes.
        if (!state.Equals("Running", StringComparison.OrdinalIgnoreCase))
            throw new ConsoleSessionException("CONSOLE_VM_NOT_RUNNING", "The VM must be running to open a console.");
    }
}
