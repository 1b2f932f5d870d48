// Stand-in for the browser console host that the Agent starts for each console session
// (Agent:Console:ConsoleHostPath). The real host is a WebRTC host over RDP to the VM and is not
// rebuilt here. This one takes the Agent's arguments, listens on 127.0.0.1 at --signaling-port for
// the WebSocket that the Agent relays from the browser, and answers each signalling message
// plainly: {"type":"ack","received":<the message's type>,"sessionId":..,"vmName":..}; there is no
// screen, media port or gateway behind it. Once it listens it writes console-host.json (its pid
// and arguments) into --data-root. At --ttl-seconds it closes its sockets and exits.
//   ConsoleHostStandIn --session-id ID --vm-name NAME --vm-id GUID --signaling-port PORT
//     --media-bind ADDRESS --media-port PORT --gateway PATH --data-root DIR --ttl-seconds N
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

var options = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
using var ttl = new CancellationTokenSource(TimeSpan.FromSeconds(int.Parse(options["ttl-seconds"])));
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, int.Parse(options["signaling-port"])));
var app = builder.Build();
app.UseWebSockets();
app.Run(async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    using var ending = CancellationTokenSource.CreateLinkedTokenSource(ttl.Token, context.RequestAborted);
    var buffer = new byte[64 * 1024];
    try
    {
        while (true)
        {
            var received = await socket.ReceiveAsync(buffer.AsMemory(), ending.Token);
            if (received.MessageType == WebSocketMessageType.Close) break;
            var count = received.Count;
            while (!received.EndOfMessage && count < buffer.Length)
                count += (received = await socket.ReceiveAsync(buffer.AsMemory(count), ending.Token)).Count;
            var text = Encoding.UTF8.GetString(buffer, 0, count);
            string type;
            try
            {
                using var message = JsonDocument.Parse(text);
                type = message.RootElement.ValueKind == JsonValueKind.Object && message.RootElement.TryGetProperty("type", out var value) ? value.ToString() : "json";
            }
            catch (JsonException)
            {
                type = "text";
            }
            var answer = JsonSerializer.Serialize(new { type = "ack", received = type, sessionId = options["session-id"], vmName = options["vm-name"] });
            await socket.SendAsync(Encoding.UTF8.GetBytes(answer), WebSocketMessageType.Text, true, ending.Token);
        }
    }
    catch (OperationCanceledException) when (ttl.IsCancellationRequested)
    {
    }
    if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, ttl.IsCancellationRequested ? "ttl" : "closed", CancellationToken.None);
});
await app.StartAsync();
File.WriteAllText(Path.Combine(options["data-root"], "console-host.json"), JsonSerializer.Serialize(new { pid = Environment.ProcessId, arguments = args }));
Console.WriteLine($"Console host stand-in for VM {options["vm-name"]} (session {options["session-id"]}) listening on ws://127.0.0.1:{options["signaling-port"]}/ for {options["ttl-seconds"]} s: {string.Join(' ', args)}");
try
{
    await Task.Delay(Timeout.Infinite, ttl.Token);
}
catch (OperationCanceledException)
{
}
await app.StopAsync();
