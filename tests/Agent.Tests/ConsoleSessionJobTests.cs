/*
 * Tests the browser console against the running Agent. Because the HTTP create route is refused at
 * the licence gate, CreateBehindGateAsync calls ConsoleSessionService directly from the test
 * server's services with the same idempotency key and body hash the route would pass. Status,
 * viewer and delete then go over HTTP, and AttachAsync opens the signalling WebSocket as a local
 * browser that sends its token first. HostRecordAsync waits for the console host's JSON record in
 * the session's data directory, which holds the pid and arguments later checked. After a close or
 * a sweep, the tests check that both the process and that directory are gone.
 */
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Xunit.Abstractions;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;
using ZenriZa.HyperV.Agent.Services;

namespace Agent.Tests;

/// <summary>
/// The browser console job (A26) through the running Agent: sessions are
/// created right behind the licence gate of POST …/console-sessions (the gated route itself
/// answers LICENSE_REQUIRED in AgentJobTests), each starts the console host stand-in of
/// stubs/console-host, and the signalling WebSocket goes through the Agent's own relay.
/// </summary>
[Collection("agent")]
public sealed class ConsoleSessionJobTests(AgentFixture agent, ITestOutputHelper output)
{
    /// <summary>
    /// Static because xUnit makes a new class instance per test; holding the Task rather than the
    /// result lets every test await the one create.
    /// </summary>
    private static Task<AgentFixture.CreatedVm>? consoleVm;

    /// <summary>The running VM that the sessions open a console on; none of them changes it.</summary>
    private Task<AgentFixture.CreatedVm> ConsoleVm =>
        consoleVm ??= agent.CreateAsync(AgentFixture.CreateBody("CS130001", "i13-console", "192.0.2.130", "good"), "create-i13-console-0001");

    [Fact]
    public async Task A26_A_session_behind_the_gate_relays_the_browser_to_its_console_host_until_closed()
    {
        // The VM is kept for its hyperVVmId, which must reach the console host's arguments.
        var vm = await ConsoleVm;
        var session = await CreateBehindGateAsync("CS130001", """{"ttlSeconds":120,"allowedSourceCidrs":["127.0.0.1/32"]}""", "console-i13-0001");
        var host = await HostRecordAsync(session.Id);
        var status = await agent.SendAsync("GET", "/api/v1/console-sessions/" + session.Id);
        // PathAndQuery drops the #fragment, so the access token in the viewer URL never reaches
        // the server; the viewer page is served unsigned.
        var viewer = await agent.SendAsync("GET", new Uri(session.ViewerUrl!).PathAndQuery, sign: false);
        using var browser = await AttachAsync(session, session.AccessToken);
        await browser.SendAsync(Encoding.UTF8.GetBytes("""{"type":"key","down":true,"code":"KeyA"}"""), WebSocketMessageType.Text, true, CancellationToken.None);
        // The host answers the relayed key event with an ack naming the session and VM.
        var answer = await ReceiveAsync(browser);
        var attached = await agent.SendAsync("GET", "/api/v1/console-sessions/" + session.Id);
        var closed = await agent.SendAsync("DELETE", "/api/v1/console-sessions/" + session.Id);
        // After DELETE the relay closes the socket, and ReceiveAsync returns the close reason
        // "closed".
        var relayEnd = await ReceiveAsync(browser);
        var gone = await agent.SendAsync("GET", "/api/v1/console-sessions/" + session.Id);
        output.WriteLine($"session: {JsonSerializer.Serialize(session, JsonSerializerOptions.Web)}\nhost: {host}\nGET: {status.Body}\nrelayed answer: {answer}\nafter attach: {attached.Body}\nDELETE: {closed.Body}");

        Assert.Equal(("ready", "CS130001"), (session.Status, session.VmId));
        Assert.Equal($"ws://localhost/api/v1/console-sessions/{session.Id}/signal", session.SignalUrl);
        Assert.Equal($"http://localhost/console-viewer?signal={Uri.EscapeDataString(session.SignalUrl)}#{session.AccessToken}", session.ViewerUrl);
        var arguments = host.GetProperty("arguments").EnumerateArray().Select(x => x.GetString()!).ToArray();
        // Index 7 is the value after "--signaling-port" at index 6; the Agent picks the port, so
        // it is read back and only its range is checked.
        var signalingPort = int.Parse(arguments[7]);
        Assert.InRange(signalingPort, 49200, 49299);
        Assert.Equal(
            ["--session-id", session.Id, "--vm-name", "i13-console", "--vm-id", vm.Task.GetProperty("result").GetProperty("hyperVVmId").GetString()!,
             "--signaling-port", arguments[7], "--media-bind", "127.0.0.1", "--media-port", "48000",
             "--gateway", Path.Combine(agent.Root, "console-gateway"), "--data-root", Path.Combine(agent.ConsoleDataRoot, session.Id), "--ttl-seconds", "120"],
            arguments);
        Assert.Equal(200, status.Status);
        Assert.Equal(("ready", false), (status.Json.GetProperty("status").GetString(), status.Json.GetProperty("browserAttached").GetBoolean()));
        Assert.Equal(200, viewer.Status);
        Assert.Contains("<title>ZenriZa console</title>", viewer.Body);
        Assert.Equal($$"""{"type":"ack","received":"key","sessionId":"{{session.Id}}","vmName":"i13-console"}""", answer);
        Assert.True(attached.Json.GetProperty("browserAttached").GetBoolean());
        Assert.Equal(200, closed.Status);
        Assert.Equal("closed", closed.Json.GetProperty("status").GetString());
        Assert.Equal("closed", relayEnd);
        // The host's /proc entry is gone once its process has ended, which holds on Linux.
        Assert.False(Directory.Exists("/proc/" + host.GetProperty("pid").GetInt32()));
        Assert.False(Directory.Exists(Path.Combine(agent.ConsoleDataRoot, session.Id)));
        Assert.Equal(404, gone.Status);
        Assert.Equal("CONSOLE_SESSION_NOT_FOUND", gone.ErrorCode);
    }

