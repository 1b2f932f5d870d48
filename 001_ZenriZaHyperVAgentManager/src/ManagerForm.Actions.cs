/*
 * Host-side actions of the manager window, each of which builds a PowerShell script, runs it
 * through RunPowerShellAsync and shows the output with SetStatus and ManagerLog. Any exception is
 * passed to ReportError with a label for the action. Free text from the form is escaped with
 * QuotePowerShell and placed between single quotes in the script. Creating switches and installing
 * the traffic driver both change the Agent configuration and then call RestartServiceAsync. That
 * method waits briefly and calls RefreshAgentStatusAsync. EnableBandwidthControlInConfig also
 * replaces the form's loadedRoot and loadedAgent with the tree it just saved.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using PelnoNix.Security;

namespace ZenriZa.HyperV.Agent.Manager;

internal sealed partial class ManagerForm
{
    /// <summary>
    /// Lists the host's enabled physical adapters in the external adapter combo box, with the
    /// adapter holding the IPv4 default route marked and placed first.
    /// </summary>
    private async Task LoadPhysicalAdaptersAsync()
    {
        try
        {
            externalAdapterName.Enabled = true;
            ManagerLog.Info("开始扫描宿主机物理网卡。");
            JsonNode? adapterNode = JsonNode.Parse((await RunPowerShellAsync(
                "$ips=@(Get-NetIPAddress -AddressFamily IPv4 -ErrorAction Stop | Where-Object {$_.IPAddress -notlike '127.*'} | Select-Object InterfaceIndex,IPAddress); $defaultRoutes=@(Get-NetRoute -AddressFamily IPv4 -DestinationPrefix '0.0.0.0/0' -ErrorAction Stop | Select-Object InterfaceIndex); $items=@(Get-NetAdapter -Physical -ErrorAction Stop | Where-Object {$_.Status -eq 'Up'} | ForEach-Object {$adapter=$_; $ipv4=@($ips | Where-Object {$_.InterfaceIndex -eq $adapter.ifIndex} | ForEach-Object {$_.IPAddress}) -join ','; $hasDefaultRoute=@($defaultRoutes | Where-Object {$_.InterfaceIndex -eq $adapter.ifIndex}).Count -gt 0; [PSCustomObject]@{Name=$adapter.Name; Description=$adapter.InterfaceDescription; MacAddress=$adapter.MacAddress; IPv4=$ipv4; HasDefaultRoute=$hasDefaultRoute}}); $items | ConvertTo-Json -Compress")).TrimStart('\uFEFF', '\0', '\r', '\n', ' ', '\t') is { Length: > 0 } adapterJson ? adapterJson : "[]")!;
            // ConvertTo-Json emits a bare object, not an array, when exactly one adapter matches,
            // and nothing at all when none do (read above as an empty array), so all three shapes
            // are normalised to an array here.
            JsonArray adapters = (adapterNode as JsonArray) ?? (adapterNode is JsonObject single ? new JsonArray(single) : new JsonArray());
            // Entries with a blank name are dropped. OrderByDescending on the bool puts
            // default-route adapters first, then names sort case-insensitively. For example,
            // "Ethernet 2" with a default route comes before "Ethernet" without one.
            List<PhysicalAdapterOption> options = adapters.OfType<JsonObject>()
                .Select(item =>
                {
                    string name = NodeText(item["Name"], "");
                    string description = NodeText(item["Description"], "");
                    string mac = NodeText(item["MacAddress"], "");
                    string ipv4 = NodeText(item["IPv4"], "无 IPv4");
                    // A missing HasDefaultRoute counts as false. A value that is present but not a
                    // JSON boolean makes GetValue throw, and the catch block then reports it.
                    bool hasDefaultRoute = item["HasDefaultRoute"]?.GetValue<bool>() ?? false;
                    string display = name + "  |  IPv4: " + ipv4 + (hasDefaultRoute ? "  |  ★ 推荐公网网卡（默认路由）" : "") + "  |  MAC: " + mac + "  |  " + description;
                    return new PhysicalAdapterOption(name, display, hasDefaultRoute);
                })
                .Where(item => !string.IsNullOrWhiteSpace(item.Name))
                .OrderByDescending(item => item.HasDefaultRoute)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The earlier choice is read before Items.Clear, which discards the selection. A
            // selected option gives its Name; otherwise the typed text is used.
            PhysicalAdapterOption? previous = externalAdapterName.SelectedItem as PhysicalAdapterOption;
            string currentName = previous?.Name ?? externalAdapterName.Text.Trim();
            // BeginUpdate and EndUpdate keep the list from redrawing while it is cleared and
            // filled again.
            externalAdapterName.BeginUpdate();
            externalAdapterName.Items.Clear();
            foreach (PhysicalAdapterOption option in options) externalAdapterName.Items.Add(option);
            // Selection order: first the adapter whose name matches the earlier choice, ignoring
            // case; then the first default-route adapter; then the only adapter if exactly one
            // exists. Otherwise nothing is selected.
            PhysicalAdapterOption? current = options.FirstOrDefault(item => item.Name.Equals(currentName, StringComparison.OrdinalIgnoreCase));
            if (current is not null)
            {
                externalAdapterName.SelectedItem = current;
            }
            else
            {
                PhysicalAdapterOption? defaultRoute = options.FirstOrDefault(item => item.HasDefaultRoute);
                if (defaultRoute is not null) externalAdapterName.SelectedItem = defaultRoute;
                else if (options.Count == 1) externalAdapterName.SelectedIndex = 0;
            }
            externalAdapterName.EndUpdate();
            externalAdapterName.Enabled = true;

            // With zero adapters the list has already been emptied, and the throw sends the
            // message through the catch block to ReportError rather than to the status line.
            if (options.Count == 0)
            {
                throw new InvalidOperationException("未发现状态为“已启用”的物理网卡。请确认网卡已连接，并以管理员身份运行 Manager。");
            }

            SetStatus($"已扫描 {options.Count} 个已启用物理网卡。请确认公网物理网卡选择后再创建交换机。");
            ManagerLog.Info($"已自动扫描宿主机物理网卡，共 {options.Count} 个。");
        }
        catch (Exception exception)
        {
            externalAdapterName.Enabled = true;
            ReportError("扫描物理网卡（请确认已接受 UAC 管理员权限提示）", exception);
        }
    }

    /// <summary>
    /// Creates any missing switch, or checks an existing one, for both the external and the
    /// internal Hyper-V switch. It then writes the two-line network mapping and restarts the Agent.
    /// </summary>
    private async Task CreateVirtualSwitchesAsync()
    {
        try
        {
            string externalName = string.IsNullOrWhiteSpace(externalSwitchName.Text) ? "zenriza_extranet_vmswitch" : externalSwitchName.Text.Trim();
            // The Name of the selected option is used, not its text, because the display string
            // also holds the IPv4, MAC and description.
            string adapterNameValue = externalAdapterName.SelectedItem is PhysicalAdapterOption selectedAdapter ? selectedAdapter.Name : externalAdapterName.Text.Trim();
            string internalName = string.IsNullOrWhiteSpace(internalSwitchName.Text) ? "zenriza_intranet_vmswitch" : internalSwitchName.Text.Trim();

            if (string.IsNullOrWhiteSpace(adapterNameValue))
            {
                throw new InvalidOperationException("请先从“公网物理网卡”下拉框选择用于公网的物理网卡。");
            }
            // The names are compared ignoring case, so "A" and "a" count as the same and are
            // rejected.
            if (externalName.Equals(internalName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("公网和内网交换机名称不能相同。");
            }

            DialogResult confirmation = MessageBox.Show(this,
                $"将创建或验证以下 Hyper-V 网络：\r\n\r\n公网交换机：{externalName}\r\n公网物理网卡：{adapterNameValue}\r\n内网交换机：{internalName}\r\n\r\n创建公网 External Switch 会短暂重绑该物理网卡，远程连接可能中断数秒。是否继续？",
                "确认创建 Hyper-V 网络", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            // Any answer other than Yes returns before the host or the config is changed.
            if (confirmation != DialogResult.Yes) return;

            string quotedExternal = QuotePowerShell(externalName);
            string quotedAdapter = QuotePowerShell(adapterNameValue);
            string quotedInternal = QuotePowerShell(internalName);
            // The adapter must exist and be Up. A missing external switch is created bound to it,
            // with management OS access. An existing one must be External and bound to an adapter
            // with the same interface description. The internal switch is created or must be
            // Internal. Any mismatch throws, so the mapping below is never written. The output
            // ends with a table of both switches.
            string result = await RunPowerShellAsync("$externalName='" + quotedExternal + "'; $adapterName='" + quotedAdapter + "'; $internalName='" + quotedInternal + "'; " +
                "$adapter=Get-NetAdapter -Name $adapterName -ErrorAction Stop; if($adapter.Status -ne 'Up'){throw 'Selected external adapter is not Up.'}; " +
                "$external=Get-VMSwitch -Name $externalName -ErrorAction SilentlyContinue; if($null -eq $external){New-VMSwitch -Name $externalName -NetAdapterName $adapterName -AllowManagementOS $true | Out-Null; 'Created external switch: '+$externalName} elseif($external.SwitchType -ne 'External'){throw 'Existing external switch name has a different switch type.'} elseif($external.NetAdapterInterfaceDescription -ne $adapter.InterfaceDescription){throw 'Existing external switch is bound to a different physical adapter.'} else {'External switch already matches: '+$externalName}; " +
                "$internal=Get-VMSwitch -Name $internalName -ErrorAction SilentlyContinue; if($null -eq $internal){New-VMSwitch -Name $internalName -SwitchType Internal | Out-Null; 'Created internal switch: '+$internalName} elseif($internal.SwitchType -ne 'Internal'){throw 'Existing internal switch name has a different switch type.'} else {'Internal switch already matches: '+$internalName}; " +
                "@(Get-VMSwitch -Name $externalName; Get-VMSwitch -Name $internalName) | Select-Object Name,SwitchType,NetAdapterInterfaceDescription | Format-Table -AutoSize | Out-String");

            // The mapping is written only after the script succeeds. Each line has the form
            // "logical name | switch name | type | 0", one for extranet and one for intranet.
            networkMappings.Text = "extranet | " + externalName + " | external | 0" + Environment.NewLine +
                                   "intranet | " + internalName + " | internal | 0";
            UpdateNetworkMappingSummary();
            // The summary is refreshed and the mapping saved before the restart, so the Agent
            // starts with the new mapping.
            SaveNetworkMappingsOnly(networkMappings.Text);
            SetStatus("Hyper-V 双网卡网络已创建/验证，并已写入 Agent 网络映射。现在正在重启 Agent 使网络映射生效。\r\n" + result);
            ManagerLog.Info("已创建或验证 Hyper-V 双网卡网络并保存 Agent 映射。");
            // RestartServiceAsync catches its own exceptions, so a failed restart is reported
            // under its own label and does not reach the catch below.
            await RestartServiceAsync();
        }
        catch (Exception exception)
        {
            ReportError("创建 Hyper-V 网络", exception);
        }
    }

    /// <summary>
    /// Returns the trimmed switch name, or the default when the field is blank. Inspecting and
    /// installing the traffic driver both use this.
    /// </summary>
    private string GetExternalSwitchNameFromUi()
    {
        string value = string.IsNullOrWhiteSpace(externalSwitchName.Text) ? "zenriza_extranet_vmswitch" : externalSwitchName.Text.Trim();
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("请先填写公网交换机名。");
        return value;
    }

    /// <summary>
    /// Reads the traffic driver state without changing anything. Inside the script each check is
    /// wrapped in its own try/catch, so one failing probe adds a line to the report instead of
    /// stopping it.
    /// </summary>
    private async Task InspectTrafficGuardAsync()
    {
        try
        {
            string path = RequireConfigPath();
            string switchName = GetExternalSwitchNameFromUi();
            // All paths come from the config file's folder. A config at C:\Agent\config.json gives
            // C:\Agent\drivers\TrafficGuardPackage for the package and
            // C:\Agent\drivers\PelnoNix-TrafficGuard.exe for the controller. Driver services and
            // switch extensions are matched by fixed names or by a name pattern.
            string result = await RunPowerShellAsync(
                "$configPath='" + QuotePowerShell(path) + "'; $switchName='" + QuotePowerShell(switchName) + "';\n" +
                "$agentRoot = Split-Path -Parent $configPath\n" +
                "$packageRoot = Join-Path $agentRoot 'drivers\\TrafficGuardPackage'\n" +
                "$installScript = Join-Path $packageRoot 'release-tools\\Install-PelnoNixTrafficGuard.ps1'\n" +
                "$controller = Join-Path $agentRoot 'drivers\\PelnoNix-TrafficGuard.exe'\n" +
                "$lines = [System.Collections.Generic.List[string]]::new()\n" +
                "$lines.Add('限速驱动检查')\n$lines.Add('公网交换机：' + $switchName)\n$lines.Add('Agent 目录：' + $agentRoot)\n" +
                "$lines.Add('手动安装包：' + $packageRoot + ' => ' + $(if(Test-Path -LiteralPath $installScript){'存在'}else{'不存在'}))\n" +
                "$lines.Add('控制工具：' + $controller + ' => ' + $(if(Test-Path -LiteralPath $controller){'存在'}else{'不存在'}))\n" +
                "try {\n    $svc = Get-CimInstance Win32_SystemDriver | Where-Object { $_.Name -in @('PelnoNixTrafficGuard','ZenriZaBandwidth') -or $_.DisplayName -match 'Whale|ZenriZa|TrafficGuard|Bandwidth' } | Select-Object Name,DisplayName,State,StartMode,PathName\n" +
                "    if($svc){ $lines.Add('驱动服务：'); $lines.Add(($svc | Format-Table -AutoSize | Out-String)) } else { $lines.Add('驱动服务：未检测到') }\n" +
                "} catch { $lines.Add('驱动服务检查失败：' + $_.Exception.Message) }\n" +
                "try {\n    $switch = Get-VMSwitch -Name $switchName -ErrorAction Stop\n    $lines.Add('虚拟交换机：存在，类型=' + $switch.SwitchType)\n    $ext = Get-VMSwitchExtension -VMSwitchName $switchName | Where-Object { $_.Name -match 'Whale|ZenriZa|TrafficGuard|Bandwidth' } | Select-Object Name,Vendor,Version,ExtensionType,Enabled,Running,SwitchName\n" +
                "    if($ext){ $lines.Add('交换机扩展：'); $lines.Add(($ext | Format-Table -AutoSize | Out-String)) } else { $lines.Add('交换机扩展：未检测到 PelnoNix/ZenriZa 限速扩展') }\n" +
                "} catch { $lines.Add('虚拟交换机检查失败：' + $_.Exception.Message) }\n" +
                "$lines -join \"`r`n\"", 90);
            // The second argument is true when the report contains either of the two markers the
            // script writes for a failed check or a missing file.
            SetStatus("限速驱动状态：\r\n" + result, result.Contains("失败", StringComparison.Ordinal) || result.Contains("不存在", StringComparison.Ordinal));
            ManagerLog.Info("已检查限速驱动状态：" + Environment.NewLine + result);
        }
        catch (Exception exception) { ReportError("检查限速驱动", exception); }
    }

    /// <summary>
    /// After a confirmation, runs the package's install script against the external switch,
    /// switches on bandwidth control in the config and restarts the Agent.
    /// </summary>
    private async Task InstallTrafficGuardFromManagerAsync()
    {
        try
        {
            string config = RequireConfigPath();
            string switchName = GetExternalSwitchNameFromUi();
            DialogResult answer = MessageBox.Show(this,
                "将安装 PelnoNix 限速驱动，并绑定到公网交换机：\r\n\r\n" + switchName + "\r\n\r\n该操作会修改 Hyper-V 交换机扩展与 Agent 带宽配置。请确认公网交换机已经创建完成。是否继续？",
                "确认安装/启用限速驱动", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (answer != DialogResult.Yes) return;

            string result = await RunPowerShellAsync(
                "$configPath='" + QuotePowerShell(config) + "'; $switchName='" + QuotePowerShell(switchName) + "';\n" +
                "$agentRoot = Split-Path -Parent $configPath\n" +
                "$packageRoot = Join-Path $agentRoot 'drivers\\TrafficGuardPackage'\n" +
                "$installScript = Join-Path $packageRoot 'release-tools\\Install-PelnoNixTrafficGuard.ps1'\n" +
                "if(-not (Test-Path -LiteralPath $installScript)){ throw '未找到限速驱动安装脚本：' + $installScript + '。请确认安装包包含 TrafficGuard，并已完成节点安装。' }\n" +
                "& $installScript -PackagePath $packageRoot -VSwitchName $switchName -Execute -ConfirmInstall INSTALL -AllowSameVersion | Out-String", 600);

            // The returned backup path is shown in the status, so the earlier config can be found
            // again.
            string backup = EnableBandwidthControlInConfig(config);
            SetStatus("限速驱动已安装/启用到公网交换机：" + switchName + "\r\n配置备份：" + backup + "\r\n正在重启 Agent 使带宽控制配置生效……\r\n" + result);
            ManagerLog.Info("限速驱动已由 Manager 手动安装/启用：" + switchName + Environment.NewLine + result);
            await RestartServiceAsync();
        }
        catch (Exception exception) { ReportError("安装/启用限速驱动", exception); }
    }

    /// <summary>
    /// Parses the config and makes sure Agent.BandwidthControl is enabled, uses the vswitch driver
    /// provider and points DriverControlPath at drivers\PelnoNix-TrafficGuard.exe beside the
    /// config. A non-object root or a missing Agent section throws before anything is written.
    /// </summary>
    private string EnableBandwidthControlInConfig(string path)
    {
        JsonObject root = JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8))?.AsObject() ?? throw new InvalidDataException("配置文件不是 JSON 对象。");
        JsonObject agent = root["Agent"]?.AsObject() ?? throw new InvalidDataException("配置文件缺少 Agent 节。");
        string installDirectory = Path.GetDirectoryName(path) ?? throw new InvalidOperationException("无法识别 Agent 目录。");
        // When the section is missing, a new object is built and attached only after it has been
        // filled. The flag on the next line records whether it has to be attached.
        JsonObject control = agent["BandwidthControl"]?.AsObject() ?? new JsonObject();
        bool createdControl = agent["BandwidthControl"] is null;
        control["Enabled"] = true;
        control["DownloadProvider"] = "zenriza-vswitch-driver";
        // An existing MaxMbps is kept, so a value of 500 stays 500. Only a missing value becomes
        // 100000.
        if (control["MaxMbps"] is null) control["MaxMbps"] = 100000;
        control["DriverControlPath"] = Path.Combine(installDirectory, "drivers", "PelnoNix-TrafficGuard.exe");
        if (createdControl) agent["BandwidthControl"] = control;
        // The parsed tree is changed in place, so all other keys go back to disk unchanged,
        // written as indented JSON through SaveWithBackup with the tag "bandwidth".
        string backup = CredentialFiles.SaveWithBackup(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), "bandwidth", string.Empty);
        // The form's cached tree is replaced with the saved one, so later edits in the form build
        // on the updated config.
        loadedRoot = root;
        loadedAgent = agent;
        return backup;
    }

    private async Task ApplyFirewallAsync()
    {
        try
        {
            string result = await ApplyAgentApiFirewallRulesFromCurrentFieldsAsync();
            SetStatus(result);
            ManagerLog.Info("已应用 Agent API 防火墙规则。" + Environment.NewLine + result);
        }
        catch (Exception exception)
        {
            ReportError("配置 Windows 防火墙", exception);
        }
    }

    /// <summary>
    /// Turns the bind URL and the allowed-source lines into inbound firewall rules.
    /// ApiSourcePolicy.Validate and ValidateCidr run on every line first, so one bad entry throws
    /// before any rule is touched.
    /// </summary>
    private async Task<string> ApplyAgentApiFirewallRulesFromCurrentFieldsAsync()
    {
        Uri uri = NormalizeAccessEndpoint(bindUrl.Text.Trim(), automaticCertificate.Checked).Uri;
        List<string> sources = Lines(allowedCidrs.Text);
        ApiSourcePolicy.Validate(uri, sources);
        foreach (string source in sources)
        {
            ValidateCidr(source);
        }

        string remote = string.Join(",", ApiSourcePolicy.FirewallSources(uri, sources).Select(cidr => "'" + QuotePowerShell(cidr) + "'"));
        // For both display names, any existing rule is removed and then created again, so repeated
        // runs replace the rules instead of adding copies. Both rules get the same port and remote
        // addresses.
        return await RunPowerShellAsync(
            "\n$port = " + uri.Port + "\n" +
            "$remote = @(" + remote + ")\n" +
            "$names = @('ZenriZa Hyper-V Agent API', 'ZenriZa Hyper-V Agent HTTPS API')\n" +
            "foreach ($name in $names) {\n" +
            "    Get-NetFirewallRule -DisplayName $name -ErrorAction SilentlyContinue | Remove-NetFirewallRule\n" +
            "    New-NetFirewallRule -DisplayName $name -Direction Inbound -Action Allow -Protocol TCP -LocalPort $port -RemoteAddress $remote -Profile Any | Out-Null\n" +
            "}\n" +
            "'Windows firewall rules synced. Port=' + $port + '; RemoteAddress=' + ($remote -join ',')\n");
    }

    /// <summary>
    /// Restarts the Agent by trying, in order, its Windows service, then the older scheduled task,
    /// then registering a service from the executable at a fixed path. If none of these exists, the
    /// script throws.
    /// </summary>
    private async Task RestartServiceAsync()
    {
        try
        {
            // A running service is force-stopped and given 20 seconds to stop, then started and
            // given 30 seconds to reach Running. WaitForStatus throws if the time runs out, and
            // ReportError then reports it.
            string result = await RunPowerShellAsync(
                "$serviceName = 'ZenriZaHyperVAgent'\n" +
                "$service = Get-Service -Name $serviceName -ErrorAction SilentlyContinue\n" +
                "if ($service) {\n" +
                "    if ($service.Status -ne 'Stopped') {\n" +
                "        Stop-Service -Name $serviceName -Force -ErrorAction Stop\n" +
                "        $service.WaitForStatus('Stopped', [TimeSpan]::FromSeconds(20))\n" +
                "    }\n" +
                "    Start-Service -Name $serviceName -ErrorAction Stop\n" +
                "    (Get-Service -Name $serviceName -ErrorAction Stop).WaitForStatus('Running', [TimeSpan]::FromSeconds(30))\n" +
                "    'Agent Windows 服务已重启：' + $serviceName\n" +
                "    return\n" +
                "}\n" +
                "\n" +
                "$taskName = 'ZenriZa Hyper-V Agent'\n" +
                "$task = Get-ScheduledTask -TaskName $taskName -ErrorAction SilentlyContinue\n" +
                "if ($task) {\n" +
                "    if ($task.State -eq 'Running') {\n" +
                "        Stop-ScheduledTask -TaskName $taskName -ErrorAction Stop\n" +
                "        Start-Sleep -Seconds 1\n" +
                "    }\n" +
                "    Start-ScheduledTask -TaskName $taskName -ErrorAction Stop\n" +
                "    'Agent 启动任务已重新触发：' + $taskName\n" +
                "    return\n" +
                "}\n" +
                "\n" +
                "$agentExe = 'D:\\ZenriZa-HyperV-Agent\\ZenriZa-HyperV-Agent.exe'\n" +
                "if (Test-Path -LiteralPath $agentExe -PathType Leaf) {\n" +
                "    $vmms = Get-Service -Name vmms -ErrorAction SilentlyContinue\n" +
                "    if (-not $vmms) { throw '已找到 Agent 程序，但未安装 Hyper-V vmms 服务；请先安装 Hyper-V 角色。' }\n" +
                "    if ($vmms.Status -ne 'Running') { Start-Service -Name vmms -ErrorAction Stop }\n" +
                "    $sc = Join-Path $env:SystemRoot 'System32\\sc.exe'\n" +
                "    if (-not (Test-Path -LiteralPath $sc -PathType Leaf)) { throw '未找到 Windows 服务控制工具 sc.exe。' }\n" +
                "    $createOutput = & $sc create $serviceName binPath= \"`\"$agentExe`\"\" start= auto DisplayName= \"PelnoNix Hyper-V Agent\" depend= vmms 2>&1\n" +
                "    if ($LASTEXITCODE -ne 0) { throw ('自动注册 Agent Windows 服务失败：' + ($createOutput -join \"`r`n\")) }\n" +
                "    & $sc description $serviceName \"PelnoNix Hyper-V node agent\" | Out-Null\n" +
                "    & $sc failure $serviceName reset= 86400 actions= restart/5000/restart/15000/restart/60000 | Out-Null\n" +
                "    & $sc failureflag $serviceName 1 | Out-Null\n" +
                "    Start-Service -Name $serviceName -ErrorAction Stop\n" +
                "    (Get-Service -Name $serviceName -ErrorAction Stop).WaitForStatus('Running', [TimeSpan]::FromSeconds(30))\n" +
                "    '未找到 Agent 服务，已根据现有 Agent 程序自动补注册并启动：' + $serviceName\n" +
                "    return\n" +
                "}\n" +
                "\n" +
                "throw '未找到 Agent Windows 服务 ZenriZaHyperVAgent，也未找到旧计划任务 ZenriZa Hyper-V Agent；同时未找到 D:\\ZenriZa-HyperV-Agent\\ZenriZa-HyperV-Agent.exe，说明 Agent 未完整安装。'");
            SetStatus("Agent 重启请求已执行。Agent 初始化可能需要约 2 分钟；正在读取状态。\r\n" + result);
            ManagerLog.Info("已执行 Agent 重启请求。" + Environment.NewLine + result);
            // The status is read after a pause of 1.8 seconds, while the message says setup takes
            // longer. The first report may therefore still show the port as not yet listening.
            await Task.Delay(1800);
            await RefreshAgentStatusAsync();
        }
        catch (Exception exception)
        {
            ReportError("重启 Agent", exception);
        }
    }

    /// <summary>
    /// Reports the service, or else the scheduled task, and how it starts. It then lists every
    /// process with the Agent's executable name and the TCP ports each process listens on, matched
    /// by OwningProcess.
    /// </summary>
    private async Task RefreshAgentStatusAsync()
    {
        try
        {
            string result = await RunPowerShellAsync(
                "$serviceName = 'ZenriZaHyperVAgent'\n" +
                "$service = Get-Service -Name $serviceName -ErrorAction SilentlyContinue\n" +
                "$name = 'ZenriZa Hyper-V Agent'\n" +
                "$task = Get-ScheduledTask -TaskName $name -ErrorAction SilentlyContinue\n" +
                "$taskInfo = if ($task) { Get-ScheduledTaskInfo -TaskName $name -ErrorAction SilentlyContinue } else { $null }\n" +
                "$processes = @(Get-CimInstance Win32_Process -Filter \"Name='ZenriZa-HyperV-Agent.exe'\" -ErrorAction SilentlyContinue)\n" +
                "$lines = New-Object System.Collections.Generic.List[string]\n" +
                "if ($service) {\n" +
                "    $lines.Add('Windows 服务：' + $service.Status + '（' + $serviceName + '）')\n" +
                "    $lines.Add('启动类型：' + $service.StartType)\n" +
                "} elseif ($task) {\n" +
                "    $lines.Add('启动任务：' + $task.State)\n" +
                "    if ($taskInfo) { $lines.Add('最近运行：' + $taskInfo.LastRunTime + '，结果：' + $taskInfo.LastTaskResult) }\n" +
                "} else {\n" +
                "    $lines.Add('启动方式：未找到 Windows 服务 ' + $serviceName + '，也未找到旧计划任务 ' + $name)\n" +
                "}\n" +
                "if ($processes.Count -eq 0) {\n" +
                "    $lines.Add('Agent 进程：未运行')\n" +
                "} else {\n" +
                "    foreach ($process in $processes) {\n" +
                "        $lines.Add('Agent 进程：运行中，PID ' + $process.ProcessId)\n" +
                "        $listeners = @(Get-NetTCPConnection -State Listen -ErrorAction SilentlyContinue | Where-Object { $_.OwningProcess -eq $process.ProcessId })\n" +
                "        if ($listeners.Count -eq 0) {\n" +
                "            $lines.Add('监听状态：正在初始化或未监听端口')\n" +
                "        } else {\n" +
                "            $lines.Add('监听地址：' + (($listeners | ForEach-Object { $_.LocalAddress + ':' + $_.LocalPort }) -join '，'))\n" +
                "        }\n" +
                "    }\n" +
                "}\n" +
                "$lines -join \"`r`n\"");
            SetStatus("Agent 运行状态：\r\n" + result);
            ManagerLog.Info("已刷新 Agent 运行状态。" + Environment.NewLine + result);
        }
        catch (Exception exception)
        {
            ReportError("读取 Agent 运行状态", exception);
        }
    }
}
