/*
 * Builds the main window of a manager for a Hyper-V agent's configuration, holding the input
 * controls that other parts of this partial class read and fill. The constructor styles the form,
 * fills the config path and default switch names, builds the layout, wires event handlers, loads
 * the configuration, and then starts the status and adapter refreshes without awaiting them. The
 * layout is a top bar above a body with a navigation column and a content area. The content area
 * hosts string-keyed pages, each hidden until SelectConfigurationPage shows it. Summary labels are
 * recomputed by handlers whenever the inputs they describe change.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace ZenriZa.HyperV.Agent.Manager;

internal sealed partial class ManagerForm : Form
{
    private const string AgentTaskName = "ZenriZa Hyper-V Agent";

    private const string DefaultLicenseServerUrl = "https://license.example/api/v1";
    /// <summary>
    /// Sixty minutes lies inside the 5–1440 range of licenseRefreshMinutes, so this default can be
    /// shown without clamping.
    /// </summary>
    private const int DefaultLicenseRefreshIntervalMinutes = 60;
    /// <summary>
    /// Seventy-two hours lies inside the 0–720 range of licenseGraceHours.
    /// </summary>
    private const int DefaultLicenseGracePeriodHours = 72;

    /// <summary>
    /// Set in the constructor from DiscoverAgentConfigPath and read lazily by the log view's
    /// lambda, so later edits to the path reach the log view.
    /// </summary>
    private readonly TextBox configPath = NewTextBox();
    private readonly TextBox bindUrl = NewTextBox();
    private readonly TextBox certificateThumbprint = NewTextBox();
    private readonly TextBox certificateRenewIp = NewTextBox();
    /// <summary>
    /// Checking this box rewrites the bind URL with HTTPS forced (see WireAccessEvents). Unchecking
    /// it does not change the URL's scheme back.
    /// </summary>
    private readonly CheckBox automaticCertificate = NewCheckBox("启用 HTTPS 自动证书（HTTP-01，推荐）");
    /// <summary>
    /// Text and colours are rewritten by UpdateAccessModeSummary on every bind URL or certificate
    /// change.
    /// </summary>
    private readonly Label accessModeSummary = new()
    {
        AutoSize = false,
        ForeColor = UiTheme.TextPrimary,
        BackColor = UiTheme.SelectionBackground,
        Padding = new Padding(12, 9, 12, 9),
        MinimumSize = new Size(0, 48)
    };
    private readonly TextBox apiKeyId = NewTextBox();
    private readonly TextBox apiSecret = NewTextBox(multiline: false, secret: true);
    private readonly CheckBox licenseEnabled = NewCheckBox("启用软件授权保护");
    private readonly ComboBox licenseMode = NewModePicker();
    private readonly Label licensePolicySummary = new()
    {
        AutoSize = false,
        ForeColor = UiTheme.TextPrimary,
        BackColor = UiTheme.SelectionBackground,
        Padding = new Padding(12, 9, 12, 9),
        MinimumSize = new Size(0, 54)
    };
    private readonly TextBox licenseKey = NewTextBox(multiline: false, secret: true);
    private readonly TextBox licenseServerUrl = NewTextBox();
    /// <summary>
    /// Limits the refresh interval to between 5 minutes and 1440 minutes, which is one day.
    /// </summary>
    private readonly NumericUpDown licenseRefreshMinutes = NewNumberInput(5, 1440);
    /// <summary>
    /// Limits the grace period to between 0 and 720 hours, which is thirty days; zero is allowed.
    /// </summary>
    private readonly NumericUpDown licenseGraceHours = NewNumberInput(0, 720);
    /// <summary>
    /// Each of the five feature checkboxes only refreshes the licence summary (see
    /// WireLicenseEvents); none changes which controls are enabled.
    /// </summary>
    private readonly CheckBox licenseRequireProvision = NewCheckBox("开通云主机");
    private readonly CheckBox licenseRequireConsole = NewCheckBox("HTML5 控制台");
    private readonly CheckBox licenseRequireBandwidth = NewCheckBox("带宽控制");
    private readonly CheckBox licenseRequireSecurityGroups = NewCheckBox("安全组");
    private readonly CheckBox licenseRequireLiveMigration = NewCheckBox("热迁移");
    private readonly Label licenseSummary = new()
    {
        AutoSize = false,
        ForeColor = UiTheme.TextPrimary,
        BackColor = UiTheme.SelectionBackground,
        Padding = new Padding(12, 9, 12, 9),
        MinimumSize = new Size(0, 58)
    };
    private readonly TextBox allowedCidrs = NewTextBox(multiline: true);
    private readonly TextBox platformManagementCidrs = NewTextBox(multiline: true);
    private readonly CheckBox autoIncludeLocalManagementIp = NewCheckBox(
        "自动加入本机管理 IPv4（推荐）");
    private readonly Label localManagementIpSummary = new()
    {
        AutoSize = false,
        ForeColor = UiTheme.TextPrimary,
        BackColor = UiTheme.SelectionBackground,
        Padding = new Padding(12, 8, 12, 8),
        MinimumSize = new Size(0, 48),
        TextAlign = ContentAlignment.MiddleLeft
    };
    private readonly TextBox consoleAllowedOrigins = NewTextBox(multiline: true);
    private readonly NumericUpDown maxAttempts = NewNumberInput(1, 5);
    private readonly NumericUpDown maxVmNics = NewNumberInput(1, 4);
    private readonly NumericUpDown maxDataDisks = NewNumberInput(0, 16);
    private readonly TextBox networkMappings = NewTextBox(multiline: true);
    private readonly Label networkMappingSummary = new()
    {
        AutoSize = false,
        ForeColor = UiTheme.TextPrimary,
        BackColor = UiTheme.SelectionBackground,
        Padding = new Padding(12, 0, 12, 0),
        MinimumSize = new Size(0, 58),
        TextAlign = ContentAlignment.MiddleLeft
    };
    private readonly TextBox externalSwitchName = NewTextBox();
    private readonly ComboBox externalAdapterName = NewAdapterPicker();
    private readonly TextBox internalSwitchName = NewTextBox();
    private readonly TextBox storageProfiles = NewTextBox(multiline: true);
    private readonly TextBox storagePlanSummary = NewTextBox(multiline: true, readOnly: true);
    private readonly TextBox templates = NewTextBox(multiline: true);
    private readonly TextBox templateScanDisplay = NewTextBox(multiline: true, readOnly: true);
    private readonly TextBox hostMetricsDisplay = NewTextBox(multiline: true, readOnly: true);
    private readonly TextBox migrationVmRef = NewTextBox();
    private readonly TextBox migrationDestinationHost = NewTextBox();
    private readonly TextBox migrationDestinationStorageRoot = NewTextBox();
    private readonly CheckBox migrationProbeDestination =
        NewCheckBox("同时探测目标宿主机");
    private readonly TextBox migrationSwitchMappings =
        NewTextBox(multiline: true);
    private readonly TextBox migrationResultDisplay =
        NewTextBox(multiline: true, readOnly: true);
    private readonly Label secretStatus = new()
    {
        AutoSize = false,
        ForeColor = UiTheme.Success,
        BackColor = UiTheme.SuccessSoft,
        Padding = new Padding(12, 9, 12, 9),
        MinimumSize = new Size(0, 42)
    };
    private readonly TextBox status = new()
    {
        Multiline = true,
        ReadOnly = true,
        Dock = DockStyle.Fill,
        ScrollBars = ScrollBars.Both,
        WordWrap = false,
        BackColor = Color.White,
        ForeColor = Color.MidnightBlue,
        BorderStyle = BorderStyle.FixedSingle
    };
    private JsonObject? loadedRoot;
    private JsonObject? loadedAgent;
    private readonly List<Button> actionButtons = [];
    private readonly List<Button> pageButtons = [];
    /// <summary>
    /// Maps page keys to their controls with ordinal matching. Dictionary.Add throws on a repeated
    /// key, so every page key passed to AddConfigurationPage and AddStandalonePage must be unique.
    /// </summary>
    private readonly Dictionary<string, Control> configurationPages = new(
        StringComparer.Ordinal);
    /// <summary>
    /// These fields are assigned inside BuildLayout's call chain during the constructor; until then
    /// they hold null despite the null-forgiving initialiser.
    /// </summary>
    private LogCenterView logCenter = null!;
    private Control resultPanel = null!;
    private Control footerActions = null!;
    private Label contentTitle = null!;
    private Label contentSubtitle = null!;
    private Button configurationHelp = null!;
    private bool operationInProgress;

    public ManagerForm()
    {
        Text = "ZenriZa Hyper-V Agent Manager";
        Width = 1440;
        Height = 930;
        MinimumSize = new Size(1180, 760);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Microsoft YaHei UI", 9F);
        BackColor = UiTheme.PageBackground;
        DoubleBuffered = true;
        var icon = ManagerAssets.LoadApplicationIcon();
        if (icon is not null)
        {
            Icon = icon;
        }

        // Paints through an off-screen buffer and repaints the whole form on resize, which limits
        // flicker from the custom Paint handlers. UpdateStyles applies the flags straight away.
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw,
            true);
        UpdateStyles();

        // The path is filled before BuildLayout, so the page built there already has it when first
        // shown.
        configPath.Text = DiscoverAgentConfigPath();
        EnsureDefaultVirtualSwitchNames();
        BuildLayout();
        // Handlers are wired before LoadConfiguration, so any values it assigns to these controls
        // raise the handlers and bring the summaries up to date.
        WireAccessEvents();
        WireLicenseEvents();
        networkMappings.TextChanged += (_, _) => UpdateNetworkMappingSummary();
        LoadConfiguration();
        // Both tasks are discarded rather than awaited, so the form appears while they run. An
        // exception inside either stays in its task instead of reaching the constructor.
        _ = RefreshAgentStatusAsync();
        _ = LoadPhysicalAdaptersAsync();
    }

    private void WireLicenseEvents()
    {
        // Turning licensing on or off and changing the mode both update which enforcement controls
        // apply; the other licence inputs only change the summary text.
        licenseEnabled.CheckedChanged += (_, _) =>
        {
            UpdateLicenseEnforcementControls();
            UpdateLicenseSummary();
        };
        licenseMode.SelectedIndexChanged += (_, _) =>
        {
            UpdateLicenseEnforcementControls();
            UpdateLicenseSummary();
        };
        licenseKey.TextChanged += (_, _) => UpdateLicenseSummary();
        licenseServerUrl.TextChanged += (_, _) => UpdateLicenseSummary();
        licenseRefreshMinutes.ValueChanged += (_, _) => UpdateLicenseSummary();
        licenseGraceHours.ValueChanged += (_, _) => UpdateLicenseSummary();
        licenseRequireProvision.CheckedChanged += (_, _) => UpdateLicenseSummary();
        licenseRequireConsole.CheckedChanged += (_, _) => UpdateLicenseSummary();
        licenseRequireBandwidth.CheckedChanged += (_, _) => UpdateLicenseSummary();
        licenseRequireSecurityGroups.CheckedChanged += (_, _) => UpdateLicenseSummary();
        licenseRequireLiveMigration.CheckedChanged += (_, _) => UpdateLicenseSummary();
    }

    private void WireAccessEvents()
    {
        // The URL is rewritten only when focus leaves the box, not on every keystroke. TextChanged
        // only refreshes the two summaries, so a half-typed value is never replaced while the user
        // types.
        bindUrl.Leave += (_, _) => NormalizeBindUrlField();
        bindUrl.TextChanged += (_, _) =>
        {
            UpdateAccessModeSummary();
            UpdateLocalManagementIpSummary();
        };
        autoIncludeLocalManagementIp.CheckedChanged +=
            (_, _) => UpdateLocalManagementIpSummary();
        // Forces HTTPS as soon as the box is checked. The summary is refreshed in both directions
        // because the certificate text depends on the checkbox.
        automaticCertificate.CheckedChanged += (_, _) =>
        {
            if (automaticCertificate.Checked)
            {
                NormalizeBindUrlField(forceHttps: true);
            }
            UpdateAccessModeSummary();
        };
    }

    /// <summary>
    /// Replaces the bind URL text with the endpoint's PublicBaseUrl when NormalizeAccessEndpoint
    /// succeeds. Scheme forcing applies when either the caller asks for it or the
    /// automatic-certificate box is checked.
    /// </summary>
    private void NormalizeBindUrlField(bool forceHttps = false)
    {
        try
        {
            var endpoint = NormalizeAccessEndpoint(
                bindUrl.Text,
                forceHttps || automaticCertificate.Checked);
            // This assignment raises TextChanged, which already refreshes both summaries; the
            // explicit call afterwards repeats the access summary.
            bindUrl.Text = endpoint.PublicBaseUrl;
            UpdateAccessModeSummary();
        }
        catch
        {
            // Save-time validation reports the precise error. Do not replace a
            // partially edited value during this recovery-oriented label update.
            UpdateAccessModeSummary();
        }
    }

    private void UpdateAccessModeSummary()
    {
        try
        {
            // Parses the same way as NormalizeBindUrlField but leaves the text box alone, so the
            // label can show the result without altering what the user typed.
            var endpoint = NormalizeAccessEndpoint(
                bindUrl.Text,
                automaticCertificate.Checked);
            var hostType = endpoint.IsIpAddress ? "公网 IPv4/IP 地址" : "域名";
            var modeText = endpoint.Uri.Scheme == Uri.UriSchemeHttps
                ? "HTTPS 安全模式（推荐）"
                : "HTTP 兼容模式（无需证书）";
            var automaticText = automaticCertificate.Checked
                ? "已启用自动证书续签（HTTP-01）"
                : "未启用自动证书";
            accessModeSummary.Text = $"{modeText}；主机类型：{hostType}；{automaticText}。";
            // An HTTPS scheme selects the success colours and anything else the warning colours;
            // the label's text and colour always follow the same scheme test.
            var secure = endpoint.Uri.Scheme == Uri.UriSchemeHttps;
            accessModeSummary.ForeColor = secure
                ? UiTheme.Success
                : UiTheme.Warning;
            accessModeSummary.BackColor = secure
                ? UiTheme.SuccessSoft
                : UiTheme.WarningSoft;
        }
        catch
        {
            accessModeSummary.Text = "监听地址尚未形成有效 URL；保存时会进行严格校验。";
            accessModeSummary.ForeColor = UiTheme.Warning;
            accessModeSummary.BackColor = UiTheme.WarningSoft;
        }
    }

    private void BuildLayout()
    {
        // Layout is suspended while the nested panels are added, so the form lays them out once at
        // ResumeLayout instead of after each Add.
        SuspendLayout();

        TableLayoutPanel root = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = UiTheme.PageBackground
        };
        // Two rows: a fixed 58-pixel top bar, and a body that takes all remaining height.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        root.Controls.Add(BuildTopBar(), 0, 0);

        TableLayoutPanel body = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            BackColor = UiTheme.PageBackground,
            Padding = new Padding(12, 0, 12, 12)
        };
        // The navigation column is fixed at 246 pixels and the content column takes the rest of
        // the width.
        body.ColumnStyles.Add(
            new ColumnStyle(SizeType.Absolute, 246));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        body.Controls.Add(BuildNavigation(), 0, 0);
        body.Controls.Add(BuildMainContent(), 1, 0);
        root.Controls.Add(body, 0, 1);

        Controls.Add(root);
        ResumeLayout();
    }

    private Panel BuildTopBar()
    {
        Panel bar = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(18, 10, 18, 10)
        };
        // Draws a one-pixel border along the bottom edge; Height - 1 keeps the line inside the
        // panel's client area.
        bar.Paint += (_, args) =>
        {
            using var pen = new Pen(UiTheme.Border);
            args.Graphics.DrawLine(
                pen,
                0,
                bar.Height - 1,
                bar.Width,
                bar.Height - 1);
        };

        BrandMark mark = new()
        {
            Dock = DockStyle.Left,
            Width = 30,
            Margin = new Padding(0, 0, 10, 0)
        };
        Label title = new()
        {
            Text = "ZenriZa Hyper-V Agent Manager",
            Dock = DockStyle.Left,
            AutoSize = true,
            Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
            ForeColor = UiTheme.TextPrimary,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 5, 0, 0)
        };
        // WinForms docks the last-added control first, so the mark, added after the title, takes
        // the far left edge and the title sits to its right.
        bar.Controls.Add(title);
        bar.Controls.Add(mark);

        return bar;
    }

    private Control BuildNavigation()
    {
        Panel navigation = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(10),
            Margin = new Padding(0, 0, 12, 0)
        };
        navigation.Paint += (_, args) =>
        {
            using var pen = new Pen(UiTheme.Border);
            // Width - 1 and Height - 1 keep the right and bottom edges of the outline inside the
            // panel.
            args.Graphics.DrawRectangle(pen, 0, 0, navigation.Width - 1,
                navigation.Height - 1);
        };

        FlowLayoutPanel items = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(0, 8, 0, 0)
        };
        // These keys must match the keys registered in BuildMainContent. The "migration" and
        // "logs" pages get no step button here.
        items.Controls.Add(CreateWizardStepButton("basic", "1  基础访问", "监听地址 / 访问模式 / 证书"));
        items.Controls.Add(CreateWizardStepButton("security", "2  安全认证", "API 密钥 / 来源白名单"));
        items.Controls.Add(CreateWizardStepButton("network", "3  Hyper-V 网络", "公网网卡 / 虚拟交换机"));
        items.Controls.Add(CreateWizardStepButton("resources", "4  存储与模板", "存储方案 / 模板扫描"));
        items.Controls.Add(CreateWizardStepButton("license", "5  软件授权", "License Key / 授权状态"));
        items.Controls.Add(CreateWizardStepButton("health", "6  健康检查", "Agent / 控制台 / 日志"));
        items.Controls.Add(CreateWizardStepButton("finish", "7  保存生效", "验证 / 保存 / 重启"));
        navigation.Controls.Add(items);

        // The illustration docks to the top of this bottom panel and the version label to its
        // bottom, inside a fixed 196-pixel area.
        Panel legal = new()
        {
            Dock = DockStyle.Bottom,
            Height = 196,
            Padding = new Padding(12, 6, 12, 12)
        };
        legal.Controls.Add(new ShieldIllustration
        {
            Dock = DockStyle.Top,
            Height = 104
        });
        legal.Controls.Add(new Label
        {
            Text = $"ZenriZa Hyper-V Agent\r\nv{GetApplicationVersion()}\r\n© 2026 ZenriZa",
            Dock = DockStyle.Bottom,
            Height = 58,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = UiTheme.TextSecondary,
            Font = new Font("Microsoft YaHei UI", 8.5F)
        });
        navigation.Controls.Add(legal);
        return navigation;
    }

    private Control BuildMainContent()
    {
        Panel content = new()
        {
            Dock = DockStyle.Fill,
            BackColor = UiTheme.PageBackground,
            Padding = new Padding(8, 0, 0, 0)
        };

        // Every page is added to this one host and starts hidden; only the selected page is
        // visible.
        Panel pageHost = new()
        {
            Dock = DockStyle.Fill,
            BackColor = UiTheme.PageBackground,
            Padding = new Padding(0, 0, 0, 12)
        };

        AddConfigurationPage(pageHost, "basic",
            ("第 1 步：基础访问",
                "先确定 Agent 怎么被访问：本机测试可用 HTTP，正式接业务系统推荐 HTTPS。",
                BuildBasicCard()));
        AddConfigurationPage(pageHost, "security",
            ("第 2 步：安全认证",
                "生成 API Key / Secret，并设置允许访问 Agent 的业务系统来源。",
                BuildAuthenticationCard()),
            ("业务系统来源",
                "来源 IP、控制台 Origin 和平台管理 SSH 来源都在这里配置。",
                BuildSecurityCard()));
        AddConfigurationPage(pageHost, "network",
            ("第 3 步：Hyper-V 网络",
                "选择公网物理网卡，检查或创建公网/内网虚拟交换机。",
                BuildVirtualSwitchCard()));
        AddConfigurationPage(pageHost, "resources",
            ("第 4 步：存储与模板",
                "设置 VPS 文件存放位置，扫描系统镜像模板。",
                BuildResourceCard()));
        AddConfigurationPage(pageHost, "license",
            ("第 5 步：软件授权",
                "前 1～4 步不依赖授权；填入 License Key 后，Agent 才启用正式授权保护。",
                BuildLicenseCard()));
        AddConfigurationPage(pageHost, "health",
            ("第 6 步：健康检查",
                "检查 Agent 运行状态、HTML5 控制台和日志。",
                BuildHealthCheckCard()),
            ("宿主机监控",
                "只读查看 Agent 返回的宿主机监控数据。",
                BuildHostMetricsCard()));
        AddConfigurationPage(pageHost, "finish",
            ("第 7 步：保存生效",
                "最后统一验证、保存配置、应用防火墙并重启 Agent。",
                BuildFinishCard()));
        // Registered like the wizard pages but reached without a numbered navigation step.
        AddConfigurationPage(pageHost, "migration",
            ("热迁移预检",
                "第一阶段只检查源宿主机、目标宿主机、交换机映射和目标存储，不执行迁移动作。",
                BuildLiveMigrationCard()));

        // The lambda reads configPath.Text on each call instead of capturing its current value, so
        // a path edited later is still used.
        logCenter = new LogCenterView(() => configPath.Text);
        AddStandalonePage(pageHost, "logs", logCenter);

        // The fill host is added before the other content panels. WinForms lays out the last-added
        // docked control first, so the host takes only the space the later panels leave.
        content.Controls.Add(pageHost);
        resultPanel = BuildResultPanel();
        footerActions = BuildFooterActions();
        content.Controls.Add(resultPanel);
        content.Controls.Add(footerActions);
        content.Controls.Add(BuildPageTabs());
        content.Controls.Add(BuildContentHeader());
        // Called only after every page is registered, because all pages start hidden and this call
        // is what makes the first one visible.
        SelectConfigurationPage("basic");
        return content;
    }

    /// <summary>
    /// Stacks each card in a one-column, auto-sizing table, wraps the table in a hidden
    /// smooth-scrolling panel, and registers that panel under the key. Passing no cards still
    /// registers an empty page.
    /// </summary>
    private void AddConfigurationPage(Panel host, string key,
        params (string Title, string Subtitle, Control Body)[] cards)
    {
        // The scroll panel starts hidden so that only SelectConfigurationPage decides which page
        // is shown.
        SmoothScrollPanel scroll = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 0, 0, 12),
            Visible = false
        };
        TableLayoutPanel root = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            Padding = new Padding(0, 0, 0, 8)
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Cards appear top to bottom in argument order; for example, the security page shows
        // authentication before the source allow-lists.
        foreach (var (title, subtitle, body) in cards)
        {
            AddCard(root, title, subtitle, body);
        }

        scroll.SetContent(root);

        configurationPages.Add(key, scroll);
        host.Controls.Add(scroll);
    }

    /// <summary>
    /// Unlike the configuration pages, this control is not wrapped in a scroll panel; it fills the
    /// host itself and starts hidden, so it must handle its own scrolling.
    /// </summary>
    private void AddStandalonePage(Panel host, string key, Control page)
    {
        page.Dock = DockStyle.Fill;
        page.Visible = false;
        configurationPages.Add(key, page);
        host.Controls.Add(page);
    }
}
