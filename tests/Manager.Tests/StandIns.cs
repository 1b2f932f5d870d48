using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using ZenriZa.HyperV.Agent.Manager;
using static Manager.Tests.Harness;

namespace Manager.Tests;

/// <summary>
/// The Windows stand-ins' state for one test: a temporary folder named by ZENRIZA_HYPERV_STATE (as
/// the README's manager run names it), read back as the stand-ins write it, and deleted after.
/// </summary>
internal sealed class StandInState : IDisposable
{
    public static readonly string Repository = FindRepository();
    private readonly string? previous = Environment.GetEnvironmentVariable("ZENRIZA_HYPERV_STATE");
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "manager-standins-" + Guid.NewGuid().ToString("N"));
    public string Folder => Path.Combine(Root, "hyperv");

    public StandInState()
    {
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("ZENRIZA_HYPERV_STATE", Folder);
    }

    private static string FindRepository()
    {
        var directory = Path.GetDirectoryName(typeof(StandInState).Assembly.Location)!;
        while (!File.Exists(Path.Combine(directory, "stubs", "powershell", "powershell.exe")))
            directory = Path.GetDirectoryName(directory.TrimEnd('/')) ?? throw new DirectoryNotFoundException("stubs/powershell was not found above the test folder.");
        return directory;
    }

    /// <summary>The items of one state file (switches, services, firewall-rules), none when it is absent.</summary>
    public JsonArray Items(string kind)
    {
        var path = Path.Combine(Folder, kind + ".json");
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!["items"]!.AsArray() : new JsonArray();
    }

    /// <summary>Runs a script through the PowerShell stand-in, as the manager's own scripts run.</summary>
    public static Task<string> PowerShellAsync(string script) => RunAsync(Path.Combine(Repository, "stubs", "powershell", "powershell.exe"), "-NoProfile -NonInteractive -Command -", script);

    public static Task<string> RunAsync(string file, string arguments, string input = "") => Task.Run(() =>
    {
        var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException(file + " failed: " + error.Result + output);
        return output;
    });

    /// <summary>
    /// A node folder as the manager finds it: the configuration, with the install package's
    /// bandwidth driver package under drivers/TrafficGuardPackage when asked for.
    /// </summary>
    public async Task<string> NodeAsync(JsonObject configuration, bool driverPackage = false)
    {
        var node = Path.Combine(Root, "node");
        Directory.CreateDirectory(node);
        if (driverPackage)
        {
            var package = Path.Combine(Root, "package");
            await RunAsync("bash", $"\"{Path.Combine(Repository, "stubs", "package", "new-package.sh")}\" \"{package}\"");
            Directory.CreateDirectory(Path.Combine(node, "drivers"));
            Directory.Move(Path.Combine(package, "TrafficGuard"), Path.Combine(node, "drivers", "TrafficGuardPackage"));
        }
        var path = Path.Combine(node, "appsettings.Production.json");
        File.WriteAllText(path, configuration.ToJsonString());
        return path;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ZENRIZA_HYPERV_STATE", previous);
        Directory.Delete(Root, recursive: true);
    }

    /// <summary>
    /// Waits for the two jobs the window starts by itself (agent status, adapter scan), so that
    /// their results do not overwrite what a clicked job shows. Call it before the first await.
    /// </summary>
    public static Task StartupJobs(ManagerForm form)
    {
        var shown = new List<string>();
        Field<TextBox>(form, "status").TextChanged += (sender, _) => shown.Add(((TextBox)sender!).Text);
        return Until(() => shown.Any(text => text.Contains("Agent 运行状态")) && shown.Any(text => text.Contains("物理网卡")), 60);
    }

    /// <summary>
    /// Clicks a job's button and returns the status once it shows the job's end; the status is
    /// cleared first, so that an earlier text never counts.
    /// </summary>
    public static async Task<string> ClickUntil(ManagerForm form, string page, string text, string statusStart, int seconds = 60)
    {
        Field<TextBox>(form, "status").Text = string.Empty;
        Click(form, page, text);
        await Until(() => Status(form).StartsWith(statusStart, StringComparison.Ordinal), seconds);
        return Status(form);
    }

    /// <summary>Answers the next message box with Yes.</summary>
    public static void AnswerYes() =>
        OnNextDialog(dialog => Descendants(dialog).OfType<Button>().First(button => button.Text == "Yes").PerformClick());
}