    [Fact]
    public async Task A26_The_signal_reaches_the_host_right_after_the_create_and_takes_the_one_time_token_once()
    {
        // Only the VM's existence is needed here; the session is created and attached at once.
        await ConsoleVm;
        // The browser attaches as soon as the session is created, as a viewer opened at once does.
        var session = await CreateBehindGateAsync("CS130001", """{"ttlSeconds":60}""", "console-i13-0002");
        // A token of 64 zeros is refused with PolicyViolation and the reason
        // CONSOLE_TOKEN_INVALID.
        using var wrong = await AttachAsync(session, new string('0', 64));
        var wrongAnswer = await ReceiveAsync(wrong);
        using var first = await AttachAsync(session, session.AccessToken);
        await first.SendAsync(Encoding.UTF8.GetBytes("hello"), WebSocketMessageType.Text, true, CancellationToken.None);
        var firstAnswer = await ReceiveAsync(first);
        // The valid token is reused on a second socket; it is one-time, so this attach is refused
        // like the wrong one.
        using var second = await AttachAsync(session, session.AccessToken);
        var secondAnswer = await ReceiveAsync(second);
        await agent.SendAsync("DELETE", "/api/v1/console-sessions/" + session.Id);

        Assert.Equal((WebSocketCloseStatus.PolicyViolation, "CONSOLE_TOKEN_INVALID"), (wrong.CloseStatus, wrongAnswer));
        Assert.Contains("\"received\":\"text\"", firstAnswer);
        Assert.Equal((WebSocketCloseStatus.PolicyViolation, "CONSOLE_TOKEN_INVALID"), (second.CloseStatus, secondAnswer));
    }

    [Fact]
    public async Task A26_Creates_that_cannot_open_a_console_get_the_code_refusals()
    {
        // A separate VM, so stopping it leaves the shared console VM running for the other tests.
        await agent.CreateAsync(AgentFixture.CreateBody("CS130002", "i13-stopped", "192.0.2.131", "good"), "create-i13-stopped-0001");
        await AgentFixture.RunPowerShellAsync("Stop-VM -Name i13-stopped -TurnOff -Force");

        var stopped = await Assert.ThrowsAsync<ConsoleSessionException>(() => CreateBehindGateAsync("CS130002", "{}", "console-i13-0003"));
        // The VM is still stopped, yet the expected code is the TTL one, so a 10-second TTL is
        // rejected before the running check.
        var shortTtl = await Assert.ThrowsAsync<ConsoleSessionException>(() => CreateBehindGateAsync("CS130002", """{"ttlSeconds":10}""", "console-i13-0004"));
        // An empty idempotency key gets IDEMPOTENCY_KEY_REQUIRED.
        var unkeyed = await Assert.ThrowsAsync<ConsoleSessionException>(() => CreateBehindGateAsync("CS130002", "{}", ""));

        Assert.Equal(("CONSOLE_VM_NOT_RUNNING", 409), (stopped.Code, stopped.StatusCode));
        Assert.Equal(("CONSOLE_TTL_INVALID", 400), (shortTtl.Code, shortTtl.StatusCode));
        Assert.Equal(("IDEMPOTENCY_KEY_REQUIRED", 400), (unkeyed.Code, unkeyed.StatusCode));
    }

