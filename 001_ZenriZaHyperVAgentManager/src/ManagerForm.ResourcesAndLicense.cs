/*
 * Builds the storage/template card and the license card, and keeps their summary boxes in step
 * with what the user types. Storage and template text is parsed again on each edit with the same
 * parsers used for saving, so a format error shows up in the summary before it can block a save.
 * On the license card, EnsureLicensePolicyDefaults sets the controls,
 * UpdateLicenseEnforcementControls enables them by protection and mode, and UpdateLicenseSummary
 * reports the policy that saving will write.
 */
using System.Text.Json.Nodes;

namespace ZenriZa.HyperV.Agent.Manager;

internal sealed partial class ManagerForm
{
    /// <summary>
    /// Each read builds a new array over the same five check boxes. Their order sets both the
    /// layout order and the order of features in the license summary.
    /// </summary>
    private CheckBox[] LicenseRequireBoxes =>
    [
        licenseRequireProvision,
        licenseRequireConsole,
        licenseRequireBandwidth,
        licenseRequireSecurityGroups,
        licenseRequireLiveMigration
    ];

    private Control BuildResourceCard()
    {
        var body = NewCardBody();
        storageProfiles.PlaceholderText = "每行一条：StorageProfileId | 实例目录 | 镜像目录 | 系统盘目录 | 数据盘目录";
        storageProfiles.ScrollBars = ScrollBars.Both;
        storageProfiles.WordWrap = false;
        templates.PlaceholderText = "每行一条：ImageCode | 模板 VHDX 路径 | SHA256（可选）";
        templates.ScrollBars = ScrollBars.Both;
        templates.WordWrap = false;
        storagePlanSummary.ScrollBars = ScrollBars.Both;
        storagePlanSummary.WordWrap = false;
        templateScanDisplay.ScrollBars = ScrollBars.Both;
        templateScanDisplay.WordWrap = false;
        templateScanDisplay.Text = "模板由 Agent 按存储方案的镜像目录发现；此处只保存旧版模板映射，不会在本机扫描文件。";
        // The summary follows every edit, as the network mapping summary does.
        storageProfiles.TextChanged += (_, _) => UpdateStoragePlanSummary();
        // Both boxes feed one summary, so a change to either one rebuilds the whole text.
        templates.TextChanged += (_, _) => UpdateStoragePlanSummary();

        AddField(body, "存储方案", "每行一个方案：StorageProfileId | 实例目录 | 镜像目录 | 系统盘目录 | 数据盘目录。业务系统只提交方案编号，目录保留在本机配置中。", storageProfiles, 116);
        AddField(body, "存储方案摘要", "根据上方内容自动生成；格式错误会在验证或保存配置时被拦截。", storagePlanSummary, 96);
        AddField(body, "旧版模板映射", "每行一个模板：ImageCode | 模板 VHDX 路径 | SHA256。已有模板的其他设置在保存时保留。", templates, 116);
        AddField(body, "模板扫描", "只读说明。", templateScanDisplay, 64);
        return body;
    }

    private Control BuildLicenseCard()
    {
        var body = NewCardBody();
        licenseKey.PlaceholderText = "留空表示暂不启用正式授权";
        // Each click of the glyph button flips UseSystemPasswordChar, which masks or reveals the
        // key.
        AddField(body, "License Key", "填入后保存，Agent 以 enforce 模式校验授权；留空时 Agent 以 observe 模式运行，不拦截任何功能。",
            licenseKey, 40, "◉", () => licenseKey.UseSystemPasswordChar = !licenseKey.UseSystemPasswordChar);
        AddField(body, "授权服务器", "必须是 HTTPS 绝对地址；留空时使用默认授权服务器。", licenseServerUrl);
        AddField(body, "刷新间隔（分钟）", "范围 5–1440。", licenseRefreshMinutes, 38);
        AddField(body, "离线宽限（小时）", "范围 0–720；授权服务器暂时不可达时沿用上次结果的时长。", licenseGraceHours, 38);
        AddField(body, "授权保护", "保存时以 License Key 为准。", licenseEnabled, 42);
        AddField(body, "授权模式", "observe 只记录授权状态；enforce 拦截未授权的受保护功能。", licenseMode, 40);
        AddNoticeField(body, "授权策略", "由授权保护与授权模式决定。", licensePolicySummary, 58);

        var requirements = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        // Docking is cleared so the flow panel places each box in turn. The right margin of 18
        // spaces the boxes apart, and they wrap when the row is full.
        foreach (var box in LicenseRequireBoxes)
        {
            box.Dock = DockStyle.None;
            box.Margin = new Padding(0, 0, 18, 0);
            requirements.Controls.Add(box);
        }
        AddActionGroupField(body, "需要有效授权的功能", "enforce 模式下，这些功能在授权无效时由 Agent 拒绝。", requirements);
        AddNoticeField(body, "授权状态", "保存配置后，由 Agent 向授权服务器校验并缓存结果。", licenseSummary, 64);
        return body;
    }

    /// <summary>
    /// Puts the page back to the policy the saved block gets with a key: protection on, enforce,
    /// every feature required. BuildLicenseJson decides from the key alone, so the page never
    /// shows a weaker policy than the one written. A blank server falls back to the default.
    /// </summary>
    private void EnsureLicensePolicyDefaults()
    {
        // The two items are added only on the first call, so later calls neither duplicate them
        // nor fail to find "enforce" when setting SelectedItem.
        if (licenseMode.Items.Count == 0)
        {
            licenseMode.Items.Add("observe");
            licenseMode.Items.Add("enforce");
        }
        licenseEnabled.Checked = true;
        licenseMode.SelectedItem = "enforce";
        foreach (var box in LicenseRequireBoxes) box.Checked = true;
        if (string.IsNullOrWhiteSpace(licenseServerUrl.Text)) licenseServerUrl.Text = DefaultLicenseServerUrl;
    }

