using System.Text.Json.Nodes;
using Xunit;
using ZenriZa.HyperV.Agent.Manager;
using static Manager.Tests.Harness;
using static Manager.Tests.StandInState;

namespace Manager.Tests;

/// <summary>The rules the manager's system jobs rest on: firewall sources, switch reuse, the
/// service fallbacks, the bandwidth driver's preconditions.</summary>
public class ManagerSystemRuleTests
{
    [Fact]
    public async Task Firewall_sources_follow_the_endpoint_and_a_refused_source_writes_no_rule()
    {
        using var state = new StandInState();
        WithForm(await state.NodeAsync(BaseConfig()), async form =>
        {
            await StartupJobs(form);
            // Each rule becomes its LocalPort JSON followed by its RemoteAddress JSON, and the
            // rules are joined by spaces; each expected string below holds two rules.
            string Remote() => string.Join(" ", state.Items("firewall-rules").Select(rule => rule!["LocalPort"]!.ToJsonString() + rule["RemoteAddress"]!.ToJsonString()));
            // No sources: loopback only on a loopback endpoint, any address over HTTPS.
            Field<TextBox>(form, "bindUrl").Text = "http://127.0.0.1:18000";
            await ClickUntil(form, "finish", "应用防火墙", "Windows firewall");
            Assert.Equal("""["18000"]["127.0.0.1","::1"] ["18000"]["127.0.0.1","::1"]""", Remote());
            Field<TextBox>(form, "bindUrl").Text = "https://203.0.113.9:8443";
            // After this apply only the 8443 rules remain, so applying replaces the rules written
            // for the earlier endpoint rather than adding to them.
            await ClickUntil(form, "finish", "应用防火墙", "Windows firewall");
            Assert.Equal("""["8443"]["Any"] ["8443"]["Any"]""", Remote());

            // Remote plain HTTP needs sources, and each source must be an IPv4 CIDR.
            Field<TextBox>(form, "bindUrl").Text = "http://203.0.113.9:8790";
            // A plain Click is enough here because the refusal is already in the status right
            // after the click; the status is not cleared first, unlike with ClickUntil.
            Click(form, "finish", "应用防火墙");
            Assert.StartsWith("配置 Windows 防火墙失败：\r\n远程 HTTP 必须填写来源 IP/CIDR", Status(form));
            Field<TextBox>(form, "allowedCidrs").Text = "198.51.100.0/24\r\n10.0.0.300/33";
            Click(form, "finish", "应用防火墙");
            Assert.StartsWith("配置 Windows 防火墙失败：\r\n来源 IP/CIDR 无效：10.0.0.300/33", Status(form));
            // The rules from the HTTPS apply are still there, so the refused source wrote nothing.
            Assert.Equal("""["8443"]["Any"] ["8443"]["Any"]""", Remote());
        });
    }

    [Fact]
    public async Task Switch_creation_refuses_a_switch_of_another_type_or_adapter_and_equal_names()
    {
        using var state = new StandInState();
        WithForm(await state.NodeAsync(BaseConfig()), async form =>
        {
            await StartupJobs(form);
            var mappings = Field<TextBox>(form, "networkMappings").Text;
            async Task<string> Create()
            {
                // The confirmation dialog is answered before the click that raises it; without
                // this the job would wait on the message box.
                AnswerYes();
                return await ClickUntil(form, "network", "创建/修复并保存映射", "创建 Hyper-V 网络失败");
            }

            await PowerShellAsync("New-VMSwitch -Name zenriza_extranet_vmswitch -SwitchType Internal | Out-Null");
            Assert.Contains("Existing external switch name has a different switch type.", await Create());
            File.WriteAllText(Path.Combine(state.Folder, "switches.json"),
                """{"items":[{"Name":"zenriza_extranet_vmswitch","SwitchType":"External","NetAdapterInterfaceDescription":"another adapter"}]}""");
            Assert.Contains("Existing external switch is bound to a different physical adapter.", await Create());
            // Both refusals leave one switch and the saved mappings unchanged.
            Assert.Single(state.Items("switches"));
            Assert.Equal(mappings, Field<TextBox>(form, "networkMappings").Text);

            // Only the case differs from the external name, and that is still refused as equal.
            Field<TextBox>(form, "internalSwitchName").Text = "ZENRIZA_EXTRANET_VMSWITCH";
            Click(form, "network", "创建/修复并保存映射");
            Assert.StartsWith("创建 Hyper-V 网络失败：\r\n公网和内网交换机名称不能相同。", Status(form));
        });
    }

