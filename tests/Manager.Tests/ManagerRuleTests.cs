/*
 * Checks, one at a time, the rules the manager's jobs depend on. Each invalid field value must
 * produce its own validation message, and an empty licence key must give a licence block that
 * observes and requires nothing. LogSanitizer must mask secrets in each of the listed shapes, and
 * LogCenterReader must group, normalise and classify raw log lines. Errors and timeouts from
 * ManagerForm's private PowerShell runner must translate into certificate advice. The form cases
 * go through the Harness; the rest call the static classes directly or by reflection.
 */
using System.Text.Json.Nodes;
using Xunit;
using ZenriZa.HyperV.Agent.Manager;
using static Manager.Tests.Harness;

namespace Manager.Tests;

/// <summary>The rules the manager's jobs rest on: validation, the licence block, log parsing and
/// redaction, and how PowerShell failures reach the certificate error text.</summary>
public class ManagerRuleTests
{
    /// <summary>
    /// Each case breaks one field of an otherwise valid form. The IP case has an octet over 255 and
    /// a prefix over 32, and VLAN 4095 is one past the allowed 0–4094. The remote HTTP case fails
    /// because the base configuration has no source CIDRs.
    /// </summary>
    [Theory]
    [InlineData("allowedCidrs", "10.0.0.300/33", "来源 IP/CIDR 无效：10.0.0.300/33")]
    [InlineData("apiSecret", "too-short", "API Secret 至少需要 32 个字符。")]
    [InlineData("licenseServerUrl", "http://licence.test/api/v1", "授权服务器地址配置无效")]
    [InlineData("bindUrl", "http://203.0.113.9:8790", "远程 HTTP 必须填写来源 IP/CIDR")]
    [InlineData("bindUrl", "https://203.0.113.9:8790", "当前选择 HTTPS 监听，但还没有 TLS 证书指纹")]
    [InlineData("consoleAllowedOrigins", "https://panel.example/viewer", "控制台允许来源不能包含账号、路径、查询参数或片段")]
    [InlineData("networkMappings", "extranet | sw_a | dmz | 0", "网络类型只能是 external 或 internal")]
    [InlineData("networkMappings", "extranet | sw_a | external | 4095", "VLAN ID 必须是 0–4094 之间的整数")]
    [InlineData("networkMappings", "extranet | sw_a", "网络映射格式必须为")]
    [InlineData("storageProfiles", "default | /srv/vm", "存储方案格式必须为")]
    public void Validate_reports_the_rule_a_field_breaks(string field, string value, string message)
    {
        WithForm(WriteConfig(BaseConfig()), form =>
        {
            Field<TextBox>(form, "apiKeyId").Text = "zenriza-rules";
            Field<TextBox>(form, "apiSecret").Text = new string('s', 40);
            // The field is set last, so it overrides the valid key and secret only when it is one
            // of them.
            Field<TextBox>(form, field).Text = value;
            Click(form, "finish", "验证配置");
            // The status must start with the failure heading, a CRLF and then that rule's message.
            Assert.StartsWith("验证配置失败：\r\n" + message, Status(form));
        });
    }

    [Fact]
    public void Without_a_licence_key_the_saved_block_observes_and_requires_nothing()
    {
        WithForm(WriteConfig(BaseConfig()), form =>
        {
            Field<TextBox>(form, "apiKeyId").Text = "zenriza-rules";
            Field<TextBox>(form, "apiSecret").Text = new string('s', 40);
            Assert.StartsWith("未填写 License Key：保存后 Agent 以 observe 模式运行", Field<Label>(form, "licenseSummary").Text);
            var license = ((JsonObject)Call(form, "BuildUpdatedRoot")!)["Agent"]!["License"]!;
            // With no key, the built block is disabled, in observe mode and requires nothing. Its
            // ServerUrl is a default, because the base License object is empty.
            Assert.False(license["Enabled"]!.GetValue<bool>());
            Assert.Equal("observe", license["Mode"]!.GetValue<string>());
            Assert.Equal("https://license.example/api/v1", license["ServerUrl"]!.GetValue<string>());
            Assert.False(license["RequireValidLicenseForProvision"]!.GetValue<bool>());
            // The page still shows the policy a key would bring.
            Assert.True(Field<CheckBox>(form, "licenseRequireProvision").Checked);
        });
    }

