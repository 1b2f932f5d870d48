/*
 * Gives the manager form its console health check, its Agent certificate report and the checks and
 * settings used before a certificate is activated, plus helpers that open log files in Windows
 * tools. The two reports each build a PowerShell script, run it through RunPowerShellAsync and
 * show the text it prints through SetStatus and ManagerLog. Certificate activation reads the Agent
 * configuration on disk and the loadedRoot and loadedAgent fields shared with the rest of the
 * form. PersistAllowedRemoteCidrsForCertificateActivation refreshes those fields after it writes
 * the file. The public IPv4 helpers choose the address a certificate is requested for.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using PelnoNix.Security;

namespace ZenriZa.HyperV.Agent.Manager;

internal sealed partial class ManagerForm : Form
{
    /// <summary>
    /// Each check adds a line starting with 正常 (normal), 异常 (abnormal) or 注意 (note), and the caller
    /// scans the output for the last two. The script reports in this order: configuration and
    /// files, leftover processes, the Agent /health request, then recent failure lines from the
    /// Agent and ConsoleHost logs.
    /// </summary>
    private async Task CheckConsoleHealthAsync()
    {
        try
        {
            // The path is put into a PowerShell variable ahead of the script body and passed
            // through QuotePowerShell, so the script only ever reads it through $configPath.
            var configPath = RequireConfigPath();
            var output = await RunPowerShellAsync(
                "$configPath='" + QuotePowerShell(configPath) + "'\n" +
                """
                $ErrorActionPreference = 'Continue'
                $lines = New-Object System.Collections.Generic.List[string]
                function Add-Line([string]$text) { $lines.Add($text) }
                function Add-Check([string]$name, [bool]$ok, [string]$detail) {
                    $prefix = if ($ok) { '正常' } else { '异常' }
                    Add-Line($prefix + '：' + $name + ' - ' + $detail)
                }
                function Add-Warn([string]$name, [string]$detail) {
                    Add-Line('注意：' + $name + ' - ' + $detail)
                }
                function Tail-Matches([string]$path, [string[]]$patterns, [int]$count) {
                    if (-not (Test-Path -LiteralPath $path)) { return @() }
                    $escaped = @($patterns | ForEach-Object { [regex]::Escape($_) })
                    $regex = ($escaped -join '|')
                    return @(Select-String -LiteralPath $path -Pattern $regex -SimpleMatch:$false -ErrorAction SilentlyContinue | Select-Object -Last $count | ForEach-Object { $_.Line })
                }

                Add-Line('控制台健康检查时间：' + (Get-Date).ToString('yyyy-MM-dd HH:mm:ss'))
                Add-Line('Agent 配置文件：' + $configPath)
                if (-not (Test-Path -LiteralPath $configPath)) {
                    Add-Check 'Agent 配置文件' $false '文件不存在'
                    $lines -join "`r`n"
                    return
                }

                $config = Get-Content -LiteralPath $configPath -Raw | ConvertFrom-Json
                $agentRoot = Split-Path -Parent $configPath
                $bindUrl = [string]$config.Agent.BindUrl
                $console = $config.Agent.Console
                $consoleHost = [string]$console.ConsoleHostPath
                $gateway = [string]$console.GatewayPath
                $dataRoot = [string]$console.DataRoot
                if ([string]::IsNullOrWhiteSpace($consoleHost)) { $consoleHost = Join-Path $agentRoot 'console\ZenriZa-ConsoleHost-Phase3D.exe' }
                if ([string]::IsNullOrWhiteSpace($gateway)) { $gateway = Join-Path $agentRoot 'console\ZenriZa-ConsoleGateway-Phase3D.exe' }
                if ([string]::IsNullOrWhiteSpace($dataRoot)) { $dataRoot = Join-Path $agentRoot 'console-data' }
                $consoleDir = Split-Path -Parent $consoleHost
                $h264 = Join-Path $consoleDir 'ZenriZa-H264-Phase3D-Consumer.exe'
                $webrtcLab = Join-Path $consoleDir 'ZenriZa-WebRTC-Phase3D-Lab.exe'

                Add-Line('')
                Add-Line('一、配置与文件')
                Add-Check 'Console 功能开关' ([bool]$console.Enabled) ('Enabled=' + [string]$console.Enabled)
                Add-Check 'ConsoleHost 文件' (Test-Path -LiteralPath $consoleHost) $consoleHost
                Add-Check 'Gateway 文件' (Test-Path -LiteralPath $gateway) $gateway
                Add-Check 'H264 编码器文件' (Test-Path -LiteralPath $h264) $h264
                Add-Check 'WebRTC 组件文件' (Test-Path -LiteralPath $webrtcLab) $webrtcLab
                Add-Check 'console-data 目录' (Test-Path -LiteralPath $dataRoot) $dataRoot
                Add-Line('公网候选/媒体绑定 IP：' + [string]$console.MediaBindAddress)
                Add-Line('信令端口范围：' + [string]$console.SignalingPortStart + '-' + [string]$console.SignalingPortEnd)
                Add-Line('允许 Origin：' + (@($console.AllowedOrigins) -join '，'))

                Add-Line('')
                Add-Line('二、进程残留')
                $processNames = @('ZenriZa-ConsoleHost-Phase3D','ZenriZa-ConsoleGateway-Phase3D','ZenriZa-H264-Phase3D-Consumer','ZenriZa-WebRTC-Phase3D-Lab')
                foreach ($name in $processNames) {
                    $items = @(Get-Process -Name $name -ErrorAction SilentlyContinue)
                    if ($items.Count -eq 0) {
                        Add-Check $name $true '无残留进程'
                    } else {
                        Add-Warn $name ('发现 ' + $items.Count + ' 个进程：PID ' + (($items | ForEach-Object { $_.Id }) -join '，'))
                    }
                }

                Add-Line('')
                Add-Line('三、Agent 健康')
                if (-not [string]::IsNullOrWhiteSpace($bindUrl)) {
                    try {
                        $healthBase = if ($config.Agent.PSObject.Properties['CertificatePublicUrl'] -and $config.Agent.CertificatePublicUrl) { [string]$config.Agent.CertificatePublicUrl } else { $bindUrl }
                        $healthUri = ([Uri]$healthBase).GetLeftPart([System.UriPartial]::Authority) + '/health'
                        $health = Invoke-WebRequest -Uri $healthUri -UseBasicParsing -TimeoutSec 8
                        Add-Check 'Agent /health' ($health.StatusCode -eq 200) ('HTTP ' + [int]$health.StatusCode + ' ' + $health.Content)
                    } catch {
                        Add-Check 'Agent /health' $false $_.Exception.Message
                    }
                } else {
                    Add-Check 'Agent /health' $false 'BindUrl 为空'
                }

                Add-Line('')
                Add-Line('四、最近失败原因')
                $logRoot = [string]$config.Agent.LogRoot
                if ([string]::IsNullOrWhiteSpace($logRoot)) { $logRoot = Join-Path $agentRoot 'logs' }
                $agentLog = Get-ChildItem -LiteralPath $logRoot -Filter 'agent-*.log' -File -ErrorAction SilentlyContinue | Sort-Object LastWriteTime -Descending | Select-Object -First 1
                if ($agentLog) {
                    Add-Line('Agent 日志：' + $agentLog.FullName)
                    $agentFailures = Tail-Matches $agentLog.FullName @('console_encoder_start_failed','console_capture_not_ready','CONSOLE_ENCODER','Console session','console_gateway_exception','SESSION_NOT_CONNECTED') 8
                    if ($agentFailures.Count -eq 0) { Add-Check 'Agent 控制台失败日志' $true '最近未找到控制台失败记录' }
                    else { foreach ($line in $agentFailures) { Add-Line('  ' + $line) } }
                } else {
                    Add-Warn 'Agent 日志' ('未找到日志目录或 agent-*.log：' + $logRoot)
                }

                $consoleLog = Join-Path $dataRoot 'logs\ZenriZa-ConsoleHost.log'
                if (Test-Path -LiteralPath $consoleLog) {
                    Add-Line('ConsoleHost 日志：' + $consoleLog)
                    $consoleFailures = Tail-Matches $consoleLog @('ERR','SESSION_NOT_CONNECTED','console_encoder_started','console_encoder_stopped','console_session_closed','console_session_expired') 10
                    if ($consoleFailures.Count -eq 0) { Add-Check 'ConsoleHost 日志' $true '最近未找到错误记录' }
                    else { foreach ($line in $consoleFailures) { Add-Line('  ' + $line) } }
                } else {
                    Add-Warn 'ConsoleHost 日志' ('未找到：' + $consoleLog)
                }

                Add-Line('')
                Add-Line('建议：如果出现残留进程或 SESSION_NOT_CONNECTED，可先重启 Agent；若反复出现，请查看 Agent 日志中的 console_encoder_start_failed 详细行。')
                $lines -join "`r`n"
                """,
                60);
            // The second argument is true when any line carries the abnormal or note prefix. A
            // leftover process, a failed /health request or a missing log therefore flags the
            // status, and a run with only normal lines does not.
            SetStatus("控制台健康检查：\r\n" + output, output.Contains("异常：", StringComparison.Ordinal) || output.Contains("注意：", StringComparison.Ordinal));
            ManagerLog.Info("已执行控制台健康检查。" + Environment.NewLine + output);
        }
        catch (Exception ex)
        {
            // Config-path failures and PowerShell failures both end here, so the method itself
            // never throws to the UI event that awaits it.
            ReportError("控制台健康检查", ex);
        }
    }

    private void OpenLogFolder()
    {
        try
        {
            // The folder is taken from the current log file path, and the null-forgiving operator
            // assumes that path always has a parent directory.
            var directory = Path.GetDirectoryName(ManagerLog.CurrentLogPath)!;
            // The folder is created first, so Explorer opens a real directory even before any log
            // has been written.
            Directory.CreateDirectory(directory);
            Process.Start(new ProcessStartInfo("explorer.exe", directory) { UseShellExecute = true });
        }
        catch (Exception ex) { ReportError("打开 Manager 日志目录", ex); }
    }

    /// <summary>
    /// This report is read-only. It combines the configured thumbprint, the matching certificate in
    /// the local machine store, the renewal scheduled task and the tail of the renewal log.
    /// </summary>
    private async Task InspectAgentCertificateAsync()
    {
        try
        {
            var configPath = RequireConfigPath();
            // Spaces are stripped from the thumbprint and it is upper-cased to match the store's
            // format. An empty thumbprint skips the store lookup. The expected IP is set only when
            // the BindUrl host parses as an IP literal, so a domain bind leaves it empty and skips
            // the SAN check. The SAN comes from the extension with OID 2.5.29.17. The verdict
            // order is expired, then SAN missing the IP, then no private key, then three days or
            // fewer left, then normal. For example, 2.5 days left with a matching SAN and a key
            // gives the note line. Renewal log lines matching the listed English messages are
            // rewritten in Chinese, and other lines pass through unchanged.
            var output = await RunPowerShellAsync(
                "$configPath='" + QuotePowerShell(configPath) + "'\n" +
                """
                $config = Get-Content -LiteralPath $configPath -Raw | ConvertFrom-Json
                $bindUrl = [string]$config.Agent.BindUrl
                $thumbprint = ([string]$config.Agent.TlsCertificateThumbprint).Replace(' ', '').ToUpperInvariant()
                $cert = if ($thumbprint) { Get-ChildItem Cert:\LocalMachine\My | Where-Object { $_.Thumbprint -eq $thumbprint } | Select-Object -First 1 } else { $null }
                $expectedIp = ''
                try {
                    $uri = [Uri]$bindUrl
                    $parsedIp = $null
                    if ([Net.IPAddress]::TryParse($uri.Host, [ref]$parsedIp)) { $expectedIp = $uri.Host }
                } catch {}
                function Convert-RenewalLogLine([string]$line) {
                    if ($line -match 'Current Agent certificate remains valid until (.+); no renewal is needed\.') { return ($line -replace 'Current Agent certificate remains valid until (.+); no renewal is needed\.', '当前 Agent 证书有效期到 $1；暂不需要续签。') }
                    if ($line -match 'Current Agent certificate does not match desired IP (.+); renewal is required\.') { return ($line -replace 'Current Agent certificate does not match desired IP (.+); renewal is required\.', '当前 Agent 证书不匹配目标 IP $1；需要重新申请证书。') }
                    if ($line -match 'Starting production ACME renewal for (.+)\.') { return ($line -replace 'Starting production ACME renewal for (.+)\.', '开始为 $1 申请/续签正式证书；域名 classic，IP shortlived。') }
                    if ($line -match 'Installed certificate ([A-Fa-f0-9]+), updated (.+), and restarted the Agent\.') { return ($line -replace 'Installed certificate ([A-Fa-f0-9]+), updated (.+), and restarted the Agent\.', '已安装证书 $1，已更新 $2，并已重启 Agent。') }
                    if ($line -match 'Agent scheduled task is disabled; falling back to direct process restart\.') { return ($line -replace 'Agent scheduled task is disabled; falling back to direct process restart\.', 'Agent 计划任务已禁用，已改用直接重启进程。') }
                    if ($line -match 'Restarted the Agent by its scheduled task\.') { return ($line -replace 'Restarted the Agent by its scheduled task\.', '已通过计划任务重启 Agent。') }
                    return $line
                }
                $lines = [System.Collections.Generic.List[string]]::new()
                $lines.Add('Agent 配置文件：' + $configPath)
                $lines.Add('Agent 监听地址：' + $bindUrl)
                $lines.Add('配置证书指纹：' + $(if($thumbprint){$thumbprint}else{'未配置'}))
                if ($cert) {
                    $sanText = ''
                    foreach($extension in @($cert.Extensions)){
                        if($extension.Oid.Value -eq '2.5.29.17'){ $sanText = $extension.Format($true) }
                    }
                    $containsExpectedIp = $false
                    if($expectedIp -and $sanText -like "*IP Address=$expectedIp*"){ $containsExpectedIp = $true }
                    $remainingDays = [math]::Round(($cert.NotAfter - (Get-Date)).TotalDays, 2)
                    $statusText = if($remainingDays -lt 0){ '异常：证书已过期' } elseif($expectedIp -and -not $containsExpectedIp){ '异常：证书 SAN 不包含当前监听 IP' } elseif(-not $cert.HasPrivateKey){ '异常：证书缺少私钥' } elseif($remainingDays -le 3){ '注意：证书即将到期，自动续签任务会处理' } else { '正常：证书匹配当前监听 IP，且包含私钥' }
                    $names = @()
                    if($cert.Subject){ $names += $cert.Subject }
                    foreach($name in @($cert.DnsNameList)){ if([string]$name){ $names += [string]$name } }
                    if($sanText){ $names += ($sanText -replace "`r|`n", '；') }
                    $lines.Add('状态结论：' + $statusText)
                    $lines.Add('当前监听 IP：' + $(if($expectedIp){$expectedIp}else{'未识别到 IP，可能是域名监听'}))
                    $lines.Add('证书主题：' + $(if($cert.Subject){$cert.Subject}else{'空（IP 证书常见，正常）'}))
                    $lines.Add('证书 SAN：' + $(if($names.Count -gt 0){(($names | Select-Object -Unique) -join '，')}else{'未读取到'}))
                    $lines.Add('证书有效期：' + $cert.NotBefore.ToString('yyyy-MM-dd HH:mm:ss') + ' 到 ' + $cert.NotAfter.ToString('yyyy-MM-dd HH:mm:ss'))
                    $lines.Add('剩余天数：' + $remainingDays)
                    $lines.Add('包含私钥：' + $(if($cert.HasPrivateKey){'是'}else{'否'}))
                } else {
                    $lines.Add('证书状态：未在 LocalMachine\My 找到该指纹证书')
                }
                $task = Get-ScheduledTask -TaskName 'ZenriZa IP TLS Certificate Renewal' -ErrorAction SilentlyContinue
                $taskInfo = if($task){ Get-ScheduledTaskInfo -TaskName 'ZenriZa IP TLS Certificate Renewal' -ErrorAction SilentlyContinue } else { $null }
                if($task){
                    $lines.Add('自动续签任务：' + $task.State)
                    if($taskInfo){ $lines.Add('最近运行：' + $taskInfo.LastRunTime + '，结果：' + $taskInfo.LastTaskResult + '，下次运行：' + $taskInfo.NextRunTime) }
                } else {
                    $lines.Add('自动续签任务：未找到')
                }
                $log = 'C:\ProgramData\ZenriZa\Acme\renewal.log'
                if(Test-Path -LiteralPath $log){
                    $lines.Add('续签日志：' + $log)
                    $lines.Add('最近续签记录：')
                    foreach($line in Get-Content -LiteralPath $log -Tail 8){ $lines.Add('  ' + (Convert-RenewalLogLine $line)) }
                }
                $lines -join "`r`n"
                """,
                60);
            // The flag is always false here, so even an expired-certificate verdict is shown
            // without the warning state.
            SetStatus("域名/IP 证书状态：\r\n" + output, false);
            ManagerLog.Info("已查看 Agent 域名/IP 证书状态。" + Environment.NewLine + output);
        }
        catch (Exception ex) { ReportError("查看证书状态", ex); }
    }

    private void OpenCertificateRenewalLog()
    {
        try
        {
            var path = @"C:\ProgramData\ZenriZa\Acme\renewal.log";
            // A missing file becomes an exception that the catch below passes to ReportError, so
            // the user gets a message instead of Notepad opening an empty or new file.
            if (!File.Exists(path)) throw new FileNotFoundException("未找到续签日志。", path);
            // The path is wrapped in quotes so that Notepad receives it as one argument.
            Process.Start(new ProcessStartInfo("notepad.exe", "\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) { ReportError("打开续签日志", ex); }
    }

    /// <summary>
    /// Preconditions checked before a certificate is requested or activated. Each failure throws
    /// InvalidOperationException with guidance, and nothing is changed.
    /// </summary>
    private void EnsureCertificateActivationIsSafe(string targetBindUrl)
    {
        // One reload is attempted. If the configuration still is not loaded, the next line stops
        // the activation.
        if (loadedAgent is null) LoadConfiguration();
        if (loadedAgent is null) throw new InvalidOperationException("请先成功加载 Agent 配置。");

        // Registry.GetValue returns null when the service key is absent, and Convert.ToString
        // turns that into an empty string. A missing Hyper-V management service (vmms) key and an
        // empty ImagePath therefore fail the same way.
        if (string.IsNullOrWhiteSpace(Convert.ToString(
                Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\vmms", "ImagePath", null),
                CultureInfo.InvariantCulture)))
        {
            throw new InvalidOperationException("当前服务器尚未安装 Hyper-V 角色，不能申请并激活 Agent HTTPS 证书。请先运行最新版节点安装器安装 Hyper-V，按提示重启后再次运行安装器。");
        }

        // The same registry test confirms that the Agent is registered as a Windows service before
        // a certificate is bound to it.
        if (string.IsNullOrWhiteSpace(Convert.ToString(
                Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\ZenriZaHyperVAgent", "ImagePath", null),
                CultureInfo.InvariantCulture)))
        {
            throw new InvalidOperationException("Agent Windows 服务尚未安装，不能申请并激活证书。请先完整运行最新版节点安装器；看到 Agent 健康检查通过后，再申请证书。");
        }

        if (!Uri.TryCreate(targetBindUrl, UriKind.Absolute, out var bindUri))
            throw new InvalidOperationException("API 监听地址不是有效的绝对地址。");
        // Loopback or localhost binds pass, and so does any HTTPS bind. Only a remote plain-HTTP
        // bind needs at least one source CIDR. For example, http with a non-local host and an
        // empty CIDR box throws, while https with the same host passes.
        if (!(bindUri.IsLoopback || bindUri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) &&
            bindUri.Scheme != Uri.UriSchemeHttps &&
            Lines(allowedCidrs.Text).Count == 0)
        {
            throw new InvalidOperationException("远程 HTTP 必须填写来源 IP/CIDR；HTTPS 可留空。");
        }
    }

    /// <summary>
    /// Writes the CIDR box into Agent.AllowedRemoteCidrs only when the list differs from what is on
    /// disk.
    /// </summary>
    private void PersistAllowedRemoteCidrsForCertificateActivation()
    {
        var values = Lines(allowedCidrs.Text);
        // Every entry goes through ValidateCidr before the file is read, so a bad entry stops the
        // method before anything is written.
        foreach (var cidr in values) ValidateCidr(cidr);
        var path = RequireConfigPath();
        var root = JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8))?.AsObject() ??
                   throw new InvalidDataException("Agent 配置文件不是有效的 JSON 对象。");
        // The Agent node must be a JSON object, and a missing node is reported as invalid data
        // instead of being created.
        var agent = root["Agent"]?.AsObject() ?? throw new InvalidDataException("Agent 配置文件缺少 Agent 节点。");
        var current = agent["AllowedRemoteCidrs"] as JsonArray;
        // Blank entries on disk are dropped, and the lists are compared in order, ignoring case. A
        // missing array counts as empty, so an empty box with no array on disk writes nothing. The
        // same entries in a different order count as a change.
        if ((current?.Select(value => NodeText(value, "")).Where(value => !string.IsNullOrWhiteSpace(value)).ToArray()
                ?? Array.Empty<string>())
            .SequenceEqual(values, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        agent["AllowedRemoteCidrs"] = ToJsonArray(values);
        // The JSON is written indented through SaveWithBackup with a "certificate-activation"
        // label, and the returned backup value is logged below.
        var backup = CredentialFiles.SaveWithBackup(
            path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), "certificate-activation", string.Empty);
        // The in-memory copies are replaced with the saved tree, so later steps read the new list
        // without reloading the file.
        loadedRoot = root;
        loadedAgent = agent;
        ManagerLog.Info("证书启用向导已保存 API 来源策略；备份：" + backup);
    }

    /// <summary>
    /// Accepts only IPv4 addresses outside the loopback, private, shared, link-local and multicast
    /// ranges, so that a certificate is requested only for a publicly routable host.
    /// </summary>
    private static bool IsUsablePublicIpv4(IPAddress address)
    {
        if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || IPAddress.IsLoopback(address))
            return false;
        var bytes = address.GetAddressBytes();
        // A first byte of 0, 10 or 127, or 224 and above, rejects the address, which covers
        // multicast and reserved space.
        if (bytes[0] is 0 or 10 or 127 or >= 224) return false;
        if (bytes[0] == 100 && bytes[1] is >= 64 and <= 127) return false;
        if (bytes[0] == 169 && bytes[1] == 254) return false;
        if (bytes[0] == 172 && bytes[1] is >= 16 and <= 31) return false;
        return !(bytes[0] == 192 && bytes[1] == 168);
    }

    /// <summary>
    /// Tries the sources in order: the manual renewal IP box, then the current endpoint's IP, then
    /// automatic detection. A manual value that parses but is not public is skipped quietly, and
    /// the next source is tried.
    /// </summary>
    private IPAddress ResolvePublicCertificateIp(AccessEndpoint currentEndpoint)
    {
        if (IPAddress.TryParse(certificateRenewIp.Text.Trim(), out var manual) && IsUsablePublicIpv4(manual))
            return manual;

        if (currentEndpoint.IpAddress is not null && IsUsablePublicIpv4(currentEndpoint.IpAddress))
            return currentEndpoint.IpAddress;

        var candidates = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
            .Select(adapter => adapter.GetIPProperties())
            .Where(properties => properties.GatewayAddresses.Any(gateway =>
                gateway.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                !gateway.Address.Equals(IPAddress.Any)))
            .SelectMany(properties => properties.UnicastAddresses)
            .Select(unicast => unicast.Address)
            .Where(IsUsablePublicIpv4)
            .Distinct()
            .ToArray();

        if (candidates.Length == 1)
        {
            // A single detected address is written back into the manual box, so the next run takes
            // the first branch and the user can see the chosen IP.
            certificateRenewIp.Text = candidates[0].ToString();
            return candidates[0];
        }

        // With no candidate, or with several, the method throws and asks the user to fill in the
        // manual IPv4 box, instead of guessing.
        if (candidates.Length == 0)
            throw new InvalidOperationException("当前监听是本机地址，且没有检测到可申请证书的公网 IPv4。请填写一次宿主机公网 IPv4，然后重新点击本按钮。");

        throw new InvalidOperationException("检测到多个公网 IPv4。请在“手动续签 IPv4”中选择填写一个，然后重新点击本按钮。");
    }

    /// <summary>
    /// Refreshes the summary label under the auto-include option from the current bind URL text.
    /// The label turns green for a detected CIDR and amber for no result or an error.
    /// </summary>
    private void UpdateLocalManagementIpSummary()
    {
        // When the option is unchecked, no detection runs and the label only says the list is left
        // alone.
        if (!autoIncludeLocalManagementIp.Checked)
        {
            localManagementIpSummary.Text = "自动加入已关闭；现有来源列表保持不变。";
            localManagementIpSummary.ForeColor = UiTheme.TextSecondary;
            return;
        }
        try
        {
            // The bind URL is normalized with the flag set to false before
            // ResolveLocalManagementCidr looks up the local management CIDR. A blank result comes
            // back with a note explaining why.
            var endpoint = NormalizeAccessEndpoint(bindUrl.Text, false);
            var detected = ResolveLocalManagementCidr(endpoint, out var detectionNote);
            if (!string.IsNullOrWhiteSpace(detected))
            {
                localManagementIpSummary.Text =
                    "已识别：" + detected + "\r\n" +
                    "保存时加入 Linux 管理来源；API 白名单非空时才合并，不会删除已有项目。";
                localManagementIpSummary.ForeColor = UiTheme.Success;
            }
            else
            {
                localManagementIpSummary.Text = "未自动加入：" + detectionNote;
                localManagementIpSummary.ForeColor = Color.FromArgb(180, 110, 20);
            }
        }
        catch (Exception ex)
        {
            // Exceptions become label text instead of going through ReportError, so a bind URL
            // that does not parse only changes the summary.
            localManagementIpSummary.Text = "暂未识别：" + ex.Message;
            localManagementIpSummary.ForeColor = Color.FromArgb(180, 110, 20);
        }
    }
}