    [Fact]
    public async Task Without_the_agent_service_the_status_says_so_and_the_restart_names_what_is_missing()
    {
        using var state = new StandInState();
        WithForm(await state.NodeAsync(BaseConfig()), async form =>
        {
            await StartupJobs(form);
            // No services.json is written, so neither the service nor the scheduled task exists;
            // the restart also names the missing executable under D:.
            Assert.StartsWith("Agent 运行状态：\r\n启动方式：未找到 Windows 服务 ZenriZaHyperVAgent，也未找到旧计划任务 ZenriZa Hyper-V Agent\r\n",
                await ClickUntil(form, "health", "刷新 Agent 状态", "Agent 运行状态："));
            Assert.Contains("未找到 Agent Windows 服务 ZenriZaHyperVAgent，也未找到旧计划任务 ZenriZa Hyper-V Agent；同时未找到 D:\\ZenriZa-HyperV-Agent\\ZenriZa-HyperV-Agent.exe",
                await ClickUntil(form, "finish", "重启 Agent", "重启 Agent失败："));
        });
    }

    [Fact]
    public async Task Bandwidth_driver_without_its_switch_or_package_reports_each_and_leaves_the_configuration()
    {
        using var state = new StandInState();
        var path = await state.NodeAsync(BaseConfig());
        // A copy of the file as saved, used later to show that the failed install leaves the
        // configuration as it was.
        var saved = File.ReadAllText(path);
        WithForm(path, async form =>
        {
            await StartupJobs(form);
            var report = await ClickUntil(form, "network", "检查限速驱动", "限速驱动状态：");
            Assert.Contains("/drivers/TrafficGuardPackage => 不存在\r\n", report);
            Assert.EndsWith("\r\n虚拟交换机检查失败：Hyper-V was unable to find a virtual switch with name \"zenriza_extranet_vmswitch\".", report);

            AnswerYes();
            // NodeAsync was called without driverPackage, so the install script path under the
            // configuration's folder does not exist.
            Assert.Contains("未找到限速驱动安装脚本：" + Path.GetDirectoryName(path) + "/drivers/TrafficGuardPackage/release-tools/Install-PelnoNixTrafficGuard.ps1",
                await ClickUntil(form, "network", "安装/启用限速驱动", "安装/启用限速驱动失败"));
            Assert.Equal(saved, File.ReadAllText(path));
        });
    }
}

/// <summary>The rules of the signed calls to the running agent.</summary>
[Collection("agent service")]
public class ManagerAgentRuleTests(AgentServiceFixture agent)
{
    [Fact]
    public async Task Signed_calls_need_the_saved_credentials_and_show_the_agents_refusal_of_a_wrong_secret()
    {
        // RunningAsync returns once /health no longer reports "starting".
        await agent.RunningAsync();
        var path = await agent.State.NodeAsync(agent.Configuration());
        // Save rebuilds the configuration from the fixture each time, so each step changes only
        // one field and earlier changes do not carry over.
        void Save(Action<JsonNode> change, ManagerForm form)
        {
            var root = agent.Configuration();
            change(root["Agent"]!);
            File.WriteAllText(path, root.ToJsonString());
            Click(form, "finish", "重新加载配置");
        }
        WithForm(path, async form =>
        {
            await StartupJobs(form);
            Save(agentSection => agentSection["ApiKeyId"] = "", form);
            Assert.StartsWith("刷新宿主机监控失败：\r\n配置文件中没有 API Key ID，请先保存配置。", await ClickUntil(form, "health", "刷新宿主机监控", "刷新宿主机监控失败"));
            Save(agentSection => agentSection["ApiSecret"] = "GENERATE_DURING_INSTALL", form);
            Assert.StartsWith("刷新宿主机监控失败：\r\n配置文件中没有可用的 API Secret", await ClickUntil(form, "health", "刷新宿主机监控", "刷新宿主机监控失败"));
            // A 40-character secret gets past the manager's own checks, so the request is sent and
            // the agent's 401 shows as a refreshed status.
            Save(agentSection => agentSection["ApiSecret"] = new string('w', 40), form);
            Assert.StartsWith("宿主机监控已刷新：HTTP 401 ", await ClickUntil(form, "health", "刷新宿主机监控", "宿主机监控已刷新："));

            // A malformed switch mapping stops the precheck before any request.
            Field<TextBox>(form, "migrationVmRef").Text = "CS150001";
            Field<TextBox>(form, "migrationDestinationHost").Text = "i15-dest";
            // Three parts separated by "|" where two are required, so the precheck stops before it
            // sends any request.
            Field<TextBox>(form, "migrationSwitchMappings").Text = "sw_a | sw_b | sw_c";
            Assert.StartsWith("执行热迁移预检失败：\r\n交换机映射格式必须为：源交换机或网卡名 | 目标交换机名。错误行：sw_a | sw_b | sw_c",
                await ClickUntil(form, "migration", "执行热迁移预检", "执行热迁移预检失败"));
        });
    }
}
