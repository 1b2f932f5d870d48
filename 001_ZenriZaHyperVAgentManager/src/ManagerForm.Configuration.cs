/*
 * Builds the configuration screen of the manager window: the tab strip, content header, result
 * panel, footer action row and the card bodies for the basic, authentication, security,
 * health-check and finish steps. Each page button is recorded in pageButtons with its key in Tag,
 * and SelectConfigurationPage matches that key against configurationPages to show one page and
 * restyle every button. The header labels, help button, result panel and footer are stored in
 * fields that SelectConfigurationPage checks for null, so a page switch can run before those
 * builders have assigned them. Most buttons hand a title and a delegate to RunOperationAsync, and
 * the card builders append rows to a table from NewCardBody.
 */
namespace ZenriZa.HyperV.Agent.Manager;

internal sealed partial class ManagerForm
{
    /// <summary>
    /// Returns a 54-pixel strip docked to the top, with the page buttons in a left-docked,
    /// auto-sized flow that does not wrap, so all nine buttons stay on one row in the order they
    /// are added.
    /// </summary>
    private Control BuildPageTabs()
    {
        Panel outer = new()
        {
            Dock = DockStyle.Top,
            Height = 54,
            BackColor = UiTheme.PageBackground,
            Padding = new Padding(0, 10, 0, 6)
        };

        FlowLayoutPanel tabs = new()
        {
            Dock = DockStyle.Left,
            AutoSize = true,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        // The first argument becomes the button's Tag and must equal a key in configurationPages,
        // or clicking the button hides every page; the labels for the seven numbered steps begin
        // with a digit, while the migration and logs tabs have none.
        tabs.Controls.Add(CreatePageButton("basic", "1 基础访问"));
        tabs.Controls.Add(CreatePageButton("security", "2 安全认证"));
        tabs.Controls.Add(CreatePageButton("network", "3 网络"));
        tabs.Controls.Add(CreatePageButton("resources", "4 存储模板"));
        tabs.Controls.Add(CreatePageButton("license", "5 授权"));
        tabs.Controls.Add(CreatePageButton("health", "6 健康检查"));
        tabs.Controls.Add(CreatePageButton("finish", "7 保存生效"));
        tabs.Controls.Add(CreatePageButton("migration", "热迁移"));
        tabs.Controls.Add(CreatePageButton("logs", "日志"));
        outer.Controls.Add(tabs);
        return outer;
    }

    private Button CreatePageButton(string key, string text)
    {
        // Width is 22 plus 11 per UTF-16 character, clamped to 82–128: "1 基础访问" has 6 characters,
        // giving 22 + 66 = 88; "日志" gives 44, which is raised to 82; any text of 10 or more
        // characters reaches 128.
        Button button = new()
        {
            Text = text,
            Tag = key,
            Width = Math.Max(82, Math.Min(128, 22 + text.Length * 11)),
            Height = 36,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = UiTheme.TextSecondary,
            Font = new Font("Microsoft YaHei UI", 9F),
            Margin = new Padding(0, 0, 8, 0),
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false
        };
        button.FlatAppearance.BorderColor = UiTheme.Border;
        button.FlatAppearance.BorderSize = 1;
        // The lambda captures this call's key, so each button selects its own page no matter which
        // buttons are added after it.
        button.Click += (_, _) => SelectConfigurationPage(key);
        // Every created button is appended, so SelectConfigurationPage restyles all of them;
        // building the tabs a second time would leave the older buttons in the list as well.
        pageButtons.Add(button);
        return button;
    }

    /// <summary>
    /// Shows the page whose key matches exactly and hides the others, restyles the tab buttons, and
    /// toggles the shared header, help, result and footer controls depending on whether the key is
    /// "logs".
    /// </summary>
    private void SelectConfigurationPage(string key)
    {
        // Only the network page triggers EnsureDefaultVirtualSwitchNames, and it runs before any
        // page's visibility changes.
        if (string.Equals(key, "network", StringComparison.Ordinal))
        {
            EnsureDefaultVirtualSwitchNames();
        }
        var showLogs = string.Equals(key, "logs", StringComparison.Ordinal);
        // Visibility is set on every page, so an unknown key leaves all pages hidden rather than
        // keeping the previous one on screen.
        foreach (KeyValuePair<string, Control> page in configurationPages)
        {
            page.Value.Visible = page.Key == key;
        }
        foreach (var button in pageButtons)
        {
            // A Tag that is not a string becomes null and never matches, so such a button is
            // always drawn unselected.
            var selected = string.Equals(button.Tag as string, key, StringComparison.Ordinal);
            button.BackColor = selected ? UiTheme.SelectionBackground : Color.White;
            button.ForeColor = selected ? UiTheme.Primary : UiTheme.TextSecondary;
            // A new Font is created for each button on every switch and the one it replaces, the
            // button's own, is released; the bold weight is the only difference between selected
            // and unselected text.
            var previousFont = button.Font;
            button.Font = new Font("Microsoft YaHei UI", 9F, selected ? FontStyle.Bold : FontStyle.Regular);
            previousFont.Dispose();
            button.FlatAppearance.BorderColor = selected ? UiTheme.Primary : UiTheme.Border;
        }
        // The logs page gets the full height: the result panel, footer and help button are hidden
        // only for "logs" and shown again for any other key.
        if (resultPanel is not null)
        {
            resultPanel.Visible = !showLogs;
        }
        if (footerActions is not null)
        {
            footerActions.Visible = !showLogs;
        }
        if (contentTitle is not null)
        {
            contentTitle.Text = showLogs ? "日志中心" : "Hyper-V Agent 配置";
        }
        if (contentSubtitle is not null)
        {
            contentSubtitle.Text = showLogs
                ? "集中查看 Manager 与 Agent 日志，支持安全筛选、实时跟随和脱敏导出。"
                : "配置 ZenriZa Hyper-V Agent 的连接、认证、网络、存储和模板参数。";
        }
        if (configurationHelp is not null)
        {
            configurationHelp.Visible = !showLogs;
        }
        // The log center receives true only when the logs page is selected and false on every
        // other switch, so it can stop following while hidden.
        logCenter?.SetActive(showLogs);
    }

    /// <summary>
    /// Builds the white rounded header card; the title, subtitle and help button are kept in fields
    /// because SelectConfigurationPage rewrites the two labels and hides the button on the logs
    /// page.
    /// </summary>
    private Control BuildContentHeader()
    {
        RoundedPanel panel = new()
        {
            Dock = DockStyle.Top,
            Height = 100,
            BackColor = Color.White,
            BorderColor = UiTheme.Border,
            CornerRadius = 12,
            Padding = new Padding(24, 18, 24, 16),
            Margin = new Padding(0, 0, 0, 14)
        };
        configurationHelp = CreateOutlinedButton(
            "ⓘ  配置说明",
            (_, _) => ShowConfigurationHelp());
        configurationHelp.Dock = DockStyle.Right;
        configurationHelp.Width = 118;
        contentSubtitle = new Label
        {
            Text = "配置 ZenriZa Hyper-V Agent 的连接、认证、网络、存储和模板参数。",
            Dock = DockStyle.Top,
            Height = 28,
            ForeColor = UiTheme.TextSecondary,
            Font = new Font("Microsoft YaHei UI", 9.5F),
            TextAlign = ContentAlignment.MiddleLeft
        };
        contentTitle = new Label
        {
            Text = "Hyper-V Agent 配置",
            Dock = DockStyle.Top,
            Height = 38,
            ForeColor = UiTheme.TextPrimary,
            Font = new Font("Microsoft YaHei UI", 17F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };
        // WinForms docks controls in reverse order of addition, so adding the title last places it
        // at the very top with the subtitle beneath it.
        panel.Controls.Add(configurationHelp);
        panel.Controls.Add(contentSubtitle);
        panel.Controls.Add(contentTitle);
        return panel;
    }

    /// <summary>
    /// Builds a 178-pixel panel docked to the bottom that hosts the shared status control, restyled
    /// here with a white background, no border and a monospaced font.
    /// </summary>
    private Control BuildResultPanel()
    {
        RoundedPanel panel = new()
        {
            Dock = DockStyle.Bottom,
            Height = 178,
            BackColor = Color.White,
            BorderColor = UiTheme.Border,
            CornerRadius = 12,
            Padding = new Padding(18, 14, 18, 16),
            Margin = new Padding(0, 12, 0, 0)
        };
        Label header = new()
        {
            Text = "操作结果 / 错误提示",
            Dock = DockStyle.Top,
            Height = 28,
            ForeColor = UiTheme.TextPrimary,
            Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };
        status.BackColor = Color.White;
        status.ForeColor = UiTheme.TextPrimary;
        status.Font = new Font("Consolas", 9F);
        status.BorderStyle = BorderStyle.None;
        // Status is added before the header so that docking puts the header label above it.
        panel.Controls.Add(status);
        panel.Controls.Add(header);
        return panel;
    }

    /// <summary>
    /// Builds the footer row of save, validate, status-refresh and restart buttons, right-aligned
    /// and positioned by hand instead of by a flow panel.
    /// </summary>
    private Control BuildFooterActions()
    {
        Panel footer = new()
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            Padding = new Padding(0, 12, 0, 0)
        };
        Button save = CreatePrimaryButton(
            "保存配置",
            (_, _) => RunOperationAsync(null, "保存配置", SaveConfigurationAsync));
        save.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        // At this point footer.Width is still the panel's default and not its laid-out width;
        // arrangeButtons overwrites this position straight after and again on every resize.
        save.Location = new Point(footer.Width - 126, 12);

        Button validate = CreateOutlinedButton(
            "验证配置",
            (_, _) => RunOperationAsync(null, "验证配置", () =>
            {
                // ValidateOnly is synchronous, so it is wrapped in a lambda that returns a
                // completed Task to match the delegate RunOperationAsync takes.
                ValidateOnly();
                return Task.CompletedTask;
            }));
        validate.Anchor = AnchorStyles.Right | AnchorStyles.Top;

        Button agentStatus = CreateOutlinedButton(
            "刷新 Agent 状态",
            (_, _) => RunOperationAsync(null, "Agent 运行状态", RefreshAgentStatusAsync));
        agentStatus.Width = 126;
        agentStatus.Anchor = AnchorStyles.Right | AnchorStyles.Top;

        Button restart = CreateOutlinedButton(
            "重启 Agent",
            (_, _) => RunOperationAsync(null, "重启 Agent", RestartServiceAsync));
        restart.Width = 108;
        restart.Anchor = AnchorStyles.Right | AnchorStyles.Top;

        // Places the buttons from right to left with a 10-pixel gap: with save.Left at 680 and
        // validate 100 wide, validate.Left is 570, the status button (126 wide) goes to 434 and
        // restart (108 wide) to 316.
        Action arrangeButtons = () =>
        {
            save.Top = 12;
            validate.Top = 12;
            agentStatus.Top = 12;
            restart.Top = 12;
            save.Left = footer.ClientSize.Width - save.Width;
            validate.Left = save.Left - validate.Width - 10;
            agentStatus.Left = validate.Left - agentStatus.Width - 10;
            restart.Left = agentStatus.Left - restart.Width - 10;
        };
        // Both events recompute positions, covering resizes of the footer and layout passes
        // triggered by its parent; the direct call below sets a first position before either event
        // fires.
        footer.SizeChanged += (_, _) => arrangeButtons();
        footer.Layout += (_, _) => arrangeButtons();
        footer.Controls.Add(save);
        footer.Controls.Add(validate);
        footer.Controls.Add(agentStatus);
        footer.Controls.Add(restart);
        arrangeButtons();
        return footer;
    }

    /// <summary>
    /// Adds the listen-address, optional automatic-certificate, mode notice, thumbprint and
    /// renewal-IP rows, then the certificate action group, to a fresh card body.
    /// </summary>
    private Control BuildBasicCardUserFriendly()
    {
        TableLayoutPanel body = NewCardBody();
        AddField(body, "API 监听地址",
            "支持 HTTP/HTTPS、IP/域名。HTTP 模式无需证书；HTTPS 为可选安全模式。未填写端口时默认 8787。",
            bindUrl);
        AddField(body, "HTTPS 自动证书（可选）",
            "不勾选即可使用 HTTP，无需申请证书；勾选后才切换 HTTPS 并使用 HTTP-01 自动证书。",
            automaticCertificate);
        // The notice text and placeholders are set each time the card is built, overwriting
        // whatever those shared controls held before.
        accessModeSummary.Text = "HTTP 兼容模式无需证书；HTTPS 安全模式为可选项。所有 API 身份验证与来源限制保持有效。";
        AddNoticeField(body, "当前模式说明",
            "保存配置时会同步 Agent BindUrl、Console PublicBaseUrl、WebRTC MediaBindAddress 和 Windows 防火墙端口。",
            accessModeSummary, 58);
        certificateThumbprint.PlaceholderText = "HTTPS 必填；域名/IP 证书激活成功后会自动写入";
        AddField(body, "TLS 证书指纹",
            "证书必须位于 LocalMachine\\My；HTTPS 模式需要证书指纹。可直接粘贴 SHA-1 指纹，空格会被忽略。",
            certificateThumbprint);
        certificateRenewIp.PlaceholderText = "可选，例如 203.0.113.10";
        AddField(body, "手动续签 IPv4（可选）",
            "留空时按当前 Agent 监听地址续签；填写 IPv4 时可一键申请该 IP 证书并更新监听地址。",
            certificateRenewIp);
        AddCertificateActionsField(body);
        return body;
    }

    /// <summary>
    /// BuildBasicCard only forwards, so both names yield the same card.
    /// </summary>
    private Control BuildBasicCard() => BuildBasicCardUserFriendly();

    /// <summary>
    /// Groups a bold title, a non-wrapping row of five certificate buttons and a help label into a
    /// one-column auto-sizing table appended as one new row of the card body.
    /// </summary>
    private void AddCertificateActionsField(TableLayoutPanel body)
    {
        TableLayoutPanel content = new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            ColumnCount = 1,
            Margin = new Padding(0, 0, 0, 18)
        };

        Label title = new()
        {
            Text = "HTTPS 自动证书（HTTP-01）",
            Dock = DockStyle.Top,
            Height = 24,
            ForeColor = UiTheme.TextPrimary,
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };

        FlowLayoutPanel actions = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        Button check = CreateOutlinedButton(
            "查看证书状态",
            (_, _) => RunOperationAsync(null, "查看证书状态", InspectAgentCertificateAsync));
        check.Width = 126;
        Button logs = CreateOutlinedButton(
            "打开续签日志",
            (_, _) => OpenCertificateRenewalLog());
        logs.Width = 116;
        // Acquiring and activating are separate buttons: acquire works from the current bind URL,
        // and the specified-IP button uses its own renewal method.
        Button acquire = CreatePrimaryButton(
            "① 只申请/续签证书",
            (_, _) => RunOperationAsync(null, "只申请/续签证书", RenewAgentCertificateFromCurrentBindUrlAsync));
        acquire.Width = 160;
        Button specificIp = CreateOutlinedButton(
            "指定 IP 申请证书",
            (_, _) => RunOperationAsync(null, "指定 IP 申请证书", RenewAgentCertificateForSpecifiedIpAsync));
        specificIp.Width = 146;
        Button activate = CreatePrimaryButton(
            "② 启用已申请证书",
            (_, _) => RunOperationAsync(null, "启用已申请证书", ActivateAcquiredCertificateAsync));
        activate.Width = 160;
        actions.Controls.Add(check);
        actions.Controls.Add(logs);
        actions.Controls.Add(acquire);
        actions.Controls.Add(specificIp);
        actions.Controls.Add(activate);

        Label help = new()
        {
            Text = "分两步执行：① 申请证书只处理 ACME 和证书导入，不修改配置、不停止或重启 Agent；② 确认证书成功后，再单独启用并执行健康检查，失败会自动回滚。",
            Dock = DockStyle.Top,
            AutoSize = true,
            MaximumSize = new Size(1000, 0),
            ForeColor = UiTheme.TextSecondary,
            Font = new Font("Microsoft YaHei UI", 8.4F),
            Padding = new Padding(0, 7, 0, 0)
        };
        content.Controls.Add(title, 0, 0);
        content.Controls.Add(actions, 0, 1);
        content.Controls.Add(help, 0, 2);
        // RowCount++ yields the old count as the new row index and then grows the table: with five
        // rows, the group goes into row 5 and RowCount becomes 6.
        int row = body.RowCount++;
        // A default RowStyle is AutoSize, so the row takes the height of the auto-sizing group
        // instead of sharing fixed space.
        body.RowStyles.Add(new RowStyle());
        body.Controls.Add(content, 0, row);
    }

