/*
 * Loads the agent's JSON configuration file into the form's controls, validates and rebuilds it
 * from those controls, and writes it back with a backup. It also fills the license section and
 * lists Hyper-V switches and host adapters through PowerShell. LoadConfiguration fills the shared
 * loadedRoot and loadedAgent fields. BuildUpdatedRoot works on a deep copy of loadedRoot, so a
 * validation error leaves the loaded state unchanged. ValidateOnly and SaveConfigurationAsync both
 * call BuildUpdatedRoot. Only a successful save, or a network-only save, replaces loadedRoot and
 * loadedAgent.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using PelnoNix.Security;

namespace ZenriZa.HyperV.Agent.Manager;

internal sealed partial class ManagerForm : Form
{
    /// <summary>
    /// Reads the file from RequireConfigPath and copies each Agent setting into its control, using
    /// the given fallback when a key is absent. Any failure, including a malformed file, goes to
    /// ReportError instead of propagating.
    /// </summary>
    private void LoadConfiguration()
    {
        try
        {
            var path = RequireConfigPath();
            // The root must be a JSON object. A literal null in the file is rejected here, and a
            // top-level array makes AsObject throw.
            loadedRoot = JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8))?.AsObject() ?? throw new InvalidDataException("配置文件不是 JSON 对象。");
            loadedAgent = loadedRoot["Agent"]?.AsObject() ?? throw new InvalidDataException("配置文件缺少 Agent 节。");
            bindUrl.Text = StringValue("BindUrl", string.Empty);
            certificateThumbprint.Text = StringValue("TlsCertificateThumbprint", string.Empty);
            automaticCertificate.Checked = NodeBool(loadedAgent["CertificateAutoRenewalEnabled"], false);
            UpdateAccessModeSummary();
            apiKeyId.Text = StringValue("ApiKeyId", string.Empty);
            // The stored secret is never shown again. A blank box at save time means the existing
            // protected secret is kept.
            apiSecret.Text = string.Empty;
            allowedCidrs.Text = ArrayValue("AllowedRemoteCidrs");
            platformManagementCidrs.Text = ArrayValue("PlatformManagementCidrs");
            var managerSettings = loadedRoot["ManagerSettings"] as JsonObject;
            // A missing ManagerSettings section or key counts as true, so new configurations
            // auto-include the local management IP.
            autoIncludeLocalManagementIp.Checked = NodeBool(managerSettings?["AutoIncludeLocalManagementIp"], true);
            UpdateLocalManagementIpSummary();
            // Origins are shown one per line. A missing or non-array AllowedOrigins node shows an
            // empty box.
            consoleAllowedOrigins.Text = loadedAgent["Console"]?["AllowedOrigins"] is JsonArray origins ? string.Join(Environment.NewLine, origins.Select(value => NodeText(value, string.Empty))) : string.Empty;
            // These fallbacks are only display defaults. ParseRange checks them against their
            // limits when the configuration is built.
            maxAttempts.Text = StringValue("MaxAttempts", "3");
            maxVmNics.Text = StringValue("MaxVmNics", "4");
            maxDataDisks.Text = StringValue("MaxDataDisks", "8");
            networkMappings.Text = ReadNetworks();
            UpdateNetworkMappingSummary();
            storageProfiles.Text = ReadStorageProfiles();
            UpdateStoragePlanSummary();
            templates.Text = ReadTemplates();
            LoadLicenseFields();
            var secretProtected = !string.IsNullOrWhiteSpace(StringValue("ApiSecretProtected", string.Empty));
            // A plaintext ApiSecret counts as legacy only when it is non-blank and differs from
            // the installer placeholder "GENERATE_DURING_INSTALL".
            var legacySecret = !string.IsNullOrWhiteSpace(StringValue("ApiSecret", string.Empty)) && !StringValue("ApiSecret", string.Empty).Equals("GENERATE_DURING_INSTALL", StringComparison.Ordinal);
            // Protected takes precedence: a file with both ApiSecretProtected and a legacy
            // ApiSecret shows the protected status.
            secretStatus.Text = secretProtected ? "已使用本机 DPAPI 保护；留空即可保留。" : legacySecret ? "检测到旧明文 Secret：请在保存前输入当前或新的 Secret 以迁移。" : "尚未配置 Secret：保存前必须输入新的 Secret。";
            UpdateSecretStatusAppearance(secretProtected, legacySecret);
            SetStatus("已加载配置：" + path);
            ManagerLog.Info("已加载配置文件：" + path);
        }
        catch (Exception exception) { ReportError("加载配置", exception); }
    }

    /// <summary>
    /// Only the key, server URL, refresh interval and grace period come from the file. The enabled
    /// box, the mode and every "require" box are forced on regardless of stored values.
    /// </summary>
    private void LoadLicenseFields()
    {
        var license = loadedAgent?["License"] as JsonObject;
        // Adding the mode items only when the list is empty stops repeated loads from adding
        // duplicate entries.
        if (licenseMode.Items.Count == 0)
        {
            licenseMode.Items.Add("observe");
            licenseMode.Items.Add("enforce");
        }

        licenseEnabled.Checked = true;
        licenseMode.SelectedItem = "enforce";
        licenseKey.Text = NodeText(license?["LicenseKey"], string.Empty);
        licenseServerUrl.Text = NodeText(license?["ServerUrl"], DefaultLicenseServerUrl);
        // The stored value is bounded to 5–1440 minutes, with the default passed as the fallback.
        // The grace period below uses 0–720 hours.
        licenseRefreshMinutes.Value = ClampDecimal(NodeText(license?["RefreshIntervalMinutes"], DefaultLicenseRefreshIntervalMinutes.ToString(CultureInfo.InvariantCulture)), 5, 1440, DefaultLicenseRefreshIntervalMinutes);
        licenseGraceHours.Value = ClampDecimal(NodeText(license?["GracePeriodHours"], DefaultLicenseGracePeriodHours.ToString(CultureInfo.InvariantCulture)), 0, 720, DefaultLicenseGracePeriodHours);
        licenseRequireProvision.Checked = true;
        licenseRequireConsole.Checked = true;
        licenseRequireBandwidth.Checked = true;
        licenseRequireSecurityGroups.Checked = true;
        licenseRequireLiveMigration.Checked = true;
        EnsureLicensePolicyDefaults();
        UpdateLicenseEnforcementControls();
        UpdateLicenseSummary();
    }

    /// <summary>
    /// Runs the full build and validation without writing. BuildUpdatedRoot may still rewrite text
    /// boxes, such as the normalized bind URL, the merged CIDRs and added origins, and may trigger
    /// a load if nothing is loaded yet.
    /// </summary>
    private void ValidateOnly()
    {
        try { BuildUpdatedRoot(); SetStatus("配置结构与安全规则验证通过；尚未写入文件。"); ManagerLog.Info("配置验证通过，未写入文件。"); }
        catch (Exception exception) { ReportError("验证配置", exception); }
    }

    /// <summary>
    /// The order matters. First the configuration is built and validated, then remote HTTP is
    /// confirmed, then the file is written with a backup. Only then is the result adopted as loaded
    /// state. Any throw before the write leaves the file untouched.
    /// </summary>
    private async Task SaveConfigurationAsync()
    {
        try
        {
            var path = RequireConfigPath();
            var updated = BuildUpdatedRoot();
            // Declining the prompt throws OperationCanceledException, which the outer catch
            // reports, so nothing is written.
            WarnIfRemoteHttp(updated);
            var backup = CredentialFiles.SaveWithBackup(path, updated.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), "configuration", string.Empty);
            // Adopting the saved tree means the next build starts from what is now on disk.
            loadedRoot = updated;
            loadedAgent = updated["Agent"]!.AsObject();
            apiSecret.Text = string.Empty;
            // After a successful build the file always holds ApiSecretProtected: either a new
            // secret was protected or an existing one was required.
            secretStatus.Text = "已使用本机 DPAPI 保护；留空即可保留。";
            UpdateSecretStatusAppearance(true, false);
            // The firewall sync has its own try, so a firewall failure is reported as partial
            // success and does not hide that the file was saved.
            try
            {
                SetStatus("配置已写入，正在同步 Windows 防火墙，请稍候……");
                var firewallState = await ApplyAgentApiFirewallRulesFromCurrentFieldsAsync();
                SetStatus("已保存配置并自动同步 Windows 防火墙。备份：" + backup + "。请重启 Agent 使配置生效。\r\n" + firewallState);
                ManagerLog.Info("已保存配置文件、创建备份并自动同步防火墙：" + backup + Environment.NewLine + firewallState);
            }
            catch (Exception firewallException)
            {
                ManagerLog.Error("保存配置后自动同步防火墙失败", firewallException);
                SetStatus("已保存配置。备份：" + backup + "。但自动同步 Windows 防火墙失败：" + firewallException.Message + "\r\n请检查管理员权限或手动执行“应用防火墙”。详细日志：" + ManagerLog.CurrentLogPath, true);
            }
        }
        catch (Exception exception) { ReportError("保存配置", exception); }
    }

    /// <summary>
    /// Returns silently when the URL does not parse, is loopback or localhost, or is not http. Only
    /// a remote plain-HTTP listener prompts.
    /// </summary>
    private void WarnIfRemoteHttp(JsonObject root)
    {
        var bindUrl = NodeText(root["Agent"]?["BindUrl"], string.Empty);
        if (!Uri.TryCreate(bindUrl, UriKind.Absolute, out var uri) || uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || uri.Scheme != Uri.UriSchemeHttp) return;
        if (MessageBox.Show(this, "当前 API 监听地址使用 HTTP 兼容模式：\r\n\r\n" + bindUrl + "\r\n\r\n无需安装证书，现有来源 IP/CIDR、HMAC/API Key、授权及控制台安全校验不会取消。HTTP 传输本身不加密，是否继续保存？", "确认使用 HTTP 兼容模式", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            throw new OperationCanceledException("用户取消保存 HTTP 监听配置。");
        }
    }

    private static AccessEndpoint NormalizeAccessEndpoint(string rawValue, bool forceHttps)
    {
        var value = (rawValue ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("API 监听地址不能为空。");
        // Input without a scheme is treated as HTTPS.
        if (!value.Contains("://", StringComparison.Ordinal)) value = "https://" + value;
        if (forceHttps && value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) value = "https://" + value["http://".Length..];
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) throw new InvalidOperationException("API 监听地址无效。");
        if (uri.Scheme is not ("http" or "https")) throw new InvalidOperationException("监听地址只能使用 HTTP 或 HTTPS。");
        if (string.IsNullOrWhiteSpace(uri.Host)) throw new InvalidOperationException("API 监听地址必须包含 IP 或域名。");

        var normalizedUri = new UriBuilder(uri);
        if (uri.IsDefaultPort) normalizedUri.Port = 8787;
        // Path, query and fragment are dropped, so only scheme, host and port remain.
        normalizedUri.Path = string.Empty;
        normalizedUri.Query = string.Empty;
        normalizedUri.Fragment = string.Empty;
        var cleanUri = normalizedUri.Uri;
        var isIpAddress = IPAddress.TryParse(cleanUri.Host, out var ipAddress);

        return new AccessEndpoint
        {
            Uri = cleanUri,
            PublicBaseUrl = cleanUri.GetLeftPart(UriPartial.Authority).TrimEnd('/'),
            IsIpAddress = isIpAddress,
            IpAddress = ipAddress
        };
    }

    /// <summary>
    /// Creates Console when it is absent or not an object. PublicBaseUrl is always rewritten.
    /// MediaBindAddress is only overwritten when a non-blank address is resolved.
    /// </summary>
    private static void SyncConsoleNetworkSettings(JsonObject agent, AccessEndpoint endpoint)
    {
        if (agent["Console"] is not JsonObject console)
        {
            console = new JsonObject();
            agent["Console"] = console;
        }

        console["PublicBaseUrl"] = CertificateEndpointPolicy.PublicUrl(agent, endpoint.PublicBaseUrl);
        var mediaBindAddress = ResolveMediaBindAddress(endpoint, NodeText(console["MediaBindAddress"], string.Empty));
        if (!string.IsNullOrWhiteSpace(mediaBindAddress)) console["MediaBindAddress"] = mediaBindAddress;
    }

    /// <summary>
    /// An IPv4 literal is used as is. Otherwise the first IPv4 address from DNS is used. An IPv6
    /// literal or host yields no IPv4 address, so the existing value is kept.
    /// </summary>
    private static string ResolveMediaBindAddress(AccessEndpoint endpoint, string existing)
    {
        if (endpoint.IpAddress is { AddressFamily: System.Net.Sockets.AddressFamily.InterNetwork })
        {
            return endpoint.IpAddress.ToString();
        }

        try
        {
            var resolved = System.Net.Dns.GetHostAddresses(endpoint.Uri.DnsSafeHost)
                .FirstOrDefault(address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            if (resolved is not null) return resolved.ToString();
        }
        catch
        {
        }

        return existing;
    }

    /// <summary>
    /// Re-reads the file from disk instead of using loadedRoot, so only Networks changes and every
    /// other on-disk value is kept, even unsaved form edits are ignored. The written tree then
    /// becomes the loaded state.
    /// </summary>
    private void SaveNetworkMappingsOnly(string value)
    {
        var networks = ParseNetworks(value);
        if (networks.Count == 0) throw new InvalidOperationException("至少需要一条网络映射。");
        var path = RequireConfigPath();
        var source = JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8))?.AsObject() ?? throw new InvalidDataException("配置文件不是 JSON 对象。");
        var agent = source["Agent"]?.AsObject() ?? throw new InvalidDataException("配置文件缺少 Agent 节。");
        agent["Networks"] = ToJsonArray(networks);
        var backup = CredentialFiles.SaveWithBackup(path, source.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), "network", string.Empty);
        loadedRoot = source;
        loadedAgent = agent;
        ManagerLog.Info("已仅更新 Agent 网络映射并创建备份：" + backup);
    }

    /// <summary>
    /// Returns the complete updated root or throws on the first invalid field. It also writes
    /// normalized values back into the controls.
    /// </summary>
    private JsonObject BuildUpdatedRoot()
    {
        // One load is attempted if nothing is loaded yet. The second check catches a load that
        // failed, because LoadConfiguration reports its errors instead of throwing.
        if (loadedRoot is null || loadedAgent is null) LoadConfiguration();
        if (loadedRoot is null || loadedAgent is null) throw new InvalidOperationException("请先成功加载配置。");
        // The serialize-and-parse round trip makes a deep copy, so changes below never touch
        // loadedRoot until a save adopts them.
        var root = JsonNode.Parse(loadedRoot.ToJsonString())!.AsObject();
        var agent = root["Agent"]!.AsObject();
        var normalizedEndpoint = NormalizeAccessEndpoint(bindUrl.Text.Trim(), automaticCertificate.Checked);
        var uri = normalizedEndpoint.Uri;
        bindUrl.Text = normalizedEndpoint.PublicBaseUrl;
        UpdateAccessModeSummary();
        if (uri.Scheme is not ("http" or "https")) throw new InvalidOperationException("监听地址只能使用 HTTP 或 HTTPS。");
        // Any host other than loopback or localhost counts as remote. This decides whether a
        // default console origin is added below.
        var isRemoteListener = !uri.IsLoopback && !uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
        var allowed = Lines(allowedCidrs.Text);
        var platformCidrs = Lines(platformManagementCidrs.Text);
        var managerSettings = root["ManagerSettings"] as JsonObject ?? new JsonObject();
        root["ManagerSettings"] = managerSettings;
        managerSettings["AutoIncludeLocalManagementIp"] = autoIncludeLocalManagementIp.Checked;
        // The detected local management CIDR goes into both source lists and is recorded in
        // ManagerSettings. The text boxes are refreshed so the user sees the merged lists.
        var localManagementCidr = autoIncludeLocalManagementIp.Checked ? ResolveLocalManagementCidr(normalizedEndpoint, out _) : null;
        if (!string.IsNullOrWhiteSpace(localManagementCidr))
        {
            ApiSourcePolicy.MergeLocalManagementSource(allowed, localManagementCidr);
            AddUniqueCidr(platformCidrs, localManagementCidr);
            managerSettings["LastDetectedLocalManagementCidr"] = localManagementCidr;
            allowedCidrs.Text = string.Join(Environment.NewLine, allowed);
            platformManagementCidrs.Text = string.Join(Environment.NewLine, platformCidrs);
        }
        // Validation runs after the merge so the added CIDR is checked too. The 32-entry limit
        // also counts it.
        foreach (var cidr in allowed) ValidateCidr(cidr);
        if (platformCidrs.Count > 32) throw new InvalidOperationException("Linux 平台管理 SSH 来源最多允许 32 项。");
        foreach (var cidr in platformCidrs) ValidateCidr(cidr);
        var consoleOrigins = ParseConsoleAllowedOrigins(consoleAllowedOrigins.Text);
        // A remote listener with the console enabled and no origins gets its own base URL as the
        // only origin.
        if (isRemoteListener && consoleOrigins.Count == 0 && NodeBool(agent["Console"]?["Enabled"], false))
        {
            consoleOrigins.Add(normalizedEndpoint.PublicBaseUrl);
            consoleAllowedOrigins.Text = normalizedEndpoint.PublicBaseUrl;
        }
        // HTTPS cannot be saved without a thumbprint. The message points the user to certificate
        // issuance, which does not need HTTPS to be saved first.
        if (uri.Scheme == Uri.UriSchemeHttps && string.IsNullOrWhiteSpace(certificateThumbprint.Text))
        {
            throw new InvalidOperationException("当前选择 HTTPS 监听，但还没有 TLS 证书指纹。请直接点击“按当前监听申请/续签”，Manager 会读取当前界面的监听地址，自动临时放行 80，申请证书并写入指纹；不需要先保存 HTTPS。");
        }
        if (automaticCertificate.Checked && uri.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("启用自动证书时，监听地址必须使用 HTTPS。");
        ApiSourcePolicy.Validate(uri, allowed);
        apiKeyId.Text = apiKeyId.Text.Trim();
        if (string.IsNullOrWhiteSpace(apiKeyId.Text)) throw new InvalidOperationException("API Key ID 不能为空。");
        var newSecret = apiSecret.Text.Trim();
        apiSecret.Text = newSecret;
        var existingSecret = NodeText(agent["ApiSecretProtected"], string.Empty);
        // A new secret must be at least 32 characters. It is stored as base64 DPAPI output in
        // LocalMachine scope, and the plaintext field is blanked. A blank box keeps the existing
        // protected value. A legacy plaintext ApiSecret alone does not count as existing.
        if (!string.IsNullOrWhiteSpace(newSecret))
        {
            if (newSecret.Length < 32) throw new InvalidOperationException("API Secret 至少需要 32 个字符。");
            agent["ApiSecretProtected"] = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(newSecret), null, DataProtectionScope.LocalMachine));
            agent["ApiSecret"] = string.Empty;
        }
        else if (string.IsNullOrWhiteSpace(existingSecret))
        {
            throw new InvalidOperationException("请输入当前或新的 API Secret，以便使用本机 DPAPI 保护保存。");
        }

        // Allowed ranges: 1–5 attempts, 1–4 NICs and 0–16 data disks per VM.
        var attempts = ParseRange(maxAttempts.Text, "最大执行重试", 1, 5);
        var nics = ParseRange(maxVmNics.Text, "单 VM 最大网卡", 1, 4);
        var disks = ParseRange(maxDataDisks.Text, "单 VM 最大数据盘", 0, 16);
        var networks = ParseNetworks(networkMappings.Text);
        if (networks.Count == 0) throw new InvalidOperationException("至少需要一条网络映射。");
        var profiles = ParseStorageProfiles(storageProfiles.Text);
        var existingTemplates = agent["Templates"] as JsonArray;
        // The existing templates are passed in so ParseTemplates can work from what is already
        // stored.
        var updatedTemplates = ParseTemplates(templates.Text, existingTemplates);
        // Either storage profiles or legacy template mappings are enough, but not neither.
        if (profiles.Count == 0 && updatedTemplates.Count == 0) throw new InvalidOperationException("至少需要一个存储方案或旧版模板映射。");
        agent["BindUrl"] = normalizedEndpoint.PublicBaseUrl;
        // Spaces are stripped and letters uppercased, so "ab cd 12" becomes "ABCD12". An HTTP
        // listener stores an empty thumbprint.
        agent["TlsCertificateThumbprint"] = uri.Scheme == Uri.UriSchemeHttps ? certificateThumbprint.Text.Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant() : string.Empty;
        agent["CertificateAutoRenewalEnabled"] = automaticCertificate.Checked;
        SyncConsoleNetworkSettings(agent, normalizedEndpoint);
        // When a certificate public URL is configured, its endpoint is added as a console origin
        // unless an entry differing only in case is already there.
        if (!string.IsNullOrWhiteSpace(NodeText(agent["CertificatePublicUrl"], string.Empty)))
        {
            var certificateEndpoint = CertificateEndpointPolicy.PublicUrl(agent, normalizedEndpoint.PublicBaseUrl);
            if (!consoleOrigins.Contains(certificateEndpoint, StringComparer.OrdinalIgnoreCase)) consoleOrigins.Add(certificateEndpoint);
        }
        // Console exists here because SyncConsoleNetworkSettings created it when it was missing.
        agent["Console"]!.AsObject()["AllowedOrigins"] = ToJsonArray(consoleOrigins);
        agent["ApiKeyId"] = apiKeyId.Text.Trim();
        agent["MaxAttempts"] = attempts;
        agent["MaxVmNics"] = nics;
        agent["MaxDataDisks"] = disks;
        agent["AllowedRemoteCidrs"] = ToJsonArray(allowed);
        agent["PlatformManagementCidrs"] = ToJsonArray(platformCidrs);
        agent["License"] = BuildLicenseJson();
        agent["Networks"] = ToJsonArray(networks);
        agent["StorageProfiles"] = ToJsonArray(profiles);
        agent["Templates"] = ToJsonArray(updatedTemplates);
        return root;
    }

    private static List<string> ParseConsoleAllowedOrigins(string value)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in Lines(value))
        {
            if (!Uri.TryCreate(item, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || string.IsNullOrWhiteSpace(uri.Host)) throw new InvalidOperationException("控制台允许来源无效：" + item + "。请填写类似 https://panel.example 的完整 Origin。");
            if (!string.IsNullOrEmpty(uri.UserInfo) || uri.AbsolutePath != "/" || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) throw new InvalidOperationException("控制台允许来源不能包含账号、路径、查询参数或片段：" + item);
            var normalized = uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
            if (seen.Add(normalized)) result.Add(normalized);
        }
        // The 64-entry limit is checked after duplicates are removed.
        if (result.Count > 64) throw new InvalidOperationException("控制台允许来源最多允许 64 项。");
        return result;
    }

    /// <summary>
    /// The license section depends only on whether a key is entered. The mode, enabled and require
    /// controls are not read. A blank key gives a disabled observe section with every requirement
    /// off. Any key gives enforce with every requirement on.
    /// </summary>
    private JsonObject BuildLicenseJson()
    {
        EnsureLicensePolicyDefaults();
        // A blank server URL falls back to the default. Any URL that is not absolute HTTPS is
        // rejected.
        if (!Uri.TryCreate(string.IsNullOrWhiteSpace(licenseServerUrl.Text) ? DefaultLicenseServerUrl : licenseServerUrl.Text.Trim(), UriKind.Absolute, out var serverUrl) || serverUrl.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("授权服务器地址配置无效，请检查本机配置文件。");

        var key = licenseKey.Text.Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            return new JsonObject
            {
                ["Enabled"] = false,
                ["Mode"] = "observe",
                ["LicenseKey"] = string.Empty,
                ["ServerUrl"] = serverUrl.ToString().TrimEnd('/'),
                ["RefreshIntervalMinutes"] = (int)licenseRefreshMinutes.Value,
                ["StartupJitterSeconds"] = 10,
                ["HttpTimeoutSeconds"] = 10,
                ["GracePeriodHours"] = (int)licenseGraceHours.Value,
                ["CacheFileName"] = "license-cache.dat",
                ["RequireValidLicenseForProvision"] = false,
                ["RequireValidLicenseForConsole"] = false,
                ["RequireValidLicenseForBandwidth"] = false,
                ["RequireValidLicenseForSecurityGroups"] = false,
                ["RequireValidLicenseForLiveMigration"] = false
            };
        }
        // Jitter, timeout and cache file name are fixed values, the same in both branches. The
        // trailing slash that Uri adds to a bare host is trimmed from the server URL.
        return new JsonObject
        {
            ["Enabled"] = true,
            ["Mode"] = "enforce",
            ["LicenseKey"] = key,
            ["ServerUrl"] = serverUrl.ToString().TrimEnd('/'),
            ["RefreshIntervalMinutes"] = (int)licenseRefreshMinutes.Value,
            ["StartupJitterSeconds"] = 10,
            ["HttpTimeoutSeconds"] = 10,
            ["GracePeriodHours"] = (int)licenseGraceHours.Value,
            ["CacheFileName"] = "license-cache.dat",
            ["RequireValidLicenseForProvision"] = true,
            ["RequireValidLicenseForConsole"] = true,
            ["RequireValidLicenseForBandwidth"] = true,
            ["RequireValidLicenseForSecurityGroups"] = true,
            ["RequireValidLicenseForLiveMigration"] = true
        };
    }

    /// <summary>
    /// Lists Hyper-V switches with their type and bound adapter as a formatted table in the status
    /// area.
    /// </summary>
    private async Task DiscoverSwitchesAsync()
    {
        try { SetStatus("Hyper-V 交换机：\r\n" + await RunPowerShellAsync("Get-VMSwitch | Select-Object Name,SwitchType,NetAdapterInterfaceDescription | Format-Table -AutoSize | Out-String")); ManagerLog.Info("已成功枚举 Hyper-V 交换机。"); }
        catch (Exception exception) { ReportError("检查 Hyper-V 交换机", exception); }
    }

    /// <summary>
    /// Shows physical host adapters first, then the same switch table, so switches can be matched
    /// to adapters.
    /// </summary>
    private async Task InspectVirtualSwitchesAsync()
    {
        try { SetStatus("宿主机物理网卡与 Hyper-V 交换机：\r\n" + await RunPowerShellAsync("Get-NetAdapter -Physical | Select-Object Name,Status,MacAddress,InterfaceDescription | Format-Table -AutoSize | Out-String; Get-VMSwitch | Select-Object Name,SwitchType,NetAdapterInterfaceDescription | Format-Table -AutoSize | Out-String")); ManagerLog.Info("已检查 Hyper-V 网络配置。"); }
        catch (Exception exception) { ReportError("检查 Hyper-V 网络配置", exception); }
    }
}
