/*
 * Runs the manager's system jobs end to end. Each test prepares a node with StandInState, opens
 * the form on the configuration path it returns, awaits StartupJobs and then presses job buttons
 * through ClickUntil. It checks the text that comes back and the items StandInState lists for
 * firewall rules and switches. The network and driver jobs are answered with AnswerYes and end in
 * "Windows service registry unavailable.", and their tests check that the configuration file is
 * unchanged. ManagerAgentJobTests shares one AgentServiceFixture instance through the "agent
 * service" collection.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;
using ZenriZa.HyperV.Agent.Manager;
using static Manager.Tests.Harness;
using static Manager.Tests.StandInState;

namespace Manager.Tests;

/// <summary>
/// xUnit creates one AgentServiceFixture for every test class in this named collection and disposes
/// it after the last of them.
/// </summary>
[CollectionDefinition("agent service")]
public class AgentServiceCollection : ICollectionFixture<AgentServiceFixture>;

/// <summary>
/// One test per system job of the manager, each started where its user starts it, through the
/// PowerShell stand-in and the Windows stand-ins (state in a temporary folder).
/// </summary>
public class ManagerSystemJobTests
{
    /// <summary>The adapter that carries this machine's default IPv4 route.</summary>
    internal static string DefaultRouteAdapter() =>
        File.ReadAllLines("/proc/net/route").Skip(1).Select(line => line.Split('\t'))
            .First(fields => fields[1].Trim() == "00000000" && fields[7].Trim() == "00000000")[0];

    [Fact]
    public async Task M4_firewall_rules_are_created_and_replaced_from_the_configured_sources()
    {
        using var state = new StandInState();
        var root = BaseConfig();
        // A port of its own lets the rules be matched by LocalPort.
        root["Agent"]!["BindUrl"] = "http://127.0.0.1:18150";
        root["Agent"]!["AllowedRemoteCidrs"] = new JsonArray("198.51.100.7/32");
        WithForm(await state.NodeAsync(root), async form =>
        {
            await StartupJobs(form);
            Assert.Equal("Windows firewall rules synced. Port=18150; RemoteAddress=198.51.100.7/32",
                await ClickUntil(form, "finish", "应用防火墙", "Windows firewall"));
            // Two inbound TCP allow rules are made, for the API and the HTTPS API, each with the
            // same port, sources and Any profile.
            var first = state.Items("firewall-rules");
            Assert.Equal(new[] { "ZenriZa Hyper-V Agent API", "ZenriZa Hyper-V Agent HTTPS API" }, first.Select(rule => (string)rule!["DisplayName"]!));
            Assert.All(first, rule => Assert.Equal("""{"Direction":"Inbound","Action":"Allow","Protocol":"TCP","LocalPort":["18150"],"RemoteAddress":["198.51.100.7/32"],"Profile":"Any"}""",
                new JsonObject(new[] { "Direction", "Action", "Protocol", "LocalPort", "RemoteAddress", "Profile" }.Select(key => new KeyValuePair<string, JsonNode?>(key, rule![key]!.DeepClone()))).ToJsonString()));

            // A bare address without a prefix is passed on as entered, and the entries keep their
            // order.
            Field<TextBox>(form, "allowedCidrs").Text = "203.0.113.0/24\r\n198.51.100.7";
            Assert.Equal("Windows firewall rules synced. Port=18150; RemoteAddress=203.0.113.0/24,198.51.100.7",
                await ClickUntil(form, "finish", "应用防火墙", "Windows firewall"));
            var second = state.Items("firewall-rules");
            Assert.Equal(2, second.Count);
            Assert.All(second, rule => Assert.Equal("""["203.0.113.0/24","198.51.100.7"]""", rule!["RemoteAddress"]!.ToJsonString()));
            // Running the job again replaces the rules: there are still two, and none keeps an old
            // Name.
            Assert.Empty(second.Select(rule => (string)rule!["Name"]!).Intersect(first.Select(rule => (string)rule!["Name"]!)));
        });
    }

    [Fact]
    public async Task M7_adapters_are_scanned_switches_inspected_and_created_then_the_mapping_save_stops_at_the_protected_write()
    {
        using var state = new StandInState();
        var adapter = DefaultRouteAdapter();
        // The adapter's interface description is read so it can be matched in the inspection text
        // and in the created switch.
        var description = (await PowerShellAsync($"(Get-NetAdapter -Name '{adapter}').InterfaceDescription")).Trim();
        var path = await state.NodeAsync(BaseConfig());
        var saved = File.ReadAllText(path);
        WithForm(path, async form =>
        {
            await StartupJobs(form);
            // The form preselects the adapter that carries the default route and marks it as the
            // recommended public adapter.
            var selected = (PhysicalAdapterOption)Field<ComboBox>(form, "externalAdapterName").SelectedItem;
            Assert.Equal(adapter, selected.Name);
            Assert.True(selected.HasDefaultRoute);
            Assert.Contains("  |  ★ 推荐公网网卡（默认路由）", selected.Display);

            var inspected = await ClickUntil(form, "network", "检查网络配置", "宿主机物理网卡与 Hyper-V 交换机：");
            // The adapter's line shows its name, Up, a MAC address of six hex pairs and its
            // description.
            Assert.Matches($@"(?m)^{adapter}\s+Up\s+[0-9A-F]{{2}}(-[0-9A-F]{{2}}){{5}}\s+{Regex.Escape(description)}\s*$", inspected);

            // AnswerYes comes before the click so that the job's confirmation is answered.
            AnswerYes();
            // Only the part before the line starting with 详细日志 is compared.
            Assert.Equal("创建 Hyper-V 网络失败：\r\nWindows service registry unavailable.",
                (await ClickUntil(form, "network", "创建/修复并保存映射", "创建 Hyper-V 网络失败")).Split(new[] { "\r\n详细日志" }, StringSplitOptions.None)[0]);
            // Both switches exist before the failure: an external one on the adapter with
            // management OS access, and an internal one. Id is dropped before comparing.
            Assert.Equal(
                $$"""[{"Name":"zenriza_extranet_vmswitch","SwitchType":"External","NetAdapterInterfaceDescription":"{{description}}","AllowManagementOS":true},{"Name":"zenriza_intranet_vmswitch","SwitchType":"Internal"}]""",
                new JsonArray(state.Items("switches").Select(item => { var copy = item!.DeepClone().AsObject(); copy.Remove("Id"); return (JsonNode)copy; }).ToArray()).ToJsonString());
            // The mapping text gains the intranet line, yet the file on disk stays as it was.
            Assert.Equal("extranet | zenriza_extranet_vmswitch | external | 0\r\nintranet | zenriza_intranet_vmswitch | internal | 0",
                Field<TextBox>(form, "networkMappings").Text.Replace(Environment.NewLine, "\r\n"));
            Assert.Equal(saved, File.ReadAllText(path));

            // Inspecting again lists the two new switches.
            inspected = await ClickUntil(form, "network", "检查网络配置", "宿主机物理网卡与 Hyper-V 交换机：");
            Assert.Matches($@"(?m)^zenriza_extranet_vmswitch\s+External\s+{Regex.Escape(description)}\s*$", inspected);
            Assert.Matches(@"(?m)^zenriza_intranet_vmswitch\s+Internal\s*$", inspected);
        });
    }

    [Fact]
    public async Task M8_bandwidth_driver_is_inspected_and_its_package_installs_then_the_config_change_stops_at_the_protected_write()
    {
        using var state = new StandInState();
        // With driverPackage set, the report finds drivers/TrafficGuardPackage in the node folder
        // but no control tool.
        var path = await state.NodeAsync(BaseConfig(), driverPackage: true);
        var saved = File.ReadAllText(path);
        var node = Path.GetDirectoryName(path)!;
        // The external switch is made first, so the report finds it with type External.
        await PowerShellAsync($"New-VMSwitch -Name zenriza_extranet_vmswitch -NetAdapterName '{DefaultRouteAdapter()}' | Out-Null");
        WithForm(path, async form =>
        {
            await StartupJobs(form);
            var report = await ClickUntil(form, "network", "检查限速驱动", "限速驱动状态：");
            Assert.Equal(string.Join("\r\n",
                "限速驱动状态：", "限速驱动检查", "公网交换机：zenriza_extranet_vmswitch", "Agent 目录：" + node,
                "手动安装包：" + node + "/drivers/TrafficGuardPackage => 存在",
                "控制工具：" + node + "/drivers/PelnoNix-TrafficGuard.exe => 不存在",
                "驱动服务：未检测到", "虚拟交换机：存在，类型=External", "交换机扩展：未检测到 PelnoNix/ZenriZa 限速扩展"), report);
            // For this report the status is coloured Firebrick.
            Assert.Equal(Color.Firebrick, Field<TextBox>(form, "status").ForeColor);

            AnswerYes();
            Assert.StartsWith("安装/启用限速驱动失败：\r\nWindows service registry unavailable.",
                await ClickUntil(form, "network", "安装/启用限速驱动", "安装/启用限速驱动失败", 120));
            Assert.Equal(saved, File.ReadAllText(path));
        });
    }

    [Fact]
    public async Task M9_certificate_jobs_run_until_what_this_machine_lacks()
    {
        using var state = new StandInState();
        var path = await state.NodeAsync(BaseConfig());
        // A temporary ACME rule and the API rule are made first, so the failed request can be seen
        // to remove only the former.
        await PowerShellAsync("New-NetFirewallRule -DisplayName 'PelnoNix ACME HTTP-01 Temporary Allow' -Direction Inbound -Action Allow -Protocol TCP -LocalPort 80 | Out-Null");
        await PowerShellAsync("New-NetFirewallRule -DisplayName 'ZenriZa Hyper-V Agent API' -Protocol TCP -LocalPort 8790 | Out-Null");
        WithForm(path, async form =>
        {
            await StartupJobs(form);
            // With no thumbprint configured, the status lists the file path, the bind URL, the
            // store lookup and the renewal task.
            Assert.Equal(string.Join("\r\n", "域名/IP 证书状态：", "Agent 配置文件：" + path, "Agent 监听地址：http://127.0.0.1:8790",
                    "配置证书指纹：未配置", "证书状态：未在 LocalMachine\\My 找到该指纹证书", "自动续签任务：未找到"),
                await ClickUntil(form, "basic", "查看证书状态", "域名/IP 证书状态："));

            // A configured thumbprint is looked up in the Windows certificate store.
            var root = JsonNode.Parse(File.ReadAllText(path))!;
            // The file is changed behind the form, and the next status click reads the new value.
            // The store lookup then fails because there is no Cert drive.
            root["Agent"]!["TlsCertificateThumbprint"] = "ab cd 12";
            File.WriteAllText(path, root.ToJsonString());
            Assert.Contains("A drive with the name 'Cert' does not exist.", await ClickUntil(form, "basic", "查看证书状态", "查看证书状态失败："));

            Click(form, "basic", "打开续签日志");
            Assert.StartsWith("打开续签日志失败：\r\n未找到续签日志。", Status(form));

            // A failed request removes the temporary ACME rule and no other.
            Assert.StartsWith("按当前监听申请/续签失败：\r\n未找到 IP 证书续签脚本。", await ClickUntil(form, "basic", "① 只申请/续签证书", "按当前监听申请/续签失败"));
            // After the failed request, only the API rule is left.
            Assert.Equal(new[] { "ZenriZa Hyper-V Agent API" }, state.Items("firewall-rules").Select(rule => (string)rule!["DisplayName"]!));

            // Requesting for a specific IP runs into the same missing renewal script.
            Field<TextBox>(form, "certificateRenewIp").Text = "203.0.113.10";
            AnswerYes();
            Assert.StartsWith("指定 IP 续签并更新监听失败：\r\n未找到 IP 证书续签脚本。", await ClickUntil(form, "basic", "指定 IP 申请证书", "指定 IP 续签并更新监听失败"));
            Assert.StartsWith("启用已申请证书失败：\r\n未找到 IP 证书续签脚本。", await ClickUntil(form, "basic", "② 启用已申请证书", "启用已申请证书失败"));
        });
    }
}

/// <summary>The jobs that reach the running agent, registered as a service in the service stand-in.</summary>
[Collection("agent service")]
public class ManagerAgentJobTests(AgentServiceFixture agent)
{
    [Fact]
    public async Task M12_agent_status_restart_console_health_check_and_log_folder()
    {
        // Each test in this class starts with RunningAsync, since M12 ends by stopping the shared
        // agent.
        await agent.RunningAsync();
        var before = agent.ProcessId;
        WithForm(await agent.State.NodeAsync(agent.Configuration()), async form =>
        {
            await StartupJobs(form);
            var running = await ClickUntil(form, "health", "刷新 Agent 状态", "Agent 运行状态：");
            Assert.StartsWith("Agent 运行状态：\r\nWindows 服务：Running（ZenriZaHyperVAgent）\r\n启动类型：Automatic\r\n", running);
            Assert.Contains($"Agent 进程：运行中，PID {before}\r\n监听地址：127.0.0.1:{agent.Port}", running);

            // The restart stops and starts the service; the new process comes to listen on the port.
            await ClickUntil(form, "finish", "重启 Agent", "Agent 运行状态：");
            var after = agent.ProcessId;
            Assert.NotEqual(before, after);
            Assert.NotEqual(0, after);
            // The new process may not be listening yet, so the status is refreshed for up to 60
            // seconds, and each failed check reports the last status.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!(await ClickUntil(form, "health", "刷新 Agent 状态", "Agent 运行状态：")).Contains($"PID {after}\r\n监听地址：127.0.0.1:{agent.Port}"))
                Assert.True(DateTime.UtcNow < deadline, Status(form));

            var health = await ClickUntil(form, "health", "控制台健康检查", "控制台健康检查：");
            // The console health check calls the agent's /health and must get HTTP 200 with ok
            // true.
            Assert.Contains("\r\n正常：Agent /health - HTTP 200 {\"ok\":true,", health);

            Click(form, "health", "打开 Manager 日志");
            Assert.DoesNotContain("打开 Manager 日志目录失败", Status(form));
            // Opening the Manager log folder reports no failure, and the folder of ManagerLog's
            // current file exists.
            Assert.True(Directory.Exists(Path.GetDirectoryName(ManagerLog.CurrentLogPath)));

            // Stopping the service through the fixture shows up as Stopped, and the old PID is
            // gone.
            await agent.StopAsync();
            var stopped = await ClickUntil(form, "health", "刷新 Agent 状态", "Agent 运行状态：");
            Assert.StartsWith("Agent 运行状态：\r\nWindows 服务：Stopped（ZenriZaHyperVAgent）\r\n", stopped);
            Assert.DoesNotContain($"PID {after}", stopped);
        });
    }

    [Fact]
    public async Task M13_host_metrics_card_shows_the_agents_signed_answer()
    {
        await agent.RunningAsync();
        WithForm(await agent.State.NodeAsync(agent.Configuration()), async form =>
        {
            await StartupJobs(form);
            Assert.Equal("宿主机监控已刷新：HTTP 200 OK", await ClickUntil(form, "health", "刷新宿主机监控", "宿主机监控已刷新："));
            // The metrics box holds the agent's JSON reply, whose data section has cpu, host and
            // disks parts.
            var metrics = JsonNode.Parse(Field<TextBox>(form, "hostMetricsDisplay").Text)!["data"]!;
            Assert.Equal(Environment.ProcessorCount, (int)metrics["cpu"]!["processorCount"]!);
            Assert.Equal("1.9.9.17", (string?)metrics["host"]!["agentVersion"]);
            // A disk named C: with the label "/" must be among them.
            Assert.Contains(metrics["disks"]!.AsArray(), disk => (string?)disk!["name"] == "C:" && (string?)disk["label"] == "/");
        });
    }

    [Fact]
    public async Task M14_migration_capabilities_come_from_the_agent_and_the_precheck_shows_its_licence_refusal()
    {
        await agent.RunningAsync();
        WithForm(await agent.State.NodeAsync(agent.Configuration()), async form =>
        {
            await StartupJobs(form);
            Assert.StartsWith("热迁移能力检查完成：\r\nHTTP 200 OK\r\n预检结论：暂不能迁移",
                await ClickUntil(form, "migration", "检查迁移能力", "热迁移能力检查完成："));
            var display = Field<TextBox>(form, "migrationResultDisplay").Text;
            // Each check line shows a mark, a bracketed tag, the check id and its message; the
            // crossed check has a 建议 advice line under it.
            Assert.Contains("  ✔ [fail] hyperv_module：Hyper-V PowerShell module is available.", display);
            Assert.Contains("  ✔ [fail] move_vm_command：Move-VM command is available.", display);
            Assert.Contains("  ✘ [fail] local_switches：Local virtual switches were enumerated.\r\n      建议：请先创建或修复本机 Hyper-V 虚拟交换机。",
                display.Replace(Environment.NewLine, "\r\n"));

            Field<TextBox>(form, "migrationVmRef").Text = "CS150001";
            Field<TextBox>(form, "migrationDestinationHost").Text = "i15-dest";
            var refusal = await ClickUntil(form, "migration", "执行热迁移预检", "热迁移预检完成：");
            // The precheck reaches the agent and gets HTTP 403. The display then holds the JSON
            // error whose code is LICENSE_REQUIRED, and the status turns Firebrick.
            Assert.StartsWith("热迁移预检完成：\r\nHTTP 403 Forbidden\r\n", refusal);
            Assert.Equal("LICENSE_REQUIRED", (string?)JsonNode.Parse(Field<TextBox>(form, "migrationResultDisplay").Text)!["error"]!["code"]);
            Assert.Equal(Color.Firebrick, Field<TextBox>(form, "status").ForeColor);
        });
    }
}
