using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Xunit;
using ZenriZa.HyperV.Agent;
using ZenriZa.HyperV.Agent.Infrastructure;
using ZenriZa.HyperV.Agent.Security;
using ZenriZa.HyperV.Agent.Services;

namespace Agent.Tests;

/// <summary>
/// One Agent for the whole run: the real Program.Main through WebApplicationFactory, configured by
/// environment variables the way the README run is, with the licence server stand-in on a free
/// loopback port (its certificate trusted through SSL_CERT_FILE) and storage profiles and template
/// files in a temporary folder. Requests are signed exactly as the HMAC middleware checks them and
/// carry the caller's address, which TestServer leaves empty otherwise. Hyper-V is the stand-in of
/// stubs/powershell, with its state in the temporary folder and the switch the network names.
/// </summary>
public sealed class AgentFixture : IAsyncLifetime
{
    public const string ApiKey = "zenriza-local-agent";
    public const string ApiSecret = "zenriza-local-agent-secret-0123456789abcdef";
    public const string AllowedCidr = "10.20.30.0/24";
    public static readonly IPAddress Loopback = IPAddress.Loopback;

    public const string SwitchName = "zenriza_extranet_vmswitch";
    public const string AdminPassword = "Adm1n-Secret-Value-42";

    private readonly List<(string Name, string? Previous)> variables = [];
    private Task<CreatedVm>? runningVm;
    private WebApplication? licenseServer;
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));
    public WebApplicationFactory<Program> Factory { get; private set; } = null!;
    public string ImageRoot => Path.Combine(Root, "fast", "images");
    public string HyperVState => Path.Combine(Root, "hyperv");
    public string ConsoleDataRoot => Path.Combine(Root, "console");

    /// <summary>A gated request sent before the first licence check finished.</summary>
    public Response Pending { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var port = FreePort();
        Set("SSL_CERT_FILE", Path.Combine(Root, "license", "license-server.crt"));
        var repository = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repository, "stubs", "powershell", "powershell.exe")))
            repository = Path.GetDirectoryName(repository.TrimEnd('/')) ?? throw new DirectoryNotFoundException("stubs/powershell was not found above the test folder.");
        Set("PATH", Path.Combine(repository, "stubs", "powershell") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Set("ZENRIZA_HYPERV_STATE", HyperVState);
        await RunPowerShellAsync($"New-VMSwitch -Name {SwitchName} -SwitchType Internal | Out-Null");
        licenseServer = LicenseServerStandIn.Start(port, Path.Combine(Root, "license"));
        // Consoles on, with the console host stand-in of stubs/console-host; the signalling ports
        // start at a random point of the allowed range, so that runs side by side rarely meet.
        var signalingPort = 49200 + Random.Shared.Next(90);
        foreach (var (key, value) in new Dictionary<string, string>
        {
            ["DatabasePath"] = Path.Combine(Root, "state", "agent.db"),
            ["PayloadRoot"] = Path.Combine(Root, "state", "payloads"),
            ["DataProtectionKeyRoot"] = Path.Combine(Root, "state", "keys"),
            ["StateRoot"] = Path.Combine(Root, "state"),
            ["LogRoot"] = Path.Combine(Root, "logs"),
            ["VmRoot"] = Path.Combine(Root, "vms"),
            ["VhdRoot"] = Path.Combine(Root, "vhd"),
            ["ProvisionScriptPath"] = Path.Combine(AppContext.BaseDirectory, "scripts", "Invoke-ZenriZaProvisioning.ps1"),
            ["PowerShellModulePath"] = Path.Combine(AppContext.BaseDirectory, "src", "ZenriZa.HyperV.psm1"),
            ["RetryDelaySeconds"] = "1",
            ["SshKeygenPath"] = "ssh-keygen",
            ["NoCloudIsoToolPath"] = "genisoimage",
            ["Networks__0__VlanId"] = "120",
            ["AllowedRemoteCidrs__0"] = AllowedCidr,
            ["TemplateDiscovery__Mode"] = "auto",
            ["Console__Enabled"] = "true",
            ["Console__ConsoleHostPath"] = Path.Combine(repository, "stubs", "console-host", "out", "ConsoleHostStandIn"),
            ["Console__GatewayPath"] = Path.Combine(Root, "console-gateway"),
            ["Console__DataRoot"] = ConsoleDataRoot,
            ["Console__PublicBaseUrl"] = "http://localhost",
            ["Console__SignalingPortStart"] = signalingPort.ToString(),
            ["Console__SignalingPortEnd"] = (signalingPort + 9).ToString(),
            ["License__ServerUrl"] = $"https://localhost:{port}/api/v1",
            // Not a licence: a value for the stand-in server to refuse, so that the check runs.
            ["License__LicenseKey"] = "UNLICENSED-LOCAL-NODE",
            ["StorageProfiles__0__StorageProfileId"] = "fast",
            ["StorageProfiles__1__StorageProfileId"] = "bulk",
            ["StorageProfiles__1__Capacity__Enabled"] = "true",
            ["StorageProfiles__1__Capacity__SystemDiskQuotaGB"] = "100",
            ["BandwidthControl__MaxMbps"] = "1000",
            ["BandwidthControl__DownloadProvider"] = "zenriza-vswitch-driver",
            ["BandwidthControl__DriverControlPath"] = Path.Combine(repository, "stubs", "trafficguard", "PelnoNix-TrafficGuard.exe"),
            ["NetworkLock__ReconcileIntervalSeconds"] = "5",
            // A disk change needs its growth free beyond the profile's reserve; the reserve is kept
            // small so that the test machine's disk holds it.
            ["StorageProfiles__0__Capacity__MinimumPhysicalFreeGB"] = "1",
            ["StorageProfiles__0__Capacity__MinimumPhysicalFreePercent"] = "0",
            ["StorageProfiles__0__Capacity__ProvisioningHeadroomGB"] = "1",
        })
            Set("Agent__" + key, value);
        foreach (var (profile, index) in new[] { ("fast", 0), ("bulk", 1) })
            foreach (var root in new[] { "InstanceRoot", "ImageRoot", "SystemVhdRoot", "DataVhdRoot" })
            {
                var path = Path.Combine(Root, profile, root.Replace("Root", string.Empty).ToLowerInvariant() + "s");
                Directory.CreateDirectory(path);
                Set($"Agent__StorageProfiles__{index}__{root}", path);
            }
        WriteTemplate("good", readOnly: true, sidecarMatches: true);
        WriteTemplate("badhash", readOnly: true, sidecarMatches: false);
        WriteTemplate("writable", readOnly: false, sidecarMatches: true);

        Factory = new AgentFactory();
        _ = Factory.Server;
        Pending = await SendAsync("POST", "/api/v1/vms", "{}", idempotencyKey: "pending-check-1");
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while ((await SendAsync("GET", "/api/v1/license/status")).Json.GetProperty("status").GetString() == "starting")
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The first licence check did not finish.");
            await Task.Delay(250);
        }
    }

    public async Task DisposeAsync()
    {
        Factory.Dispose();
        if (licenseServer is not null) await licenseServer.DisposeAsync();
        foreach (var (name, previous) in variables) Environment.SetEnvironmentVariable(name, previous);
        foreach (var file in Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories))
            File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(Root, recursive: true);
    }

    /// <summary>
    /// A template image with a sha256sum-style sidecar; the sidecar holds the file's hash or a
    /// wrong one.
    /// </summary>
    public void WriteTemplate(string imageCode, bool readOnly, bool sidecarMatches)
    {
        var path = Path.Combine(ImageRoot, imageCode + ".vhdx");
        var content = RandomNumberGenerator.GetBytes(65536);
        File.WriteAllBytes(path, content);
        var hash = Convert.ToHexStringLower(SHA256.HashData(sidecarMatches ? content : [1, 2, 3]));
        File.WriteAllText(path + ".sha256", $"{hash}  {imageCode}.vhdx\n");
        if (readOnly) File.SetAttributes(path, FileAttributes.ReadOnly);
    }

    /// <summary>
    /// POST /api/v1/vms as the route runs it once RequireForMutation lets it pass:
    /// Program.CreateVmAsync on this app's services.
    /// </summary>
    public Task<Response> CreateBehindGateAsync(string body, string? idempotencyKey) =>
        BehindGateAsync("POST", "/api/v1/vms", body, idempotencyKey, (http, services) => Program.CreateVmAsync(http,
            services.GetRequiredService<IOptions<AgentOptions>>(), services.GetRequiredService<AgentRepository>(),
            services.GetRequiredService<ProtectedPayloadStore>(), services.GetRequiredService<ProvisioningQueue>(),
            services.GetRequiredService<ILoggerFactory>(), CancellationToken.None));

    /// <summary>
    /// A gated route's work as it runs once its licence gate lets it pass: the handler on this app's
    /// services, with the request's body, its Idempotency-Key and the body hash that the HMAC
    /// middleware records for a signed request.
    /// </summary>
    public async Task<Response> BehindGateAsync(string method, string path, string body, string? idempotencyKey, Func<HttpContext, IServiceProvider, Task<IResult>> handler)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        using var scope = Factory.Services.CreateScope();
        var services = scope.ServiceProvider;
        var http = new DefaultHttpContext { RequestServices = services };
        http.Request.Method = method;
        http.Request.Path = path;
        http.Request.ContentType = "application/json";
        http.Request.Body = new MemoryStream(bytes);
        if (idempotencyKey is not null) http.Request.Headers["Idempotency-Key"] = idempotencyKey;
        http.Items["ZenriZa.BodySha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes));
        http.Response.Body = new MemoryStream();
        var result = await handler(http, services);
        await result.ExecuteAsync(http);
        http.Response.Body.Position = 0;
        return new Response(http.Response.StatusCode, await new StreamReader(http.Response.Body).ReadToEndAsync());
    }

    public static string CreateBody(string orderId, string hostname, string ipAddress, string imageCode, int cpu = 2) => $$"""
        {"orderId":"{{orderId}}","customerId":7,"hostname":"{{hostname}}","cpu":{{cpu}},"memoryMb":2048,"diskGb":40,
         "planCode":"std","imageCode":"{{imageCode}}","storageProfileId":"fast","adminPassword":"{{AdminPassword}}",
         "dataDisks":[{"sizeGb":10,"label":"data"}],
         "nics":[{"networkId":"extranet","adapterName":"External","ipAddress":"{{ipAddress}}","prefixLength":24,"gateway":"192.0.2.1","dnsServers":["192.0.2.53"]}]}
        """;

    /// <summary>
    /// POST /api/v1/vms/{vmRef}/network/ips as it runs once its requireLicense delegate lets it pass:
    /// the IP expansion routes mapped as the Agent maps them, with a delegate that
    /// refuses nothing, run on this app's services with the body hash that the HMAC middleware
    /// records for a signed request.
    /// </summary>
    public async Task<Response> AddIpsBehindGateAsync(string vmRef, string body, string idempotencyKey)
    {
        var builder = WebApplication.CreateSlimBuilder();
        foreach (var type in new[] { typeof(AgentRepository), typeof(IpExpansionExecutor), typeof(ProtectedPayloadStore), typeof(ProvisioningQueue), typeof(LicenseStatusService), typeof(IOptions<AgentOptions>) })
            builder.Services.AddSingleton(type, Factory.Services.GetRequiredService(type));
        await using var routes = builder.Build();
        routes.MapIpExpansionEndpoints((_, _, _) => null);
        var endpoint = ((Microsoft.AspNetCore.Routing.IEndpointRouteBuilder)routes).DataSources.SelectMany(x => x.Endpoints)
            .OfType<Microsoft.AspNetCore.Routing.RouteEndpoint>()
            .Single(x => x.RoutePattern.RawText == "/api/v1/vms/{vmRef}/network/ips" && x.Metadata.GetMetadata<Microsoft.AspNetCore.Routing.HttpMethodMetadata>()!.HttpMethods.Contains("POST"));
        var bytes = Encoding.UTF8.GetBytes(body);
        using var scope = Factory.Services.CreateScope();
        var http = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        http.Request.Method = "POST";
        http.Request.RouteValues["vmRef"] = vmRef;
        http.Request.ContentType = "application/json";
        http.Request.Body = new MemoryStream(bytes);
        http.Features.Set<IHttpRequestBodyDetectionFeature>(new BodyDetection(true));
        http.Request.Headers["Idempotency-Key"] = idempotencyKey;
        http.Items["ZenriZa.BodySha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes));
        http.Response.Body = new MemoryStream();
        await endpoint.RequestDelegate!(http);
        http.Response.Body.Position = 0;
        return new Response(http.Response.StatusCode, await new StreamReader(http.Response.Body).ReadToEndAsync());
    }

    public sealed record CreatedVm(string Body, string IdempotencyKey, Response Accepted, JsonElement Task, IReadOnlyList<string> Stages);

    /// <summary>
    /// The VM that the jobs after creation work on, created once behind the gate and worked by
    /// ProvisioningWorker through the provisioning script.
    /// </summary>
    public Task<CreatedVm> RunningVm => runningVm ??= CreateAsync(CreateBody("CS20001", "web01", "192.0.2.10", "good"), "create-web01-0001");

    /// <summary>Creates a VM behind the gate and waits for its task to end.</summary>
    public async Task<CreatedVm> CreateAsync(string body, string idempotencyKey)
    {
        var accepted = await CreateBehindGateAsync(body, idempotencyKey);
        if (accepted.Status != 202) throw new InvalidOperationException("The create was not accepted: " + accepted.Body);
        var (task, stages) = await WaitForTaskAsync(accepted.Json.GetProperty("taskId").GetString()!);
        return new CreatedVm(body, idempotencyKey, accepted, task, stages);
    }

    /// <summary>
    /// Creates a VM behind the gate from the template, its order edited where a test needs another
    /// one, and asserts that its create succeeded.
    /// </summary>
    public async Task<CreatedVm> CreateSucceededAsync(string orderId, string hostname, string ipAddress, string imageCode = "good", Func<string, string>? editOrder = null)
    {
        var body = CreateBody(orderId, hostname, ipAddress, imageCode);
        var created = await CreateAsync(editOrder is null ? body : editOrder(body), "create-" + hostname);
        Assert.Equal("succeeded", created.Task.GetProperty("status").GetString());
        return created;
    }

    /// <summary>Waits for the task that an accepted (202) request queued and returns its last answer.</summary>
    public async Task<JsonElement> TaskOfAsync(Response accepted)
    {
        Assert.True(accepted.Status == 202, accepted.Body);
        return (await WaitForTaskAsync(accepted.Json.GetProperty("taskId").GetString()!)).Task;
    }

    /// <summary>Sends a signed request that queues a task and waits for the task to end.</summary>
    public async Task<JsonElement> RunTaskAsync(string method, string path, string? body, string idempotencyKey) =>
        await TaskOfAsync(await SendAsync(method, path, body, idempotencyKey: idempotencyKey));

    /// <summary>
    /// Polls GET /api/v1/tasks/{id} until the task succeeds or fails; returns its last answer and
    /// each stage:progress it showed on the way.
    /// </summary>
    public async Task<(JsonElement Task, IReadOnlyList<string> Stages)> WaitForTaskAsync(string taskId)
    {
        var stages = new List<string>();
        var deadline = DateTime.UtcNow.AddSeconds(120);
        while (true)
        {
            var task = (await SendAsync("GET", "/api/v1/tasks/" + taskId)).Json;
            var stage = $"{task.GetProperty("stage").GetString()}:{task.GetProperty("progress").GetInt32()}";
            if (stages.LastOrDefault() != stage) stages.Add(stage);
            if (task.GetProperty("status").GetString() is "succeeded" or "failed") return (task, stages);
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Task {taskId} stayed at {stage}.");
            await Task.Delay(100);
        }
    }

    /// <summary>The Hyper-V stand-in's own records of its VMs (vms.json).</summary>
    public JsonElement[] HyperVVms()
    {
        var path = Path.Combine(HyperVState, "vms.json");
        return File.Exists(path) ? JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty("items").EnumerateArray().ToArray() : [];
    }

    /// <summary>The Hyper-V stand-in's record of the one VM of that name.</summary>
    public JsonElement HyperVVm(string name) => Assert.Single(HyperVVms(), x => x.GetProperty("Name").GetString() == name);

    public static async Task RunPowerShellAsync(string command)
    {
        using var process = Process.Start(new ProcessStartInfo("powershell.exe", ["-NoProfile", "-NonInteractive", "-Command", "$ErrorActionPreference='Stop'; " + command])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        var error = process.StandardError.ReadToEndAsync();
        await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0) throw new InvalidOperationException($"powershell.exe {command}: {await error}");
    }

    public sealed record Response(int Status, string Body)
    {
        public JsonElement Json => JsonDocument.Parse(Body).RootElement;
        public string? ErrorCode => Json.TryGetProperty("error", out var error) ? error.GetProperty("code").GetString() : null;
    }

    /// <summary>
    /// Sends one request through the Agent's own pipeline. Signing follows the middleware: HMAC-SHA256
    /// over method, path, timestamp, nonce and the body's SHA-256, joined by newlines.
    /// </summary>
    public async Task<Response> SendAsync(
        string method,
        string pathAndQuery,
        string? body = null,
        bool sign = true,
        long? timestamp = null,
        string? nonce = null,
        string secret = ApiSecret,
        IPAddress? remote = null,
        string? idempotencyKey = null,
        IDictionary<string, string>? headers = null)
    {
        var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
        var path = pathAndQuery.Split('?')[0];
        var context = await Factory.Server.SendAsync(http =>
        {
            http.Request.Method = method;
            http.Request.Path = path;
            http.Request.QueryString = new QueryString(pathAndQuery.Contains('?') ? pathAndQuery[pathAndQuery.IndexOf('?')..] : string.Empty);
            http.Connection.RemoteIpAddress = remote ?? Loopback;
            http.Request.Body = new MemoryStream(bytes);
            http.Features.Set<IHttpRequestBodyDetectionFeature>(new BodyDetection(bytes.Length > 0));
            http.Request.ContentLength = bytes.Length;
            if (body is not null) http.Request.ContentType = "application/json";
            if (idempotencyKey is not null) http.Request.Headers["Idempotency-Key"] = idempotencyKey;
            foreach (var (name, value) in headers ?? new Dictionary<string, string>()) http.Request.Headers[name] = value;
            if (!sign) return;
            var timestampText = (timestamp ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds()).ToString();
            var nonceText = nonce ?? Guid.NewGuid().ToString("N");
            var canonical = string.Join('\n', method, path, timestampText, nonceText, Convert.ToHexStringLower(SHA256.HashData(bytes)));
            http.Request.Headers["X-Api-Key"] = ApiKey;
            http.Request.Headers["X-Timestamp"] = timestampText;
            http.Request.Headers["X-Nonce"] = nonceText;
            http.Request.Headers["X-Signature"] = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(canonical)));
        });
        using var reader = new StreamReader(context.Response.Body);
        return new Response(context.Response.StatusCode, await reader.ReadToEndAsync());
    }

    /// <summary>
    /// TestServer reports a request built in code as having no body unless told otherwise.
    /// </summary>
    private sealed record BodyDetection(bool CanHaveBody) : IHttpRequestBodyDetectionFeature;

    /// <summary>
    /// Also sets the variable in the native environment, where OpenSSL reads SSL_CERT_FILE when
    /// .NET first loads the trusted roots.
    /// </summary>
    private void Set(string name, string value)
    {
        variables.Add((name, Environment.GetEnvironmentVariable(name)));
        Environment.SetEnvironmentVariable(name, value);
        if (!OperatingSystem.IsWindows()) NativeSetEnv(name, value, 1);
    }

    [System.Runtime.InteropServices.DllImport("libc.so.6", EntryPoint = "setenv")]
    private static extern int NativeSetEnv(string name, string value, int overwrite);

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// The installed Agent runs as Production; the factory would otherwise pick Development.
    /// </summary>
    private sealed class AgentFactory : WebApplicationFactory<Program>
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseEnvironment("Production");
    }
}

[CollectionDefinition("agent")]
public sealed class AgentCollection : ICollectionFixture<AgentFixture>;
