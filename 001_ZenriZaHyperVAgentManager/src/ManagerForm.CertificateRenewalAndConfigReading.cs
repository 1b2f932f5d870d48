/*
 * Works out the local management IPv4 address and runs a two-step certificate flow: an
 * acquire-only certificate script run, then a separate activation that restarts the Agent. It also
 * turns values from the loaded Agent JSON configuration into form text. Both acquire methods
 * update the bind URL field and call the script with -AcquireOnly. Activation persists allowed
 * CIDRs, runs the script with -ActivateExisting, reloads the configuration and then checks that a
 * thumbprint was written. Every certificate failure goes through ReportCertificateRenewalError,
 * which logs the error and shows a translated message. The config readers all read the shared
 * loadedAgent node through NodeText.
 */
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
namespace ZenriZa.HyperV.Agent.Manager;
internal sealed partial class ManagerForm
{
    private static string ResolveLocalManagementCidr(AccessEndpoint endpoint, out string detail)
    {
        // Grouping by address lists an address bound to several adapters once. HasGateway is true
        // if any of those adapters has an IPv4 gateway.
        var adapters = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
            .Select(adapter => new { Adapter = adapter, Properties = adapter.GetIPProperties() })
            .SelectMany(item => item.Properties.UnicastAddresses
                .Where(unicast => IsUsableLocalManagementIpv4(unicast.Address))
                .Select(unicast => new { unicast.Address, HasGateway = item.Properties.GatewayAddresses.Any(gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork) }))
            .GroupBy(item => item.Address)
            .Select(group => new { Address = group.Key, HasGateway = group.Any(item => item.HasGateway) })
            .ToArray();

        // A usable literal IP settles the result on its own. If it is not bound locally the method
        // returns null, with no DNS or gateway fallback.
        if (endpoint.IpAddress is not null && IsUsableLocalManagementIpv4(endpoint.IpAddress))
        {
            if (adapters.Any(item => item.Address.Equals(endpoint.IpAddress)))
            {
                detail = "使用 API 监听地址对应的本机 IPv4。";
                return endpoint.IpAddress + "/32";
            }
            detail = "API 监听 IP 未绑定在本机网卡上，因此没有自动加入。";
            return null;
        }

        // Only non-loopback host names reach DNS. The first resolved address that matches a local
        // adapter address wins.
        if (!endpoint.IsIpAddress && endpoint.Uri.IsLoopback is false)
        {
            try
            {
                var resolved = Dns.GetHostAddresses(endpoint.Uri.DnsSafeHost)
                    .FirstOrDefault(address => adapters.Any(item => item.Address.Equals(address)));
                if (resolved is not null)
                {
                    detail = "使用 API 监听域名解析到的本机 IPv4。";
                    return resolved + "/32";
                }
            }
            catch
            {
                // Fall back to the single default-gateway address below.
            }
        }

        // The fallback succeeds only when exactly one address has a gateway. For example, two
        // adapters that each have a gateway give a length of 2, so the method returns null with
        // the ambiguity detail.
        var defaultGatewayAddresses = adapters.Where(item => item.HasGateway).Select(item => item.Address).Distinct().ToArray();
        if (defaultGatewayAddresses.Length == 1)
        {
            detail = "使用唯一带默认网关的本机 IPv4。";
            return defaultGatewayAddresses[0] + "/32";
        }

        detail = defaultGatewayAddresses.Length == 0
            ? "没有找到带默认网关的本机 IPv4；请先正确配置公网/管理网卡。"
            : "检测到多个带默认网关的本机 IPv4，无法安全判断管理地址；请在 API 监听地址中填写确定的本机 IP。";
        return null;
    }

