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
            var pages = Field<Dictionary<string, Control>>(form, "configurationPages");
            var tabs = Field<List<Button>>(form, "pageButtons");
            Assert.Equal(new[] { "basic", "security", "network", "resources", "license", "health", "finish", "migration", "logs" }, pages.Keys);
            // 7 step buttons on the left and 9 tabs above the pages.
            Assert.Equal(16, tabs.Count);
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
                Assert.Contains(Field<Control>(form, field), Descendants(pages[page]));
            }

            string? helpTitle = null;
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
            Assert.Equal("", Field<TextBox>(form, "apiSecret").Text);
            Assert.Contains("Secret 已安全保存", Field<Label>(form, "secretStatus").Text);
            Assert.Equal("198.51.100.7/32\r\n203.0.113.0/24", Field<TextBox>(form, "allowedCidrs").Text.Replace(Environment.NewLine, "\r\n"));
            Assert.Equal("https://panel.example", Field<TextBox>(form, "consoleAllowedOrigins").Text);
            Assert.Equal("5", Field<NumericUpDown>(form, "maxAttempts").Text);
            Assert.Equal("extranet | zenriza_extranet_vmswitch | external | 0", Field<TextBox>(form, "networkMappings").Text);
            Assert.Contains("extranet → zenriza_extranet_vmswitch", Field<Label>(form, "networkMappingSummary").Text);

            File.Delete(path);
            Click(form, "finish", "重新加载配置");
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
            Assert.Equal("配置结构与安全规则验证通过；尚未写入文件。", Status(form));
        });
    }
}