    [Fact]
    public async Task A26_A_session_whose_host_ended_at_its_ttl_is_swept()
    {
        await ConsoleVm;
        var session = await CreateBehindGateAsync("CS130001", """{"ttlSeconds":60}""", "console-i13-0005");
        var host = await HostRecordAsync(session.Id);
        // Killing the host directly, before any close, leaves the sweep to notice the host is
        // gone.
        System.Diagnostics.Process.GetProcessById(host.GetProperty("pid").GetInt32()).Kill();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // Polls every 250 ms until the session no longer answers 200, giving up after 30 seconds.
        while ((await agent.SendAsync("GET", "/api/v1/console-sessions/" + session.Id)).Status == 200)
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The session was not swept.");
            await Task.Delay(250);
        }

        Assert.False(Directory.Exists(Path.Combine(agent.ConsoleDataRoot, session.Id)));
    }

    /// <summary>
    /// POST …/console-sessions as the route runs it once RequireForMutation lets it pass: the
    /// VM resolved by the repository, then ConsoleSessionService.CreateAsync with the
    /// Idempotency-Key and the body hash that the HMAC middleware records for a signed request.
    /// </summary>
    private async Task<ConsoleSessionResponse> CreateBehindGateAsync(string vmRef, string body, string idempotencyKey)
    {
        var services = agent.Factory.Services;
        // vm is taken as resolved (vm!); an unknown reference would fail inside CreateAsync.
        var vm = await services.GetRequiredService<AgentRepository>().ResolveVmAsync(vmRef, CancellationToken.None);
        var request = JsonSerializer.Deserialize<CreateConsoleSessionRequest>(body, JsonSerializerOptions.Web)!;
        // The hash is the lowercase hex SHA-256 of the exact body bytes, so a replayed create with
        // the same key and body matches.
        var bodyHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
        return await services.GetRequiredService<ConsoleSessionService>().CreateAsync(vm!, request, idempotencyKey, bodyHash, CancellationToken.None);
    }

    /// <summary>Waits until the session's console host has recorded its pid and arguments.</summary>
    private async Task<JsonElement> HostRecordAsync(string sessionId)
    {
        var path = Path.Combine(agent.ConsoleDataRoot, sessionId, "console-host.json");
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            // IOException while the file is missing or locked and JsonException while it is half
            // written are retried every 100 ms; past the deadline the filter is false and the
            // error propagates.
            try
            {
                return JsonDocument.Parse(File.ReadAllText(path)).RootElement;
            }
            catch (Exception exception) when (exception is IOException or JsonException && DateTime.UtcNow < deadline)
            {
                await Task.Delay(100);
            }
        }
    }

    /// <summary>A browser on this machine at the viewer's origin opens the signal URL and sends the token first.</summary>
    private async Task<WebSocket> AttachAsync(ConsoleSessionResponse session, string token)
    {
        var client = agent.Factory.Server.CreateWebSocketClient();
        client.ConfigureRequest = request =>
        {
            // The Origin matches the viewer's origin, and the loopback address matches the
            // session's allowed CIDR.
            request.Headers.Origin = "http://localhost";
            request.HttpContext.Connection.RemoteIpAddress = IPAddress.Loopback;
        };
        var socket = await client.ConnectAsync(new Uri(session.SignalUrl), CancellationToken.None);
        // The token goes as the first text message, before any console traffic.
        await socket.SendAsync(Encoding.UTF8.GetBytes(token), WebSocketMessageType.Text, true, CancellationToken.None);
        return socket;
    }

    /// <summary>The next text message, or the close reason when the other side closes.</summary>
    private static async Task<string> ReceiveAsync(WebSocket socket)
    {
        // The receive is cancelled after 30 seconds, so a silent relay fails the test instead of
        // hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var buffer = new byte[4096];
        var received = await socket.ReceiveAsync(buffer, timeout.Token);
        // On a Close frame the close description is returned, so the callers compare refusal codes
        // as strings.
        return received.MessageType == WebSocketMessageType.Close ? received.CloseStatusDescription! : Encoding.UTF8.GetString(buffer, 0, received.Count);
    }
}