    /// <summary>
    /// Adds the key ID row with a copy button, the secret row with show/hide and copy buttons, then
    /// the credential generator and the status row.
    /// </summary>
    private Control BuildAuthenticationCard()
    {
        TableLayoutPanel body = NewCardBody();
        AddField(body, "API Key ID", "IDC 服务端使用的公开密钥编号。", apiKeyId, 40, "复制", CopyApiKeyId);
        apiSecret.PlaceholderText = "输入新的 Secret";
        AddField(body, "API Secret（替换）", "留空时保留已有 DPAPI 密文；系统不会显示现有 Secret。",
            apiSecret, 40, "◉",
            () => apiSecret.UseSystemPasswordChar = !apiSecret.UseSystemPasswordChar,
            0, "复制", CopyGeneratedSecret);
        AddCredentialGenerator(body);
        AddStatusField(body);
        return body;
    }

    /// <summary>
    /// Appends the generate, copy-key-ID and copy-secret buttons plus a note as one auto-sized row,
    /// using the same row-append steps as the certificate action group.
    /// </summary>
    private void AddCredentialGenerator(TableLayoutPanel body)
    {
        TableLayoutPanel generator = new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            ColumnCount = 1,
            Margin = new Padding(0, 0, 0, 18)
        };
        Label title = new()
        {
            Text = "生成 / 复制 API 凭据",
            Dock = DockStyle.Top,
            Height = 24,
            ForeColor = UiTheme.TextPrimary,
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };
        FlowLayoutPanel actions = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        Button generate = CreateOutlinedButton("生成 Key ID 和 Secret", (_, _) => GenerateApiCredentials());
        generate.Width = 154;
        Button copyKey = CreateOutlinedButton("复制 Key ID", (_, _) => CopyApiKeyId());
        copyKey.Width = 104;
        Button copySecret = CreateOutlinedButton("复制 Secret", (_, _) => CopyGeneratedSecret());
        copySecret.Width = 104;
        actions.Controls.Add(generate);
        actions.Controls.Add(copyKey);
        actions.Controls.Add(copySecret);
        Label note = new()
        {
            Text = "生成结果仅填入当前窗口，需点击“保存配置”才会写入文件。新 Secret 只应保存到业务系统后端的安全配置。",
            Dock = DockStyle.Top,
            AutoSize = true,
            MaximumSize = new Size(1000, 0),
            ForeColor = UiTheme.TextSecondary,
            Font = new Font("Microsoft YaHei UI", 8.4F),
            Padding = new Padding(0, 6, 0, 0)
        };
        generator.Controls.Add(title, 0, 0);
        generator.Controls.Add(actions, 0, 1);
        generator.Controls.Add(note, 0, 2);
        int row = body.RowCount++;
        body.RowStyles.Add(new RowStyle());
        // The generator is placed in the row index taken from RowCount, so it appears after the
        // fields added before this call.
        body.Controls.Add(generator, 0, row);
    }

    /// <summary>
    /// Adds the local-management detection rows, the API and console source lists, the platform SSH
    /// source list and the three numeric limits to a fresh card body.
    /// </summary>
    private Control BuildSecurityCard()
    {
        TableLayoutPanel body = NewCardBody();
        AddField(body, "本机管理来源",
            "自动识别宿主机 IPv4，保留 Linux 管理 SSH 来源；仅在已填写 API 白名单时合并本机来源，不会把留空的白名单变成本机限定。",
            autoIncludeLocalManagementIp, 42);
        AddField(body, "识别结果", "无法唯一识别时不会猜测或删除现有规则，请由管理员核对。", localManagementIpSummary, 54);
        allowedCidrs.PlaceholderText = "每行一个，例如 10.10.10.20/32";
        AddField(body, "API 来源 IP/CIDR（可选）",
            "HTTPS 留空时允许任意来源通过 HMAC 认证访问，仍有限流和防重放；填写后启用白名单。远程 HTTP 必须填写。每行一个，不需要填写财务系统域名。",
            allowedCidrs, 104);
        consoleAllowedOrigins.PlaceholderText = "留空自动使用本节点控制台域名";
        AddField(body, "控制台来源（高级设置）",
            "直接跳转节点控制台无需填写财务域名；留空自动使用节点公网地址。仅自建跨域 Viewer 时额外填写其 http/https Origin，不含路径。",
            consoleAllowedOrigins, 126);
        platformManagementCidrs.PlaceholderText = "每行一个，例如宿主机管理出口 192.0.2.10/32";
        AddField(body, "Linux 平台管理 SSH 来源",
            "仅供 Agent 创建、重装和改密验证使用；业务系统与客户请求不能覆盖。留空表示不额外保留平台 SSH 来源。",
            platformManagementCidrs, 104);
        // The ranges 1–5, 1–4 and 0–16 appear only in the hint text; nothing in this file checks
        // the values.
        AddField(body, "最大执行重试", "范围 1–5。", maxAttempts, 38);
        AddField(body, "单 VM 最大网卡", "范围 1–4；支持一张外网卡和可选多张内网卡。", maxVmNics, 38);
        AddField(body, "单 VM 最大数据盘", "范围 0–16；数据 VHDX 保存到所选存储方案的数据盘目录。", maxDataDisks, 38);
        return body;
    }

    /// <summary>
    /// Builds a wrapping row with the status-refresh, console-health and log-folder buttons and
    /// adds it as one action group.
    /// </summary>
    private Control BuildHealthCheckCard()
    {
        TableLayoutPanel body = NewCardBody();
        FlowLayoutPanel actions = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0, 0, 0, 8)
        };
        // This status refresh uses the same title and RefreshAgentStatusAsync as the footer
        // button, so the two share one operation.
        Button agent = CreatePrimaryButton(
            "刷新 Agent 状态",
            (_, _) => RunOperationAsync(null, "Agent 运行状态", RefreshAgentStatusAsync));
        agent.Width = 132;
        Button health = CreateOutlinedButton(
            "控制台健康检查",
            (_, _) => RunOperationAsync(null, "控制台健康检查", CheckConsoleHealthAsync));
        health.Width = 140;
        Button logs = CreateOutlinedButton(
            "打开 Manager 日志",
            (_, _) => OpenLogFolder());
        logs.Width = 136;
        actions.Controls.Add(agent);
        actions.Controls.Add(health);
        actions.Controls.Add(logs);
        AddActionGroupField(body, "健康检查操作",
            "该步骤只读取状态，不修改配置。建议前 1～5 步完成后再检查。", actions);
        return body;
    }

    /// <summary>
    /// Adds the buttons in the order of the recommended save sequence; reload calls
    /// LoadConfiguration directly, while the other four go through RunOperationAsync.
    /// </summary>
    private Control BuildFinishCard()
    {
        TableLayoutPanel body = NewCardBody();
        FlowLayoutPanel actions = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0, 0, 0, 8)
        };
        Button reload = CreateOutlinedButton("重新加载配置", (_, _) => LoadConfiguration());
        reload.Width = 122;
        Button validate = CreateOutlinedButton(
            "验证配置",
            (_, _) => RunOperationAsync(null, "验证配置", () =>
            {
                // The synchronous ValidateOnly is wrapped in a completed Task here as well,
                // matching the footer's validate button.
                ValidateOnly();
                return Task.CompletedTask;
            }));
        Button save = CreatePrimaryButton(
            "保存配置",
            (_, _) => RunOperationAsync(null, "保存配置", SaveConfigurationAsync));
        Button firewall = CreateOutlinedButton(
            "应用防火墙",
            (_, _) => RunOperationAsync(null, "应用防火墙", ApplyFirewallAsync));
        Button restart = CreateOutlinedButton(
            "重启 Agent",
            (_, _) => RunOperationAsync(null, "重启 Agent", RestartServiceAsync));
        actions.Controls.Add(reload);
        actions.Controls.Add(validate);
        actions.Controls.Add(save);
        actions.Controls.Add(firewall);
        actions.Controls.Add(restart);
        AddActionGroupField(body, "保存生效顺序",
            "建议顺序：验证配置 → 保存配置 → 应用防火墙 → 重启 Agent → 回到第 6 步检查状态。", actions);
        return body;
    }
}