    /// <summary>
    /// The values after Authorization, apiSecret, password, -AdminPassword and "API Secret is" are
    /// replaced whole, including a quoted value that contains a space. X-Signature keeps its first
    /// eight characters and an ellipsis, both in header form and in JSON.
    /// </summary>
    [Theory]
    [InlineData("Authorization: Bearer tok.en-123", "Authorization: [REDACTED]")]
    [InlineData("Authorization=Basic dXNlcjpwYXNz", "Authorization=[REDACTED]")]
    [InlineData("{\"apiSecret\":\"abc\",\"n\":1}", "{\"apiSecret\":\"[REDACTED]\",\"n\":1}")]
    [InlineData("password: p@ss, next", "password: [REDACTED], next")]
    [InlineData("-AdminPassword 'p w' -Force", "-AdminPassword [REDACTED] -Force")]
    [InlineData("API Secret is abc123", "API Secret is [REDACTED]")]
    [InlineData("X-Signature: 0123456789abcdef", "X-Signature: 01234567…")]
    [InlineData("{\"X-Signature\":\"0123456789abcdef\"}", "{\"X-Signature\":\"01234567…\"}")]
    public void Log_lines_are_redacted(string line, string expected) =>
        Assert.Equal(expected, LogSanitizer.Sanitize(line));

    [Fact]
    public void Log_reader_groups_details_normalises_levels_and_categorises()
    {
        var directory = Path.Combine(Path.GetTempPath(), "manager-reader-" + Guid.NewGuid().ToString("N"));
        var logRoot = Path.Combine(directory, "logs");
        Directory.CreateDirectory(logRoot);
        var now = DateTimeOffset.Now;
        File.WriteAllLines(Path.Combine(logRoot, "agent.log"), new[]
        {
            "orphan line before any header",
            now.AddMinutes(-2).ToString("O") + " [WARN] ZenriZa.Net vlan 12 applied",
            "not-a-time [Error] ZenriZa.Net still detail",
            now.AddMinutes(-1).ToString("O") + " [Debug] ZenriZa.Api hmac nonce accepted"
        });
        // No LogRoot in the configuration: the agent's logs sit in "logs" beside it.
        var configPath = Path.Combine(directory, "appsettings.Production.json");
        // A configuration with an empty Agent object and no LogRoot.
        File.WriteAllText(configPath, "{\"Agent\":{}}");

        // Load is called directly, with no form.
        var result = LogCenterReader.Load(configPath, 100);
        Assert.Equal(Path.GetFullPath(logRoot), result.AgentLogRoot);
        var agent = result.Entries.Where(entry => entry.Source == "Agent").ToList();
        // Four lines become three entries: the orphan line stands alone, and the line whose time
        // does not parse joins the warning's Detail.
        Assert.Equal(3, agent.Count);
        // Newest first; a line with no header takes the file's own time.
        Assert.Equal(("orphan line before any header", "Agent 运行"), (agent[0].Message, agent[0].Category));
        // Debug is reported as Information, and this entry is classed as API and authentication.
        Assert.Equal(("Information", "API 与认证"), (agent[1].Level, agent[1].Category));
        // WARN is normalised to Warning.
        Assert.Equal(("Warning", "错误与警告"), (agent[2].Level, agent[2].Category));
        Assert.EndsWith("not-a-time [Error] ZenriZa.Net still detail", agent[2].Detail);
    }

    [Fact]
    public async Task PowerShell_failures_and_timeouts_reach_the_certificate_error_text()
    {
        // Runs a script through the private static runner with a timeout in seconds and returns
        // whatever the run throws.
        async Task<Exception> Failure(string script, int timeout)
        {
            var run = (Task<string>)Call(typeof(ManagerForm), "RunPowerShellAsync", script, timeout)!;
            return await Assert.ThrowsAnyAsync<Exception>(() => run);
        }
        string Translate(Exception exception) => (string)Call(typeof(ManagerForm), "TranslateCertificateRenewalError", exception.Message)!;

        // Successful output comes back as plain text without a trailing line break.
        var output = await (Task<string>)Call(typeof(ManagerForm), "RunPowerShellAsync", "'证书' + (1 + 1)", 60)!;
        Assert.Equal("证书2", output);
        var refused = await Failure("throw 'lego: connection refused'", 60);
        // The error message arrives as PowerShell CLIXML, not plain text, yet translation still
        // finds the connection refusal inside it.
        Assert.StartsWith("#< CLIXML", refused.Message);
        Assert.StartsWith("证书机构无法从公网访问本机 TCP 80。", Translate(refused));
        // A 30-second sleep against a 3-second timeout fails, and its message translates into the
        // HTTP-01 timeout advice.
        var slow = await Failure("Start-Sleep -Seconds 30", 3);
        Assert.StartsWith("证书机构在规定时间内没有完成 HTTP-01 验证", Translate(slow));
    }
}