    /// <summary>
    /// The mode applies only with protection on, and the feature boxes only in enforce mode.
    /// </summary>
    private void UpdateLicenseEnforcementControls()
    {
        var enabled = licenseEnabled.Checked;
        // A null or non-string selection counts as not enforce, so the feature boxes stay disabled
        // until "enforce" is chosen.
        var enforce = enabled && string.Equals(licenseMode.SelectedItem as string, "enforce", StringComparison.Ordinal);
        licenseMode.Enabled = enabled;
        foreach (var box in LicenseRequireBoxes) box.Enabled = enforce;
        licensePolicySummary.Text = !enabled
            ? "授权保护已关闭：Agent 不校验授权。"
            : enforce
                ? "enforce：授权无效时，Agent 拒绝下方勾选的功能。"
                : "observe：Agent 只记录授权状态，不拦截任何功能。";
    }

    /// <summary>
    /// Says what saving will write: with a key, enforce and the checked features; without one,
    /// observe. An unusable server address is flagged here and refused at save.
    /// </summary>
    private void UpdateLicenseSummary()
    {
        // A blank box is reported as the default server, the address that would be used.
        var server = string.IsNullOrWhiteSpace(licenseServerUrl.Text) ? DefaultLicenseServerUrl : licenseServerUrl.Text.Trim();
        var serverValid = Uri.TryCreate(server, UriKind.Absolute, out var serverUri) && serverUri.Scheme == Uri.UriSchemeHttps;
        var hasKey = !string.IsNullOrWhiteSpace(licenseKey.Text);
        var features = string.Join("、", LicenseRequireBoxes.Where(box => box.Checked).Select(box => box.Text));
        var policy = hasKey
            ? "已填写 License Key：保存后 Agent 以 enforce 模式校验授权" + (features.Length > 0 ? "，受保护功能：" + features + "。" : "。")
            : "未填写 License Key：保存后 Agent 以 observe 模式运行，不拦截任何功能。";
        licenseSummary.Text = (serverValid ? policy : "授权服务器地址无效，必须是 HTTPS 绝对地址；保存会被拦截。") + "\r\n" +
                              "授权服务器：" + server + "；刷新间隔 " + licenseRefreshMinutes.Value + " 分钟；离线宽限 " + licenseGraceHours.Value + " 小时。";
        // The colours turn green only when both hold. A valid server without a key still gets
        // warning colours, because the agent would then run in observe mode.
        var good = serverValid && hasKey;
        licenseSummary.ForeColor = good ? UiTheme.Success : UiTheme.Warning;
        licenseSummary.BackColor = good ? UiTheme.SuccessSoft : UiTheme.WarningSoft;
    }

    private void UpdateNetworkMappingSummary()
    {
        // A parse error does not escape; its message replaces the summary text in warning colour.
        try
        {
            var networks = ParseNetworks(networkMappings.Text);
            if (networks.Count == 0)
            {
                networkMappingSummary.Text = "尚未配置网络映射：请先检查或创建 Hyper-V 网络，或在高级网络映射中填写。";
                networkMappingSummary.ForeColor = UiTheme.Warning;
                return;
            }
            // For example, the line "lan | vSwitch | External | 0" shows as "lan →
            // vSwitch（external，VLAN 0）", because ParseNetworks lowercases the role.
            networkMappingSummary.Text = "已配置 " + networks.Count + " 条网络映射：\r\n" + string.Join("\r\n", networks.Select(item =>
                NodeText(item["NetworkId"]) + " → " + NodeText(item["SwitchName"]) + "（" + NodeText(item["NetworkRole"]) + "，VLAN " + NodeText(item["VlanId"]) + "）"));
            networkMappingSummary.ForeColor = UiTheme.Success;
        }
        catch (Exception exception)
        {
            networkMappingSummary.Text = exception.Message;
            networkMappingSummary.ForeColor = UiTheme.Warning;
        }
    }

    private void UpdateStoragePlanSummary()
    {
        try
        {
            // This reuses the save-time parser, which copies extra keys from the loaded profile
            // with the same id, but only the five path columns are shown.
            var profiles = ParseStorageProfiles(storageProfiles.Text);
            // Passing null for existing skips the merge with loaded templates, since only the
            // count is needed here.
            var templateCount = ParseTemplates(templates.Text, null).Count;
            var lines = profiles.Select(item =>
                "存储方案 " + NodeText(item["StorageProfileId"]) + "：实例 " + NodeText(item["InstanceRoot"]) +
                "；镜像 " + NodeText(item["ImageRoot"]) + "；系统盘 " + NodeText(item["SystemVhdRoot"]) +
                "；数据盘 " + NodeText(item["DataVhdRoot"])).ToList();
            if (profiles.Count == 0) lines.Add("尚未配置存储方案。");
            lines.Add("旧版模板映射：" + templateCount + " 条。");
            // This line repeats the rule that at least one profile or template mapping is required
            // before saving.
            if (profiles.Count == 0 && templateCount == 0) lines.Add("保存前至少需要一个存储方案或旧版模板映射。");
            storagePlanSummary.Text = string.Join(Environment.NewLine, lines);
        }
        catch (Exception exception)
        {
            // The first malformed line in either box throws, and its message replaces the whole
            // summary until the text parses again.
            storagePlanSummary.Text = exception.Message;
        }
    }
}