/// <summary>
/// The built agent registered as the service ZenriZaHyperVAgent in the service stand-in, the way
/// the README's manager run registers it: its own free port, state folders in the temporary folder,
/// the licence stand-in (always refusing) on another free port and trusted through SSL_CERT_FILE,
/// and the README agent's key and secret, which the manager's configuration names too.
/// </summary>
public sealed class AgentServiceFixture : IDisposable
{
    public const string ApiKey = "zenriza-local-agent";
    public const string ApiSecret = "zenriza-local-agent-secret-0123456789abcdef";
    internal StandInState State { get; } = new();
    private readonly Process licenseServer;
    public int Port { get; } = FreePort();

    public AgentServiceFixture()
    {
        var licensePort = FreePort();
        var licenseDirectory = Path.Combine(State.Root, "license");
        licenseServer = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{Path.Combine(StandInState.Repository, "stubs", "license-server", "out", "LicenseServerStandIn.dll")}\" --port {licensePort} --cert-dir \"{licenseDirectory}\"")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        string Under(string name) => Path.Combine(State.Root, name);
        var environment = new JsonArray(
            $"Agent__BindUrl=http://127.0.0.1:{Port}",
            $"Agent__License__ServerUrl=https://localhost:{licensePort}/api/v1",
            // Not a licence: a value for the stand-in server to refuse, so that the check runs.
            "Agent__License__LicenseKey=UNLICENSED-LOCAL-NODE",
            "SSL_CERT_FILE=" + Path.Combine(licenseDirectory, "license-server.crt"),
            "Agent__StateRoot=" + Under("state"), "Agent__DatabasePath=" + Path.Combine(Under("state"), "agent.db"),
            "Agent__PayloadRoot=" + Path.Combine(Under("state"), "payloads"), "Agent__DataProtectionKeyRoot=" + Path.Combine(Under("state"), "keys"),
            "Agent__LogRoot=" + Under("logs"), "Agent__VmRoot=" + Under("vms"), "Agent__VhdRoot=" + Under("vhd"));
        var service = new JsonObject
        {
            ["Name"] = "ZenriZaHyperVAgent",
            ["DisplayName"] = "PelnoNix Hyper-V Agent",
            ["StartType"] = "Automatic",
            ["BinaryPathName"] = Path.Combine(StandInState.Repository, "003_ZenriZaHyperVAgent", "bin", "Debug", "net10.0", "ZenriZa-HyperV-Agent"),
            ["Environment"] = environment
        };
        File.WriteAllText(Path.Combine(State.Folder, "services.json"), new JsonObject { ["items"] = new JsonArray(service) }.ToJsonString());
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!File.Exists(Path.Combine(licenseDirectory, "license-server.crt")))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The licence stand-in did not start.");
            Thread.Sleep(100);
        }
    }

    /// <summary>The manager's configuration for this agent.</summary>
    public JsonObject Configuration()
    {
        var root = BaseConfig();
        root["Agent"]!["BindUrl"] = $"http://127.0.0.1:{Port}";
        root["Agent"]!["ApiKeyId"] = ApiKey;
        root["Agent"]!["ApiSecret"] = ApiSecret;
        return root;
    }

    /// <summary>The process id the service stand-in recorded for the agent (0 while stopped).</summary>
    public int ProcessId => (int?)State.Items("services")[0]!["ProcessId"] ?? 0;

    /// <summary>
    /// Starts the service through the stand-in unless it runs, and waits until the agent's /health
    /// reports its first licence check done.
    /// </summary>
    public async Task RunningAsync()
    {
        await StandInState.PowerShellAsync("Start-Service -Name ZenriZaHyperVAgent");
        using var http = new WebClient();
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (true)
        {
            try
            {
                var health = JsonNode.Parse(await http.DownloadStringTaskAsync($"http://127.0.0.1:{Port}/health"))!;
                if ((string?)health["data"]!["status"] != "starting") return;
            }
            catch (WebException) { }
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The agent did not answer /health.");
            await Task.Delay(200);
        }
    }

    public Task StopAsync() => StandInState.PowerShellAsync("Stop-Service -Name ZenriZaHyperVAgent -Force");

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        StopAsync().Wait();
        licenseServer.Kill();
        licenseServer.WaitForExit();
        licenseServer.Dispose();
        State.Dispose();
    }
}
