/*
 * Drives each user-facing job of the manager window through the Harness. Each test writes a
 * configuration, opens a real ManagerForm on it, clicks the button a user would click, and then
 * checks the status text, the field contents or the JSON the form builds. The tests reach private
 * fields by name and private methods such as SelectConfigurationPage and BuildUpdatedRoot by
 * reflection, so renaming those members breaks them. Tests that validate first set an API key id
 * and a 40-character secret, because the base configuration leaves both empty.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Xunit;
using ZenriZa.HyperV.Agent.Manager;
using static Manager.Tests.Harness;

namespace Manager.Tests;

/// <summary>One test per manager job, each started where its user starts it.</summary>
public class ManagerJobTests
{
    [Fact]
    public void M1_window_opens_and_every_step_and_tab_shows_its_page()
    {
        WithForm(WriteConfig(BaseConfig()), form =>
        {
            // configurationPages maps each page key to its panel. pageButtons holds every button
            // that switches pages, and each one keeps its page key in Tag.
            var pages = Field<Dictionary<string, Control>>(form, "configurationPages");
            var tabs = Field<List<Button>>(form, "pageButtons");
            // Assert.Equal compares the key sequences element by element, so the order of the
            // pages is checked as well as the set.
            Assert.Equal(new[] { "basic", "security", "network", "resources", "license", "health", "finish", "migration", "logs" }, pages.Keys);
            // 7 step buttons on the left and 9 tabs above the pages.
            Assert.Equal(16, tabs.Count);
            // Each button must show its own page and hide all the others, whatever page was
            // showing before.
            foreach (var tab in tabs)
            {
                tab.PerformClick();
                var key = (string)tab.Tag!;
                Assert.True(pages[key].Visible, key);
                Assert.Single(pages.Values, page => page.Visible);
            }

            // Pages 4 and 5 hold their declared controls.
            foreach (var (page, field) in new[]
                     {
                         ("resources", "storageProfiles"), ("resources", "storagePlanSummary"), ("resources", "templates"), ("resources", "templateScanDisplay"),
                         ("license", "licenseKey"), ("license", "licenseServerUrl"), ("license", "licenseRefreshMinutes"), ("license", "licenseGraceHours"),
                         ("license", "licenseEnabled"), ("license", "licenseMode"), ("license", "licenseRequireLiveMigration"), ("license", "licenseSummary"),
                         ("health", "hostMetricsDisplay")
                     })
            {
                // Descendants also searches nested panels, so a control may sit at any depth under
                // its page.
                Assert.Contains(Field<Control>(form, field), Descendants(pages[page]));
            }

            string? helpTitle = null;
            // helpTitle is read right after Click returns. That works because the help window is
            // modal: the click does not return until the handler has closed the window.
            OnNextDialog(dialog => { helpTitle = dialog.Text; dialog.Close(); });
            Click(form, "basic", "ⓘ  配置说明");
            Assert.Equal("ZenriZa Hyper-V Agent 配置说明", helpTitle);
        });
    }

    [Fact]
    public void M2_configuration_loads_into_the_fields_and_reload_reports_a_missing_file()
    {
        var root = BaseConfig();
        var agent = root["Agent"]!.AsObject();
        // Every value below differs from the base configuration, so each field's loading is
        // checked against a value of its own.
        agent["BindUrl"] = "https://node1.example:9443";
        agent["TlsCertificateThumbprint"] = "AB12";
        agent["ApiKeyId"] = "zenriza-node1";
        agent["ApiSecretProtected"] = "c2VjcmV0";
        agent["AllowedRemoteCidrs"] = new JsonArray("198.51.100.7/32", "203.0.113.0/24");
        agent["MaxAttempts"] = 5;
        agent["Console"]!["AllowedOrigins"] = new JsonArray("https://panel.example");
        var path = WriteConfig(root);
        WithForm(path, form =>
        {
            Assert.Equal(path, Field<TextBox>(form, "configPath").Text);
            Assert.Equal("https://node1.example:9443", Field<TextBox>(form, "bindUrl").Text);
            Assert.Equal("AB12", Field<TextBox>(form, "certificateThumbprint").Text);
            Assert.Equal("zenriza-node1", Field<TextBox>(form, "apiKeyId").Text);
            // The stored secret is not shown again; only secretStatus reports that a secret is
            // saved.
            Assert.Equal("", Field<TextBox>(form, "apiSecret").Text);
            Assert.Contains("Secret 已安全保存", Field<Label>(form, "secretStatus").Text);
            // The multi-line box joins list items with the platform newline, so the text is
            // normalised to CRLF before comparing.
            Assert.Equal("198.51.100.7/32\r\n203.0.113.0/24", Field<TextBox>(form, "allowedCidrs").Text.Replace(Environment.NewLine, "\r\n"));
            Assert.Equal("https://panel.example", Field<TextBox>(form, "consoleAllowedOrigins").Text);
            Assert.Equal("5", Field<NumericUpDown>(form, "maxAttempts").Text);
            // Each network is shown as one line, its fields joined by " | " in the order
            // NetworkId, SwitchName, NetworkRole, VlanId.
            Assert.Equal("extranet | zenriza_extranet_vmswitch | external | 0", Field<TextBox>(form, "networkMappings").Text);
            Assert.Contains("extranet → zenriza_extranet_vmswitch", Field<Label>(form, "networkMappingSummary").Text);

            // The file is deleted after the form has loaded, so the reload must go back to disk
            // and find nothing there.
            File.Delete(path);
            Click(form, "finish", "重新加载配置");
            // Failures appear in the status box as a heading, a CRLF and then the reason.
            Assert.StartsWith("加载配置失败：\r\n未找到 Agent 配置文件。", Status(form));
        });
    }

    [Fact]
    public void M3_validate_passes_a_good_configuration()
    {
        WithForm(WriteConfig(BaseConfig()), form =>
        {
            Field<TextBox>(form, "apiKeyId").Text = "zenriza-validate";
            Field<TextBox>(form, "apiSecret").Text = new string('s', 40);
            Click(form, "finish", "验证配置");
            // The status text confirms that validation writes nothing to the file.
            Assert.Equal("配置结构与安全规则验证通过；尚未写入文件。", Status(form));
        });
    }

    [Fact]
    public void M5_generates_shows_and_copies_the_api_key_and_secret()
    {
        WithForm(WriteConfig(BaseConfig()), form =>
        {
            var keyId = Field<TextBox>(form, "apiKeyId");
            var secret = Field<TextBox>(form, "apiSecret");
            // The secret box starts out masked.
            Assert.True(secret.UseSystemPasswordChar);
            Click(form, "security", "生成 Key ID 和 Secret");
            // The key id is "zenriza-" followed by 16 URL-safe characters. The secret is 64
            // URL-safe characters, well above the 32-character minimum.
            Assert.Matches("^zenriza-[A-Za-z0-9_-]{16}$", keyId.Text);
            Assert.Matches("^[A-Za-z0-9_-]{64}$", secret.Text);
            // Generating a secret unmasks it; the ◉ button masks it again.
            Assert.False(secret.UseSystemPasswordChar);
            Assert.Equal("已生成新的 API Key ID 和 API Secret。尚未写入配置文件。", Status(form));

            // The ◉ glyph in the secret's frame masks and unmasks it.
            var eye = secret.Parent!.Parent!.Controls.OfType<Button>().Single(button => button.Text == "◉");
            // The eye button sits two parents up from the secret's text box, beside the frame that
            // holds it.
            eye.PerformClick();
            Assert.True(secret.UseSystemPasswordChar);

            Click(form, "security", "复制 Secret");
            // Reading the clipboard works in this body because it runs on the STA UI thread.
            Assert.Equal(secret.Text, Clipboard.GetText());
            Click(form, "security", "复制 Key ID");
            Assert.Equal(keyId.Text, Clipboard.GetText());
            Assert.Equal("已将 API Key ID 复制到剪贴板。", Status(form));
        });
    }

    [Fact]
    public void M6_local_management_source_is_detected_summarised_and_merged()
    {
        // Takes the first IPv4 address on an adapter that is up, skipping loopback addresses and
        // any address whose first byte is 169. First throws if the machine has no such address.
        var local = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
            .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
            .Select(unicast => unicast.Address)
            .First(address => address.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(address) && address.GetAddressBytes()[0] != 169)
            .ToString();
        var root = BaseConfig();
        root["Agent"]!["BindUrl"] = "http://" + local + ":8790";
        root["Agent"]!["AllowedRemoteCidrs"] = new JsonArray("198.51.100.7/32");
        WithForm(WriteConfig(root), form =>
        {
            var summary = Field<Label>(form, "localManagementIpSummary");
            // Binding to this address lets the form recognise it as the local management source
            // and show it as a /32.
            Assert.StartsWith("已识别：" + local + "/32", summary.Text);

            Field<TextBox>(form, "apiKeyId").Text = "zenriza-manager";
            Field<TextBox>(form, "apiSecret").Text = new string('s', 40);
            Click(form, "finish", "验证配置");
            Assert.Equal("配置结构与安全规则验证通过；尚未写入文件。", Status(form));
            // Validation appends the local /32 after the configured source and also puts it in the
            // platform management list.
            Assert.Equal("198.51.100.7/32," + local + "/32", Field<TextBox>(form, "allowedCidrs").Text.Replace(Environment.NewLine, ","));
            Assert.Equal(local + "/32", Field<TextBox>(form, "platformManagementCidrs").Text);

            // Unchecking the box updates the summary at once, and the text says the existing
            // source list is left as it is.
            Field<CheckBox>(form, "autoIncludeLocalManagementIp").Checked = false;
            Assert.Equal("自动加入已关闭；现有来源列表保持不变。", summary.Text);
        });
    }

    [Fact]
    public void M10_storage_profiles_and_templates_load_and_come_back_in_what_validate_builds()
    {
        var root = BaseConfig();
        // ManifestRoot has no place in the five-field text line, yet it must come back in the
        // built JSON.
        root["Agent"]!["StorageProfiles"]![0]!["ManifestRoot"] = "/srv/manifests";
        // DisplayName is likewise absent from the text line but kept for its template.
        root["Agent"]!["Templates"] = JsonNode.Parse("""[{ "ImageCode": "win2022", "Path": "/srv/img/win2022.vhdx", "Sha256": "ab12", "DisplayName": "Windows 2022" }]""");
        WithForm(WriteConfig(root), form =>
        {
            var templates = Field<TextBox>(form, "templates");
            var summary = Field<TextBox>(form, "storagePlanSummary");
            Assert.Equal("default | /srv/vm | /srv/img | /srv/sys | /srv/data", Field<TextBox>(form, "storageProfiles").Text);
            // Each template is shown as ImageCode | Path | Sha256.
            Assert.Equal("win2022 | /srv/img/win2022.vhdx | ab12", templates.Text);
            Assert.StartsWith("存储方案 default：实例 /srv/vm；镜像 /srv/img；系统盘 /srv/sys；数据盘 /srv/data", summary.Text);

            Call(form, "SelectConfigurationPage", "resources");
            // A line without a hash is accepted. It comes back with an empty Sha256 and no
            // DisplayName, and the summary updates as soon as the text changes.
            templates.AppendText(Environment.NewLine + "ubuntu24 | /srv/img/ubuntu24.vhdx");
            Assert.Contains("旧版模板映射：2 条。", summary.Text);
            Field<TextBox>(form, "apiKeyId").Text = "zenriza-m10";
            Field<TextBox>(form, "apiSecret").Text = new string('s', 40);
            Click(form, "finish", "验证配置");
            Assert.Equal("配置结构与安全规则验证通过；尚未写入文件。", Status(form));

            // BuildUpdatedRoot is called directly so the test can compare the exact JSON,
            // including the order of properties.
            var agent = ((JsonObject)Call(form, "BuildUpdatedRoot")!)["Agent"]!;
            Assert.Equal("""[{"StorageProfileId":"default","InstanceRoot":"/srv/vm","ImageRoot":"/srv/img","SystemVhdRoot":"/srv/sys","DataVhdRoot":"/srv/data","ManifestRoot":"/srv/manifests"}]""",
                agent["StorageProfiles"]!.ToJsonString());
            Assert.Equal("""[{"ImageCode":"win2022","Path":"/srv/img/win2022.vhdx","Sha256":"ab12","DisplayName":"Windows 2022"},{"ImageCode":"ubuntu24","Path":"/srv/img/ubuntu24.vhdx","Sha256":""}]""",
                agent["Templates"]!.ToJsonString());
        });
    }

    [Fact]
    public void M11_licence_fields_load_and_come_back_in_what_validate_builds()
    {
        var root = BaseConfig();
        // The file asks for licensing off, observe mode and a refresh interval of 5000 minutes.
        root["Agent"]!["License"] = JsonNode.Parse("""
            { "Enabled": false, "Mode": "observe", "LicenseKey": "TEST-NOT-A-LICENCE", "ServerUrl": "https://licence.test/api/v1",
              "RefreshIntervalMinutes": 5000, "GracePeriodHours": 12 }
            """);
        WithForm(WriteConfig(root), form =>
        {
            Assert.Equal("TEST-NOT-A-LICENCE", Field<TextBox>(form, "licenseKey").Text);
            Assert.Equal("https://licence.test/api/v1", Field<TextBox>(form, "licenseServerUrl").Text);
            // The loaded 5000 comes back as 1440, because NumericUpDown holds its value inside its
            // range.
            Assert.Equal(1440, Field<NumericUpDown>(form, "licenseRefreshMinutes").Value);
            Assert.Equal(12, Field<NumericUpDown>(form, "licenseGraceHours").Value);
            // With a licence key present, the form shows licensing enabled, enforce mode and live
            // migration required, even though the file said otherwise.
            Assert.True(Field<CheckBox>(form, "licenseEnabled").Checked);
            Assert.Equal("enforce", Field<ComboBox>(form, "licenseMode").SelectedItem);
            Assert.True(Field<CheckBox>(form, "licenseRequireLiveMigration").Checked);
            Assert.StartsWith("已填写 License Key：保存后 Agent 以 enforce 模式校验授权", Field<Label>(form, "licenseSummary").Text);

            Field<TextBox>(form, "apiKeyId").Text = "zenriza-m11";
            Field<TextBox>(form, "apiSecret").Text = new string('s', 40);
            Click(form, "finish", "验证配置");
            Assert.Equal("配置结构与安全规则验证通过；尚未写入文件。", Status(form));
            // The built block adds fields the file did not have: startup jitter, HTTP timeout,
            // cache file name and every RequireValidLicenseFor flag, all of them true here.
            var license = ((JsonObject)Call(form, "BuildUpdatedRoot")!)["Agent"]!["License"]!;
            Assert.Equal(
                """{"Enabled":true,"Mode":"enforce","LicenseKey":"TEST-NOT-A-LICENCE","ServerUrl":"https://licence.test/api/v1","RefreshIntervalMinutes":1440,"StartupJitterSeconds":10,"HttpTimeoutSeconds":10,"GracePeriodHours":12,"CacheFileName":"license-cache.dat","RequireValidLicenseForProvision":true,"RequireValidLicenseForConsole":true,"RequireValidLicenseForBandwidth":true,"RequireValidLicenseForSecurityGroups":true,"RequireValidLicenseForLiveMigration":true}""",
                license.ToJsonString());
        });
    }

    [Fact]
    public void M15_log_centre_lists_filters_searches_follows_redacts_and_exports()
    {
        var root = BaseConfig();
        // A LogRoot of its own keeps this agent log apart from other tests.
        var logRoot = Path.Combine(Path.GetTempPath(), "manager-logs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(logRoot);
        root["Agent"]!["LogRoot"] = logRoot;
        var agentLog = Path.Combine(logRoot, "agent-today.log");
        // Entries are stamped a known number of minutes before now in round-trip format, so their
        // order is fixed: the warning is newest, then the error, then the start line.
        string At(int minutesAgo) => DateTimeOffset.Now.AddMinutes(-minutesAgo).ToString("O");
        File.WriteAllLines(agentLog, new[]
        {
            At(3) + " [Information] ZenriZa.Agent.Worker provisioning task taskid-777 started",
            At(2) + " [Error] ZenriZa.Agent.Security signature check failed apiSecret=hunter2-very-secret",
            "   at ZenriZa.Agent.Security.Check()",
            At(1) + " [Warning] ZenriZa.Agent.Network vswitch missing"
        });
        // Writes a line to the manager's own log, which the view lists with Source Manager, so
        // redaction is checked there too.
        ManagerLog.Info("manager-line password=manager-secret-value");
        var exportPath = Path.Combine(logRoot, "export.log");
        WithForm(WriteConfig(root), async form =>
        {
            Field<List<Button>>(form, "pageButtons").First(button => (string)button.Tag! == "logs").PerformClick();
            var view = Field<LogCenterView>(form, "logCenter");
            var grid = Field<DataGridView>(view, "grid");
            // Each grid row carries its LogCenterEntry in Tag, so reading the Tags does not depend
            // on the column layout.
            List<LogCenterEntry> Rows() => grid.Rows.Cast<DataGridViewRow>().Select(row => (LogCenterEntry)row.Tag!).ToList();
            // The view fills in after the tab is shown, so the test polls until the newest agent
            // line is listed.
            await Until(() => Rows().Any(entry => entry.Message.Contains("vswitch missing")));

            // Both formats are read, secrets are redacted, and a continuation line stays with its entry.
            var error = Rows().Single(entry => entry.Level == "Error" && entry.Source == "Agent");
            // The source class name is joined to the message with " · ", and only the secret's
            // value is replaced.
            Assert.Equal("ZenriZa.Agent.Security · signature check failed apiSecret=[REDACTED]", error.Message);
            // The indented stack line is added to the error's Detail instead of becoming a row of
            // its own.
            Assert.EndsWith("at ZenriZa.Agent.Security.Check()", error.Detail);
            Assert.Contains(Rows(), entry => entry.Source == "Manager" && entry.Message == "manager-line password=[REDACTED]");
            Assert.DoesNotContain(Rows(), entry => entry.Detail.Contains("hunter2") || entry.Detail.Contains("manager-secret-value"));

            Field<ComboBox>(view, "sourceFilter").SelectedItem = "Agent";
            Field<ComboBox>(view, "levelFilter").SelectedItem = "Error";
            // With both filters set, only the error row is left.
            Assert.Equal(new[] { error.Detail }, Rows().Select(entry => entry.Detail));
            Field<ComboBox>(view, "levelFilter").SelectedItem = "全部级别";
            Field<TextBox>(view, "searchBox").Text = "taskid-777";
            // The search result is awaited because the rows may not change in the same step. The
            // matching row is classed as a VM automation task.
            await Until(() => Rows().Count == 1);
            Assert.Equal("VM 自动化任务", Rows()[0].Category);
            Field<TextBox>(view, "searchBox").Text = "";
            // The source filter is still Agent, so clearing the search brings back the three agent
            // entries, not the manager line.
            await Until(() => Rows().Count == 3);

            // Following: a line written now shows up at the top, selected.
            File.AppendAllText(agentLog, At(0) + " [Information] ZenriZa.Agent.Worker follow-marker" + Environment.NewLine);
            // The newest entry is listed first, and following selects it.
            await Until(() => Rows()[0].Message.EndsWith("follow-marker"));
            Assert.True(grid.Rows[0].Selected);

            // The save dialog is handled before the export click because the click blocks until
            // the modal dialog closes. The suggested name starting with ZenriZa-Sanitized-Logs- is
            // replaced with the test path, and then the dialog is accepted.
            OnNextDialog(dialog =>
            {
                Descendants(dialog).OfType<ComboBox>().First(box => box.Text.StartsWith("ZenriZa-Sanitized-Logs-")).Text = exportPath;
                ((Button)dialog.AcceptButton).PerformClick();
            });
            Descendants(view).OfType<Button>().First(button => button.Text == "脱敏导出").PerformClick();
            // The export has been written by the time the click returns, so it can be read at
            // once.
            var exported = File.ReadAllText(exportPath);
            Assert.Contains("apiSecret=[REDACTED]", exported);
            Assert.DoesNotContain("hunter2", exported);
            // Four parts means exactly three later lines begin with "[".
            Assert.Equal(4, exported.Split(new[] { Environment.NewLine + "[" }, StringSplitOptions.None).Length);
        });
    }
}