    private static bool IsUsableLocalManagementIpv4(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any))
        {
            return false;
        }
        var bytes = address.GetAddressBytes();
        return !(bytes[0] == 169 && bytes[1] == 254) && bytes[0] < 224;
    }

    /// <summary>
    /// The duplicate check ignores case, so list order is kept and the first spelling stays.
    /// </summary>
    private static void AddUniqueCidr(List<string> values, string cidr)
    {
        if (!values.Contains(cidr, StringComparer.OrdinalIgnoreCase))
        {
            values.Add(cidr);
        }
    }
    /// <summary>
    /// Acquires a certificate for the current bind URL. A loopback or localhost host is replaced by
    /// ResolvePublicCertificateIp's result, and the port is kept. The form fields are changed
    /// before the script runs, so they keep the new values even if the script fails.
    /// </summary>
    private async Task RenewAgentCertificateFromCurrentBindUrlAsync()
    {
        try
        {
            var script = @"C:\ProgramData\ZenriZa\Acme\Renew-ZenriZaIpCertificate.ps1";
            // The script is checked first, so a missing script leaves the form untouched.
            if (!File.Exists(script))
            {
                throw new FileNotFoundException("未找到 IP 证书续签脚本。", script);
            }

            var endpoint = NormalizeAccessEndpoint(bindUrl.Text, true);
            if (endpoint.Uri.IsLoopback || endpoint.Uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            {
                var publicIp = ResolvePublicCertificateIp(endpoint);
                endpoint = NormalizeAccessEndpoint($"https://{publicIp}:{endpoint.Uri.Port.ToString(CultureInfo.InvariantCulture)}", true);
            }
            bindUrl.Text = endpoint.PublicBaseUrl;
            automaticCertificate.Checked = true;
            UpdateAccessModeSummary();

            SetStatus("正在申请/续签证书：\r\n" + endpoint.PublicBaseUrl + "\r\n本步骤不会修改 Agent 配置，也不会停止或重启 Agent。", false);
            // The -AcquireOnly switch limits this run to acquiring the certificate. Activation is
            // a separate call.
            var output = await RunPowerShellAsync($"& '{QuotePowerShell(script)}' -AcquireOnly -BindUrl '{QuotePowerShell(endpoint.PublicBaseUrl)}'", 240);
            SetStatus("证书已成功申请并导入，Agent 未重启、现有业务未改变。\r\n请检查证书状态，然后点击“② 启用已申请证书”。\r\n" + output, false);
            ManagerLog.Info("证书申请/续签成功；尚未启用，Agent 未重启。" + Environment.NewLine + output);
        }
        catch (Exception error)
        {
            // Any failure triggers removal of the temporary firewall rule by display name before
            // the error is reported. Errors from the cleanup itself are swallowed inside
            // CleanupTemporaryAcmeFirewallAsync, so the original error is what gets shown.
            await CleanupTemporaryAcmeFirewallAsync();
            ReportCertificateRenewalError("按当前监听申请/续签", error);
        }
    }

    private async Task RenewAgentCertificateForSpecifiedIpAsync()
    {
        try
        {
            var publicIpText = certificateRenewIp.Text.Trim();
            if (!IPAddress.TryParse(publicIpText, out var publicIp) || publicIp.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new InvalidOperationException("请填写有效 IPv4，例如 203.0.113.10。");
            }

            var bindText = string.IsNullOrWhiteSpace(bindUrl.Text) ? StringValue("BindUrl") : bindUrl.Text.Trim();
            if (!Uri.TryCreate(bindText, UriKind.Absolute, out var currentBind) || (currentBind.Scheme != Uri.UriSchemeHttp && currentBind.Scheme != Uri.UriSchemeHttps))
            {
                throw new InvalidOperationException("当前 Agent 监听地址必须是 HTTPS 绝对地址。");
            }

            var newBindUrl = "https://" + publicIpText + ":" + currentBind.Port.ToString(CultureInfo.InvariantCulture);
            // Declining returns before any field is changed or the script is run.
            if (MessageBox.Show(this,
                    "将只为以下地址申请证书：\r\n\r\n" + newBindUrl + "\r\n\r\n本步骤不会修改 Agent 配置，也不会重启 Agent。是否继续？",
                    "确认指定 IP 申请证书", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
            {
                return;
            }

            var script = @"C:\ProgramData\ZenriZa\Acme\Renew-ZenriZaIpCertificate.ps1";
            if (!File.Exists(script))
            {
                throw new FileNotFoundException("未找到 IP 证书续签脚本。", script);
            }

            // The form is changed only after confirmation and the script existence check succeed.
            bindUrl.Text = newBindUrl;
            automaticCertificate.Checked = true;
            UpdateAccessModeSummary();
            SetStatus("正在为指定 IP 申请/续签证书：\r\n" + newBindUrl + "\r\n本步骤不会修改 Agent 配置，也不会停止或重启 Agent。", false);
            var output = await RunPowerShellAsync($"& '{QuotePowerShell(script)}' -AcquireOnly -PublicIp '{QuotePowerShell(publicIpText)}' -BindUrl '{QuotePowerShell(newBindUrl)}'", 240);
            SetStatus("指定 IP 证书已成功申请并导入，Agent 未重启、现有业务未改变。\r\n请点击“② 启用已申请证书”。\r\n" + output, false);
            ManagerLog.Info("指定 IP 证书申请成功；尚未启用，Agent 未重启。目标：" + newBindUrl + Environment.NewLine + output);
        }
        catch (Exception error)
        {
            await CleanupTemporaryAcmeFirewallAsync();
            ReportCertificateRenewalError("指定 IP 续签并更新监听", error);
        }
    }

    /// <summary>
    /// Activates the acquired certificate without contacting ACME. The safety check runs before the
    /// confirmation dialog. This path does not clean up the firewall rule on failure.
    /// </summary>
    private async Task ActivateAcquiredCertificateAsync()
    {
        try
        {
            var script = @"C:\ProgramData\ZenriZa\Acme\Renew-ZenriZaIpCertificate.ps1";
            if (!File.Exists(script))
            {
                throw new FileNotFoundException("未找到 IP 证书续签脚本。", script);
            }

            var desiredEndpoint = NormalizeAccessEndpoint(bindUrl.Text, true);
            EnsureCertificateActivationIsSafe(desiredEndpoint.PublicBaseUrl);

            if (MessageBox.Show(this,
                    "将启用已申请的证书，并把 Agent HTTPS 监听更新为：\r\n\r\n" + desiredEndpoint.PublicBaseUrl +
                    "\r\n\r\n此步骤才会重启 Agent。启动或健康检查失败时会自动恢复原配置。是否继续？",
                    "确认启用证书", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            // Allowed CIDRs are persisted after confirmation and before the script runs, so
            // cancelling writes nothing.
            PersistAllowedRemoteCidrsForCertificateActivation();
            SetStatus("正在启用已申请证书并检查 Agent；本步骤不会再次访问 ACME，也不需要开放 TCP 80。", false);
            var output = await RunPowerShellAsync($"& '{QuotePowerShell(script)}' -ActivateExisting -BindUrl '{QuotePowerShell(desiredEndpoint.PublicBaseUrl)}'", 180);
            // Reloading refreshes loadedAgent from the file the script changed.
            // EnsureCertificateRenewalApplied reads its values from there.
            LoadConfiguration();
            EnsureCertificateRenewalApplied(desiredEndpoint.PublicBaseUrl);
            SetStatus("证书已启用，Agent HTTPS 监听和健康检查均通过。\r\n" + output, false);
            ManagerLog.Info("已启用现有证书并通过 Agent 健康检查。" + Environment.NewLine + output);
        }
        catch (Exception error)
        {
            ReportCertificateRenewalError("启用已申请证书", error);
        }
    }

    private static async Task CleanupTemporaryAcmeFirewallAsync()
    {
        try
        {
            await RunPowerShellAsync("Get-NetFirewallRule -DisplayName 'PelnoNix ACME HTTP-01 Temporary Allow' -ErrorAction SilentlyContinue | Remove-NetFirewallRule -ErrorAction SilentlyContinue", 20);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reloads the configuration only when nothing is loaded yet. The thumbprint has its spaces
    /// removed and is shown in uppercase. An empty thumbprint throws, and the calling method
    /// reports it as a failure.
    /// </summary>
    private void EnsureCertificateRenewalApplied(string expectedBindUrl)
    {
        if (loadedAgent is null)
        {
            LoadConfiguration();
        }

        var actualBindUrl = NodeText(loadedAgent?["BindUrl"]);
        var thumbprint = NodeText(loadedAgent?["TlsCertificateThumbprint"]).Replace(" ", string.Empty, StringComparison.Ordinal);
        if (string.IsNullOrWhiteSpace(thumbprint))
        {
            throw new InvalidOperationException("证书脚本已返回，但配置文件里仍没有 TLS 证书指纹。请点击“查看证书状态”确认日志，或重新执行一次续签。");
        }

        certificateThumbprint.Text = thumbprint.ToUpperInvariant();
        if (!string.Equals(actualBindUrl.TrimEnd('/'), expectedBindUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
        {
            ManagerLog.Info("证书续签后监听地址与界面期望不完全一致。期望：" + expectedBindUrl + "；实际：" + actualBindUrl);
        }
    }

    /// <summary>
    /// Logs the full exception and shows the translated message with the log path. The true
    /// argument marks the status as an error.
    /// </summary>
    private void ReportCertificateRenewalError(string operation, Exception error)
    {
        ManagerLog.Error(operation, error);
        SetStatus(operation + "失败：\r\n" + TranslateCertificateRenewalError(error.Message) + "\r\n详细日志：" + ManagerLog.CurrentLogPath, true);
    }

    /// <summary>
    /// First replaces each PowerShell CLIXML block with its decoded Error stream text. The known
    /// substrings are then tested in order and the first match wins. Anything else returns the
    /// trimmed message, and an empty or null message returns the generic fallback text.
    /// </summary>
    private static string TranslateCertificateRenewalError(string rawMessage)
    {
        var message = rawMessage ?? string.Empty;
        message = Regex.Replace(message, @"#< CLIXML[\s\S]*?</Objs>", match =>
        {
            var raw = match.Value;
            // Each Error string is HTML-decoded, its CLIXML-escaped CR LF becomes a real line
            // break, and it is trimmed. Empty strings are dropped. If no Error string remains, the
            // raw block is kept.
            var errors = Regex.Matches(raw, @"<S S=""Error"">(?<v>[\s\S]*?)</S>")
                .Select(item => System.Net.WebUtility.HtmlDecode(item.Groups["v"].Value).Replace("_x000D__x000A_", "\r\n", StringComparison.Ordinal).Replace("*x000D\\_\\_x000A*", "\r\n", StringComparison.Ordinal).Trim())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .ToArray();
            return errors.Length > 0 ? string.Join("\r\n", errors) : raw;
        }, RegexOptions.IgnoreCase);
        // The order of checks matters. A message that mentions both AllowedRemoteCidrs and PFX
        // gets the source-configuration hint, and any message containing "PFX" at all gets the
        // import hint.
        if (message.Contains("AllowedRemoteCidrs", StringComparison.OrdinalIgnoreCase))
        {
            return "API 来源配置无效。\r\nHTTPS 支持来源留空；远程 HTTP 必须填写有效来源 IP/CIDR。请检查监听协议与每项地址格式。";
        }
        if (message.Contains("Import-PfxCertificate", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("PFX", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("需要其他密码", StringComparison.OrdinalIgnoreCase))
        {
            return "证书 PFX 文件无法导入，通常是旧版脚本生成的 PFX 密码不一致。\r\n处理办法：使用当前新版安装包里的续签脚本重新执行一次；新版脚本会自动强制重签并导入。";
        }

        if (message.Contains("could not reach this host on public TCP 80", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("timeout during connect", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("connection refused", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("connection timed out", StringComparison.OrdinalIgnoreCase))
        {
            return "证书机构无法从公网访问本机 TCP 80。\r\n处理办法：确认域名/IP 指向这台宿主机；确认机房上游、安全组和 Windows 防火墙允许公网 TCP 80；然后重新点击“按当前监听申请/续签”。";
        }

        if (message.Contains("Local TCP 80 may already be in use", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("address already in use", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("Only one usage of each socket address", StringComparison.OrdinalIgnoreCase))
        {
            return "本机 TCP 80 已被其他程序占用，证书校验服务无法临时监听。\r\n处理办法：临时停止占用 80 的 IIS/网站/代理服务，申请成功后再恢复。";
        }

        if (message.Contains("lego certificate operation failed", StringComparison.OrdinalIgnoreCase))
        {
            return "ACME 证书申请失败。\r\n处理办法：先点击“查看证书状态”和“打开续签日志”，重点确认公网 80 是否可访问、IP/域名是否正确、是否触发 CA 频率限制。";
        }

        // The timeout check runs after the ACME failure check, so a message that matches both gets
        // the ACME hint.
        if (message.Contains("执行超过", StringComparison.OrdinalIgnoreCase) || message.Contains("ACME_HTTP01_TIMEOUT", StringComparison.OrdinalIgnoreCase))
        {
            return "证书机构在规定时间内没有完成 HTTP-01 验证，操作已安全终止，临时 TCP 80 防火墙规则已尝试清理。\r\n处理办法：确认公网 TCP 80 能从外部访问这台服务器，并查看续签日志的最后阶段后重试。";
        }

        if (!string.IsNullOrWhiteSpace(message))
        {
            return message.Trim();
        }
        return "证书申请/续签失败，请查看 Manager 日志和续签日志。";
    }

    /// <summary>
    /// Returns the fallback when no configuration is loaded or the key is absent.
    /// </summary>
    private string StringValue(string key, string fallback = "")
    {
        return NodeText(loadedAgent?[key], fallback);
    }

    /// <summary>
    /// A missing key or a value that is not an array gives an empty string. Elements are joined one
    /// per line through NodeText, so any object element appears as JSON text.
    /// </summary>
    private string ArrayValue(string key)
    {
        if (loadedAgent?[key] is not JsonArray values)
        {
            return string.Empty;
        }
        return string.Join(Environment.NewLine, values.Select(value => NodeText(value)));
    }

    /// <summary>
    /// Each object becomes "id | switch | role | vlan", with defaults of external and 0, and items
    /// that are not objects are skipped. For example, {NetworkId:"n1",SwitchName:"sw"} gives "n1 |
    /// sw | external | 0".
    /// </summary>
    private string ReadNetworks()
    {
        if (loadedAgent?["Networks"] is not JsonArray networks)
        {
            return string.Empty;
        }
        return string.Join(Environment.NewLine, networks.OfType<JsonObject>().Select(item => string.Join(" | ", [
            NodeText(item["NetworkId"]),
            NodeText(item["SwitchName"]),
            NodeText(item["NetworkRole"], "external"),
            NodeText(item["VlanId"], "0")
        ])));
    }

    /// <summary>
    /// Same line format as ReadNetworks: five path fields per profile, with empty text for any
    /// missing field.
    /// </summary>
    private string ReadStorageProfiles()
    {
        if (loadedAgent?["StorageProfiles"] is not JsonArray profiles)
        {
            return string.Empty;
        }
        return string.Join(Environment.NewLine, profiles.OfType<JsonObject>().Select(item => string.Join(" | ", [
            NodeText(item["StorageProfileId"]),
            NodeText(item["InstanceRoot"]),
            NodeText(item["ImageRoot"]),
            NodeText(item["SystemVhdRoot"]),
            NodeText(item["DataVhdRoot"])
        ])));
    }

    /// <summary>
    /// One line per template, made of the image code, path and hash, joined by " | ".
    /// </summary>
    private string ReadTemplates()
    {
        if (loadedAgent?["Templates"] is not JsonArray templates)
        {
            return string.Empty;
        }
        return string.Join(Environment.NewLine, templates.OfType<JsonObject>().Select(item => string.Join(" | ", [
            NodeText(item["ImageCode"]),
            NodeText(item["Path"]),
            NodeText(item["Sha256"])
        ])));
    }

    /// <summary>
    /// Tries string, int, long, double and bool in that order, formatting numbers with the
    /// invariant culture. For example, 3.5 gives "3.5" and true gives "true". Objects, arrays and
    /// any value none of these reads fall back to JSON text.
    /// </summary>
    private static string NodeText(JsonNode? node, string fallback = "")
    {
        if (node is null)
        {
            return fallback;
        }
        if (node is JsonValue value)
        {
            if (value.TryGetValue<string>(out var text))
            {
                return text ?? fallback;
            }
            if (value.TryGetValue<int>(out var intValue))
            {
                return intValue.ToString(CultureInfo.InvariantCulture);
            }
            if (value.TryGetValue<long>(out var longValue))
            {
                return longValue.ToString(CultureInfo.InvariantCulture);
            }
            if (value.TryGetValue<double>(out var doubleValue))
            {
                return doubleValue.ToString(CultureInfo.InvariantCulture);
            }
            if (value.TryGetValue<bool>(out var boolValue))
            {
                return boolValue ? "true" : "false";
            }
        }
        return node.ToJsonString();
    }

    /// <summary>
    /// Accepts a JSON bool or a string that bool.TryParse reads, such as "True", ignoring case.
    /// Numbers and other values return the fallback.
    /// </summary>
    private static bool NodeBool(JsonNode? node, bool fallback = false)
    {
        if (node is null)
        {
            return fallback;
        }
        if (node is JsonValue value)
        {
            if (value.TryGetValue<bool>(out var boolValue))
            {
                return boolValue;
            }
            if (value.TryGetValue<string>(out var text) && bool.TryParse(text, out var parsed))
            {
                return parsed;
            }
        }
        return fallback;
    }
    /// <summary>
    /// If the typed path does not exist, discovery runs. A discovered path that exists replaces the
    /// form text and is logged. Otherwise the method throws with the typed path.
    /// </summary>
    private string RequireConfigPath()
    {
        var path = configPath.Text.Trim();
        if (!File.Exists(path))
        {
            var discovered = DiscoverAgentConfigPath();
            if (File.Exists(discovered))
            {
                configPath.Text = discovered;
                ManagerLog.Info("已自动从 Agent Windows 服务识别配置文件：" + discovered);
                return discovered;
            }

            throw new FileNotFoundException(
                "未找到 Agent 配置文件。Manager 已检查默认安装目录、环境变量和 ZenriZaHyperVAgent Windows 服务路径。请先完成节点安装；正常安装后应存在 D:\\ZenriZa-HyperV-Agent\\appsettings.Production.json。",
                path);
        }
        return path;
    }

    /// <summary>
    /// Collects candidates in priority order: the environment variable, the form text, the default
    /// directory, the service's directory, then directories of running processes. Duplicates are
    /// removed by full path, ignoring case. The first existing file wins, and otherwise the default
    /// path is returned unchecked, which RequireConfigPath then rechecks.
    /// </summary>
    private string DiscoverAgentConfigPath()
    {
        var candidates = new List<string>();
        void AddCandidate(string? pathOrDirectory)
        {
            if (string.IsNullOrWhiteSpace(pathOrDirectory))
            {
                return;
            }

            // Strips surrounding quotes and expands %VAR% references. A value that does not end in
            // .json is treated as a directory, so "D:\Agent" becomes
            // "D:\Agent\appsettings.Production.json".
            var value = Environment.ExpandEnvironmentVariables(pathOrDirectory.Trim().Trim('"'));
            var file = value.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                ? value
                : Path.Combine(value, "appsettings.Production.json");
            var normalized = Path.GetFullPath(file);
            if (!candidates.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            {
                candidates.Add(normalized);
            }
        }

        AddCandidate(Environment.GetEnvironmentVariable("ZENRIZA_AGENT_CONFIG"));
        AddCandidate(configPath.Text);
        AddCandidate(@"D:\ZenriZa-HyperV-Agent");

        try
        {
            // Reads the service's ImagePath. A missing key or value converts to an empty string,
            // which ExtractExecutablePath turns into null.
            var imagePath = Convert.ToString(Microsoft.Win32.Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\ZenriZaHyperVAgent",
                "ImagePath",
                null), CultureInfo.InvariantCulture);
            var executable = ExtractExecutablePath(imagePath);
            if (!string.IsNullOrWhiteSpace(executable))
            {
                AddCandidate(Path.GetDirectoryName(executable));
            }
        }
        catch (Exception error)
        {
            ManagerLog.Info("读取 Agent Windows 服务路径失败，将继续检查其他位置：" + error.Message);
        }

        // Last-resort detection for custom/unregistered builds.
        try
        {
            // Each process object is disposed. Failure to read one process's MainModule skips only
            // that process.
            foreach (var process in Process.GetProcessesByName("ZenriZa-HyperV-Agent"))
            {
                using (process)
                {
                    try
                    {
                        AddCandidate(Path.GetDirectoryName(process.MainModule?.FileName));
                    }
                    catch
                    {
                        // Process-level access can be denied for unrelated sessions; the other candidates still apply.
                    }
                }
            }
        }
        catch
        {
        }

        return candidates.FirstOrDefault(File.Exists)
            ?? @"D:\ZenriZa-HyperV-Agent\appsettings.Production.json";
    }

    /// <summary>
    /// For a quoted value, returns the text between the quotes, or null if it is empty or the
    /// closing quote is missing. For an unquoted value, cuts after the first ".exe" to drop the
    /// arguments, so C:\Svc\agent.exe --run gives C:\Svc\agent.exe. A value without ".exe" is
    /// returned whole.
    /// </summary>
    private static string ExtractExecutablePath(string imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return null;
        }

        var value = Environment.ExpandEnvironmentVariables(imagePath.Trim());
        if (value.StartsWith('"'))
        {
            var closingQuote = value.IndexOf('"', 1);
            return closingQuote > 1 ? value[1..closingQuote] : null;
        }

        var exeIndex = value.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exeIndex >= 0 ? value[..(exeIndex + 4)].Trim() : value;
    }
    /// <summary>
    /// Uses the config's BindUrl and falls back to the form text. When a configuration is loaded,
    /// the value is passed through CertificateEndpointPolicy.PublicUrl. An empty value or one that
    /// is not an absolute URI throws, and a trailing slash is trimmed before parsing.
    /// </summary>
    private Uri GetAgentBaseUri()
    {
        if (loadedAgent is null)
        {
            LoadConfiguration();
        }

        var value = NodeText(loadedAgent?["BindUrl"], bindUrl.Text).Trim();
        if (loadedAgent is not null)
        {
            value = CertificateEndpointPolicy.PublicUrl(loadedAgent, value);
        }
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException("Agent API 监听地址为空，请先加载配置。");
        }
        if (!Uri.TryCreate(value.TrimEnd('/'), UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException("Agent API 监听地址无效：" + value);
        }
        return uri;
    }
}
