/*
 * Builds the cards of the manager form: host metrics, live-migration precheck and virtual-switch
 * setup, plus the layout helpers that stack them. Every card body is a single-column auto-sizing
 * TableLayoutPanel, and each field, action row or card is appended as a new auto-size row by
 * incrementing RowCount. Buttons hand their async handlers to RunOperationAsync. The migration
 * handlers read form-level inputs, call the Agent through the signed GET/POST helpers and show the
 * formatted response in migrationResultDisplay. The switch card and the advanced mapping editor
 * share externalSwitchName, internalSwitchName and networkMappings, which the default migration
 * mappings also read when that card is built.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenriZa.HyperV.Agent.Manager;

sealed partial class ManagerForm : Form
{
    /// <summary>
    /// Creates a card with one refresh button and a read-only output box; the button runs
    /// RefreshHostMetricsAsync through RunOperationAsync.
    /// </summary>
    private Control BuildHostMetricsCard()
    {
        var body = NewCardBody();
        var refreshFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 16)
        };
        var refresh = CreatePrimaryButton("刷新宿主机监控", (_, _) => RunOperationAsync(null, "刷新宿主机监控", RefreshHostMetricsAsync));
        refresh.Width = 148;
        refreshFlow.Controls.Add(refresh);
        body.Controls.Add(refreshFlow);

        // hostMetricsDisplay is a form field that is configured again each time this card is
        // built; with word wrap off and both scroll bars on, long output lines stay unbroken and
        // scroll sideways.
        hostMetricsDisplay.ReadOnly = true;
        hostMetricsDisplay.Height = 280;
        hostMetricsDisplay.ScrollBars = ScrollBars.Both;
        hostMetricsDisplay.WordWrap = false;
        hostMetricsDisplay.Text = "点击“刷新宿主机监控”读取当前 Agent 的只读监控数据。";
        AddField(body, "监控结果", "数据来自 Agent：GET /api/v1/host/metrics。该操作只读，不会修改配置或创建任务。", hostMetricsDisplay, 300);
        return body;
    }

    private Control BuildLiveMigrationCard()
    {
        var body = NewCardBody();
        migrationVmRef.PlaceholderText = "例如 CS00023";
        migrationDestinationHost.PlaceholderText = "目标宿主机名、FQDN 或 IP";
        migrationDestinationStorageRoot.PlaceholderText = "例如 D:\\Hyper-V";
        migrationSwitchMappings.PlaceholderText = "每行一个：源交换机或网卡名 | 目标交换机名";
        // The default mappings are computed once, from whatever networkMappings holds when this
        // card is built; later edits to networkMappings do not refresh this box.
        migrationSwitchMappings.Text = BuildDefaultMigrationSwitchMappings();
        migrationResultDisplay.ReadOnly = true;
        migrationResultDisplay.Height = 300;
        migrationResultDisplay.ScrollBars = ScrollBars.Both;
        migrationResultDisplay.WordWrap = false;
        migrationResultDisplay.Text = "填写 VM、目标宿主机和交换机映射后点击“执行热迁移预检”。本功能只读，不执行迁移。";

        AddField(body, "VM 编号", "支持短编号，例如 CS00023。", migrationVmRef);
        AddField(body, "目标宿主机", "填写目标 Hyper-V 宿主机名、FQDN 或 IP。", migrationDestinationHost);
        AddField(body, "目标存储目录", "可选。填写后会检查目标路径是否存在及剩余空间。", migrationDestinationStorageRoot);
        AddField(body, "目标探测", "勾选后会通过 WinRM/PowerShell Remoting 查询目标宿主机。未勾选时只做本机侧检查。", migrationProbeDestination, 42);
        AddField(body, "交换机映射", "每行：源交换机或网卡名 | 目标交换机名。源 VM 每张已连接网卡都需要映射。", migrationSwitchMappings, 116);

        var actionFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 16)
        };
        // Both buttons write their result to the same migrationResultDisplay, so running one
        // replaces the other's output.
        var capabilityButton = CreateOutlinedButton("检查迁移能力", (_, _) => RunOperationAsync(null, "检查迁移能力", CheckMigrationCapabilitiesAsync));
        capabilityButton.Width = 132;
        var precheckButton = CreatePrimaryButton("执行热迁移预检", (_, _) => RunOperationAsync(null, "执行热迁移预检", RunLiveMigrationPrecheckAsync));
        precheckButton.Width = 146;
        actionFlow.Controls.Add(capabilityButton);
        actionFlow.Controls.Add(precheckButton);
        body.Controls.Add(actionFlow);
        AddField(body, "预检结果", "结果来自 Agent 热迁移 Phase 1 API；如果有失败项，会显示建议处理方式。", migrationResultDisplay, 320);
        return body;
    }

    /// <summary>
    /// Proposes identity switch mappings from the second column of each networkMappings line, so
    /// "extranet | zenriza_extranet_vmswitch | external | 0" yields "zenriza_extranet_vmswitch |
    /// zenriza_extranet_vmswitch". Lines with fewer than two parts or a blank second column are
    /// skipped.
    /// </summary>
    private string BuildDefaultMigrationSwitchMappings()
    {
        try
        {
            var lines = new List<string>();
            foreach (var line in Lines(networkMappings.Text))
            {
                var parts = line.Split('|', StringSplitOptions.TrimEntries);
                if (parts.Length >= 2 && !string.IsNullOrWhiteSpace(parts[1]))
                    lines.Add($"{parts[1]} | {parts[1]}");
            }
            // Distinct with OrdinalIgnoreCase keeps the first spelling seen, so "A | A" followed
            // by "a | a" leaves only "A | A".
            return string.Join(Environment.NewLine, lines.Distinct(StringComparer.OrdinalIgnoreCase));
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Issues a signed GET for the Agent's migration capabilities. A success is rendered with the
    /// precheck formatter, and an HTTP status of 400 or higher is shown as formatted raw JSON and
    /// flagged as an error in the status bar.
    /// </summary>
    private async Task CheckMigrationCapabilitiesAsync()
    {
        try
        {
            var response = await SendSignedAgentGetAsync("/api/v1/migration/capabilities");
            var text = response.Status >= 400 ? FormatJsonForDisplay(response.Body) : FormatMigrationPrecheckForDisplay(response.Body);
            migrationResultDisplay.Text = text;
            SetStatus("热迁移能力检查完成：\r\nHTTP " + response.Status + " " + response.ReasonPhrase + "\r\n" + text, response.Status >= 400);
            ManagerLog.Info("热迁移能力检查完成：HTTP " + response.Status + " " + response.ReasonPhrase);
        }
        catch (Exception exception) { ReportError("检查热迁移能力", exception); }
    }

    /// <summary>
    /// Validates the inputs, builds the JSON body and posts it to the VM's precheck endpoint.
    /// Validation failures are thrown as InvalidOperationException and land in the same catch as
    /// network errors, so the user sees them through ReportError.
    /// </summary>
    private async Task RunLiveMigrationPrecheckAsync()
    {
        try
        {
            // The trimmed vmRef is used both for the empty check and in the URL; the destination
            // host is checked untrimmed here but is sent trimmed below.
            var vmRef = migrationVmRef.Text.Trim();
            if (string.IsNullOrWhiteSpace(vmRef))
                throw new InvalidOperationException("请填写 VM 编号。");
            if (string.IsNullOrWhiteSpace(migrationDestinationHost.Text))
                throw new InvalidOperationException("请填写目标宿主机。");

            // Each mapping line must split into exactly two non-blank parts, so "a | b | c" and "a
            // |" are rejected with the offending line quoted. If a source name repeats, the
            // indexer assignment lets the later line replace the earlier value.
            var mappings = new JsonObject();
            foreach (var line in Lines(migrationSwitchMappings.Text))
            {
                var parts = line.Split('|', StringSplitOptions.TrimEntries);
                if (parts.Length != 2 || parts.Any(string.IsNullOrWhiteSpace))
                    throw new InvalidOperationException("交换机映射格式必须为：源交换机或网卡名 | 目标交换机名。错误行：" + line);
                mappings[parts[0]] = parts[1];
            }

            // The storage root is always included, even as an empty string when left blank;
            // probeDestination carries the checkbox state as a JSON boolean.
            var body = new JsonObject
            {
                ["destinationHost"] = migrationDestinationHost.Text.Trim(),
                ["destinationStorageRoot"] = migrationDestinationStorageRoot.Text.Trim(),
                ["probeDestination"] = migrationProbeDestination.Checked,
                ["switchMappings"] = mappings
            };
            // Escaping the VM reference keeps characters such as '/' or spaces from changing the
            // request path.
            var path = "/api/v1/vms/" + Uri.EscapeDataString(vmRef) + "/migration/precheck";
            var response = await SendSignedAgentPostAsync(path, body.ToJsonString(new JsonSerializerOptions(JsonSerializerDefaults.Web)));
            // The display rule matches CheckMigrationCapabilitiesAsync: statuses of 400 and above
            // show the formatted JSON body, and the second SetStatus argument marks the message as
            // an error.
            var text = response.Status >= 400 ? FormatJsonForDisplay(response.Body) : FormatMigrationPrecheckForDisplay(response.Body);
            migrationResultDisplay.Text = text;
            SetStatus("热迁移预检完成：\r\nHTTP " + response.Status + " " + response.ReasonPhrase + "\r\n" + text, response.Status >= 400);
            ManagerLog.Info("热迁移预检完成：HTTP " + response.Status + " " + response.ReasonPhrase);
        }
        catch (Exception exception) { ReportError("执行热迁移预检", exception); }
    }

    /// <summary>
    /// Order matters here. Default switch names are filled before the inputs are styled and shown,
    /// and UpdateNetworkMappingSummary runs before the notice field is added, so the summary has
    /// text on first display. The advanced editor is appended last, below the summary.
    /// </summary>
    private Control BuildVirtualSwitchCardUserFriendly()
    {
        EnsureDefaultVirtualSwitchNames();
        PrepareSwitchNameInput(externalSwitchName);
        PrepareSwitchNameInput(internalSwitchName);
        var body = NewCardBody();
        // The "↻" action reloads the physical adapter list into externalAdapterName; the trailing
        // arguments are the chrome height and the input width passed through to CreateInputChrome.
        AddField(
            body,
            "公网物理网卡",
            "自动扫描本机物理网卡，并标注 IPv4 与默认网关；请由管理员选择。",
            externalAdapterName,
            40,
            "↻",
            () => LoadPhysicalAdaptersAsync(),
            760);
        AddField(
            body,
            "公网交换机名",
            "默认：zenriza_extranet_vmswitch。下划线已使用等宽字体显示，避免看成空格。",
            externalSwitchName,
            40,
            "复制",
            () => CopyTextBoxValue(externalSwitchName, "公网交换机名"),
            620);
        AddField(
            body,
            "内网交换机名",
            "默认：zenriza_intranet_vmswitch。下划线已使用等宽字体显示，避免看成空格。",
            internalSwitchName,
            40,
            "复制",
            () => CopyTextBoxValue(internalSwitchName, "内网交换机名"),
            620);

        var actionFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 16)
        };
        var inspectButton = CreateOutlinedButton("检查网络配置", (_, _) => RunOperationAsync(null, "检查网络配置", InspectVirtualSwitchesAsync));
        inspectButton.Width = 126;
        // The operation label passed to RunOperationAsync differs from the button caption; only
        // the caption is visible on the button.
        var createButton = CreatePrimaryButton("创建/修复并保存映射", (_, _) => RunOperationAsync(null, "创建 Hyper-V 网络", CreateVirtualSwitchesAsync));
        createButton.Width = 178;
        var trafficGuardInspectButton = CreateOutlinedButton("检查限速驱动", (_, _) => RunOperationAsync(null, "检查限速驱动", InspectTrafficGuardAsync));
        trafficGuardInspectButton.Width = 132;
        var trafficGuardInstallButton = CreateOutlinedButton("安装/启用限速驱动", (_, _) => RunOperationAsync(null, "安装/启用限速驱动", InstallTrafficGuardFromManagerAsync));
        trafficGuardInstallButton.Width = 164;
        actionFlow.Controls.Add(inspectButton);
        actionFlow.Controls.Add(createButton);
        actionFlow.Controls.Add(trafficGuardInspectButton);
        actionFlow.Controls.Add(trafficGuardInstallButton);

        var hint = new Label
        {
            Text = "创建公网交换机会短暂重绑所选物理网卡。系统会拒绝覆盖同名但类型或绑定网卡不一致的交换机。成功后自动写入 extranet / intranet 两条 Agent 网络映射。",
            Dock = DockStyle.Top,
            AutoSize = true,
            MaximumSize = new Size(1000, 0),
            ForeColor = Color.FromArgb(216, 137, 22),
            Font = new Font("Microsoft YaHei UI", 8.4f),
            Padding = new Padding(0, 6, 0, 0)
        };
        // The button row and the warning hint share one auto-sized single-column panel, so the
        // hint stays directly under the buttons and takes one row of the card body.
        var actionPanel = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            ColumnCount = 1,
            Margin = new Padding(0, 0, 0, 8)
        };
        actionPanel.Controls.Add(actionFlow, 0, 0);
        actionPanel.Controls.Add(hint, 0, 1);
        // RowCount++ returns the old count as the new row index and then grows the table; the
        // matching AutoSize RowStyle keeps the new row sized to its content.
        var actionRow = body.RowCount++;
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.Controls.Add(actionPanel, 0, actionRow);

        UpdateNetworkMappingSummary();
        AddNoticeField(
            body,
            "当前网络映射",
            "网络映射由本步骤自动生成并写入 Agent 配置；一般不需要手工修改。",
            networkMappingSummary,
            74);
        AddAdvancedNetworkMappingField(body);
        return body;
    }

    /// <summary>
    /// Kept as an alias so callers building the switch card get the user-friendly layout.
    /// </summary>
    private Control BuildVirtualSwitchCard() => BuildVirtualSwitchCardUserFriendly();

    /// <summary>
    /// Fills in only blank names and keeps anything the user entered; the rebuild button in the
    /// advanced editor calls this too, so regenerated mappings never contain an empty switch name.
    /// </summary>
    private void EnsureDefaultVirtualSwitchNames()
    {
        if (string.IsNullOrWhiteSpace(externalSwitchName.Text))
            externalSwitchName.Text = "zenriza_extranet_vmswitch";
        if (string.IsNullOrWhiteSpace(internalSwitchName.Text))
            internalSwitchName.Text = "zenriza_intranet_vmswitch";
    }

    /// <summary>
    /// Every card body starts as this auto-growing single-column table, and the Add* helpers append
    /// rows to it.
    /// </summary>
    private static TableLayoutPanel NewCardBody() =>
        new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            ColumnCount = 1,
            Margin = new Padding(0)
        };

    /// <summary>
    /// Adds a collapsible editor for networkMappings. The editor starts hidden, with a toggle
    /// button to show or hide it and a button that regenerates the text from the current switch
    /// names.
    /// </summary>
    private void AddAdvancedNetworkMappingField(TableLayoutPanel body)
    {
        networkMappings.PlaceholderText = "每行一条：networkId | Hyper-V交换机名 | external或internal | VLAN ID";
        networkMappings.ScrollBars = ScrollBars.Both;
        networkMappings.WordWrap = false;

        var wrapper = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            ColumnCount = 1,
            Margin = new Padding(0, 0, 0, 18)
        };

        var title = new Label
        {
            Text = "高级网络映射",
            Dock = DockStyle.Top,
            Height = 24,
            ForeColor = UiTheme.TextPrimary,
            Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(0, 4, 0, 0),
            Margin = new Padding(0)
        };

        var editorPanel = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Visible = false,
            Padding = new Padding(0, 8, 0, 0)
        };

        var toggle = CreateSmallActionButton("显示高级网络映射", (_, _) =>
        {
            editorPanel.Visible = !editorPanel.Visible;
            // The handler finds its button through the Tag instead of the toggle variable. The Tag
            // is assigned just after creation, before any click can happen, so the lookup succeeds
            // and the caption follows the new visibility.
            foreach (Control control in actions.Controls)
            {
                if (control is Button button && button.Tag as string == "advanced-network-toggle")
                {
                    button.Text = editorPanel.Visible ? "隐藏高级网络映射" : "显示高级网络映射";
                    break;
                }
            }
        });
        toggle.Width = 152;
        toggle.Tag = "advanced-network-toggle";

        var rebuild = CreateSmallActionButton("按当前交换机重生成", (_, _) =>
        {
            EnsureDefaultVirtualSwitchNames();
            // Replaces the whole mapping text with exactly two lines using VLAN 0, discarding any
            // manual lines. The summary is refreshed at once, while the status text notes that it
            // takes effect only after saving.
            networkMappings.Text =
                $"extranet | {externalSwitchName.Text.Trim()} | external | 0" + Environment.NewLine +
                $"intranet | {internalSwitchName.Text.Trim()} | internal | 0";
            UpdateNetworkMappingSummary();
            SetStatus("已根据当前公网/内网交换机名重新生成高级网络映射；保存配置后生效。");
        });
        rebuild.Width = 156;

        actions.Controls.Add(toggle);
        actions.Controls.Add(rebuild);

        var chrome = CreateInputChrome(networkMappings, 116);
        chrome.Dock = DockStyle.Top;
        editorPanel.Controls.Add(chrome);

        var help = new Label
        {
            Text = "普通用户不需要打开这里。只有多交换机、VLAN 或 networkId 需要特殊调整时，才展开手工修改；格式错误会在保存配置时被拦截。",
            Dock = DockStyle.Top,
            AutoSize = true,
            MaximumSize = new Size(1000, 0),
            ForeColor = UiTheme.TextSecondary,
            Font = new Font("Microsoft YaHei UI", 8.4f),
            Padding = new Padding(0, 7, 0, 0)
        };

        // Rows are placed explicitly: title, buttons, hidden editor, help text.
        wrapper.Controls.Add(title, 0, 0);
        wrapper.Controls.Add(actions, 0, 1);
        wrapper.Controls.Add(editorPanel, 0, 2);
        wrapper.Controls.Add(help, 0, 3);
        var wrapperRow = body.RowCount++;
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.Controls.Add(wrapper, 0, wrapperRow);
    }

    /// <summary>
    /// Wraps a body in a rounded white card and appends it as a new auto-size row of the cards
    /// table.
    /// </summary>
    private void AddCard(TableLayoutPanel cards, string title, string description, Control body)
    {
        var row = cards.RowCount++;
        cards.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var panel = new RoundedPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            BackColor = Color.White,
            BorderColor = UiTheme.Border,
            CornerRadius = 12,
            Padding = new Padding(22, 18, 22, 18),
            Margin = new Padding(0, 0, 0, 16)
        };
        var heading = new Label
        {
            Text = title,
            Dock = DockStyle.Top,
            Height = 28,
            ForeColor = UiTheme.TextPrimary,
            Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };
        // With Dock = Top, the control added last is docked at the top. Adding body, then
        // subtitle, then heading therefore shows the heading first, the subtitle under it and the
        // body below.
        panel.Controls.Add(body);
        // A blank description leaves out the subtitle entirely, so the heading sits directly above
        // the body.
        if (!string.IsNullOrWhiteSpace(description))
        {
            var subtitle = new Label
            {
                Text = description,
                Dock = DockStyle.Top,
                AutoSize = true,
                ForeColor = UiTheme.TextSecondary,
                Font = new Font("Microsoft YaHei UI", 8.8f),
                MaximumSize = new Size(1000, 0),
                Padding = new Padding(0, 2, 0, 14)
            };
            panel.Controls.Add(subtitle);
        }
        panel.Controls.Add(heading);
        cards.Controls.Add(panel, 0, row);
    }

    private static void PrepareSwitchNameInput(TextBox textBox)
    {
        // 交换机名称包含下划线和数字，使用等宽字体避免用户把下划线误认为空格。
        textBox.Font = new Font("Consolas", 10f, FontStyle.Regular);
        textBox.ForeColor = UiTheme.TextPrimary;
    }

    /// <summary>
    /// Copies the trimmed value. A blank value leaves the clipboard unchanged and reports an error
    /// status instead.
    /// </summary>
    private void CopyTextBoxValue(TextBox textBox, string label)
    {
        var value = textBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            SetStatus(label + "为空，未复制。", true);
            return;
        }
        Clipboard.SetText(value);
        SetStatus(label + "已复制：" + value);
    }

    /// <summary>
    /// Builds a navigation button for one configuration page. Its key is stored in Tag and passed
    /// to SelectConfigurationPage on click, and the button is registered in pageButtons.
    /// </summary>
    private Button CreateWizardStepButton(string key, string title, string subtitle)
    {
        var button = new Button
        {
            Text = title + Environment.NewLine + subtitle,
            Tag = key,
            Width = 224,
            Height = 58,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = UiTheme.TextPrimary,
            Font = new Font("Microsoft YaHei UI", 9f),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(14, 0, 8, 0),
            Margin = new Padding(0, 0, 0, 6),
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false
        };
        button.FlatAppearance.BorderSize = 0;
        button.MouseEnter += (_, _) =>
        {
            // Hover colouring is skipped while the button shows the selection background, so
            // moving the mouse does not erase the selected look.
            if (button.BackColor != UiTheme.SelectionBackground)
                button.BackColor = UiTheme.HoverBackground;
        };
        button.MouseLeave += (_, _) =>
        {
            if (button.BackColor != UiTheme.SelectionBackground)
                button.BackColor = Color.White;
        };
        button.Click += (_, _) => SelectConfigurationPage(key);
        pageButtons.Add(button);
        return button;
    }

    /// <summary>
    /// Appends a labelled field as one auto-size row of body: a caption, the input wrapped by
    /// CreateInputChrome and a hint below it. The height, glyph, action and width parameters are
    /// passed to CreateInputChrome unchanged.
    /// </summary>
    private void AddField(
        TableLayoutPanel body,
        string label,
        string hint,
        Control input,
        int height = 40,
        string? actionGlyph = null,
        Action? action = null,
        int inputWidth = 0,
        string? secondActionGlyph = null,
        Action? secondAction = null)
    {
        var field = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            ColumnCount = 1,
            Margin = new Padding(0, 0, 0, 18)
        };
        // One AutoSize style for each of the three rows (caption, input, hint) so each row fits
        // its content.
        field.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        field.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        field.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var caption = new Label
        {
            Text = label,
            Dock = DockStyle.Top,
            Height = 24,
            ForeColor = UiTheme.TextPrimary,
            Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };
        var hintLabel = new Label
        {
            Text = hint,
            Dock = DockStyle.Top,
            AutoSize = true,
            MaximumSize = new Size(1000, 0),
            ForeColor = UiTheme.TextSecondary,
            Font = new Font("Microsoft YaHei UI", 8.4f),
            Padding = new Padding(0, 6, 0, 0)
        };
        field.Controls.Add(caption, 0, 0);
        field.Controls.Add(CreateInputChrome(input, height, actionGlyph, action, inputWidth, secondActionGlyph, secondAction), 0, 1);
        field.Controls.Add(hintLabel, 0, 2);
        // Same append pattern as the other helpers: take the current row count as the index, grow
        // the table and add an AutoSize style for the new row.
        var fieldRow = body.RowCount++;
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.Controls.Add(field, 0, fieldRow);
    }
}
