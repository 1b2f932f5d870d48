using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenriZa.HyperV.Agent.Manager;

internal sealed partial class ManagerForm
{
    private static readonly HttpClient AgentHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    private async Task RefreshHostMetricsAsync()
    {
        try
        {
            var response = await SendSignedAgentGetAsync("/api/v1/host/metrics");
            hostMetricsDisplay.Text = FormatJsonForDisplay(response.Body);
            SetStatus("宿主机监控已刷新：HTTP " + response.Status + " " + response.ReasonPhrase, response.Status >= 400);
            ManagerLog.Info("宿主机监控已刷新：HTTP " + response.Status + " " + response.ReasonPhrase);
        }
        catch (Exception exception) { ReportError("刷新宿主机监控", exception); }
    }

    private Task<AgentHttpResponse> SendSignedAgentGetAsync(string path) =>
        SendSignedAgentAsync(HttpMethod.Get, path, string.Empty);

    private Task<AgentHttpResponse> SendSignedAgentPostAsync(string path, string jsonBody) =>
        SendSignedAgentAsync(HttpMethod.Post, path, jsonBody);

    /// <summary>
    /// Signs the request the way the agent checks it: X-Signature is the hex HMAC-SHA256, keyed by
    /// the API secret, of "METHOD\npath\ntimestamp\nnonce\nsha256(body)". The key id and secret are
    /// the saved ones the running agent uses, not unsaved edits in the window.
    /// </summary>
    private async Task<AgentHttpResponse> SendSignedAgentAsync(HttpMethod method, string path, string body)
    {
        var baseUri = GetAgentBaseUri();
        var keyId = StringValue("ApiKeyId").Trim();
        if (string.IsNullOrWhiteSpace(keyId)) throw new InvalidOperationException("配置文件中没有 API Key ID，请先保存配置。");
        var secret = ReadSavedApiSecret();
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        var nonce = Guid.NewGuid().ToString("N");
        var bodyBytes = Encoding.UTF8.GetBytes(body);
        string bodyHash;
        using (var sha = SHA256.Create()) bodyHash = ToHex(sha.ComputeHash(bodyBytes));
        var canonical = method.Method.ToUpperInvariant() + "\n" + path + "\n" + timestamp + "\n" + nonce + "\n" + bodyHash;
        string signature;
        using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret))) signature = ToHex(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical)));

        using var request = new HttpRequestMessage(method, new Uri(baseUri, path));
        request.Headers.Add("X-Api-Key", keyId);
        request.Headers.Add("X-Timestamp", timestamp);
        request.Headers.Add("X-Nonce", nonce);
        request.Headers.Add("X-Signature", signature);
        if (method != HttpMethod.Get)
        {
            request.Content = new ByteArrayContent(bodyBytes);
            request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        }
        using var response = await AgentHttp.SendAsync(request);
        return new AgentHttpResponse((int)response.StatusCode, response.ReasonPhrase ?? string.Empty, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// The secret as saved: the DPAPI-protected value, or a legacy plain-text one.
    /// </summary>
    private string ReadSavedApiSecret()
    {
        var protectedSecret = StringValue("ApiSecretProtected");
        if (!string.IsNullOrWhiteSpace(protectedSecret))
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedSecret), null, DataProtectionScope.LocalMachine));
        var plain = StringValue("ApiSecret");
        if (!string.IsNullOrWhiteSpace(plain) && !plain.Equals("GENERATE_DURING_INSTALL", StringComparison.Ordinal)) return plain;
        throw new InvalidOperationException("配置文件中没有可用的 API Secret，请先输入 Secret 并保存配置。");
    }

    private static string ToHex(byte[] bytes) =>
        string.Concat(bytes.Select(value => value.ToString("x2", CultureInfo.InvariantCulture)));

    /// <summary>
    /// Indents JSON and keeps Chinese text readable; a body that is not JSON is shown as it came.
    /// </summary>
    private static string FormatJsonForDisplay(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return "（空响应）";
        try
        {
            return JsonNode.Parse(body)?.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }) ?? body;
        }
        catch (JsonException)
        {
            return body;
        }
    }

    /// <summary>
    /// A precheck answer (canProceed, blockingReasons, checks), at the top level or under "data",
    /// becomes a verdict, the blocking reasons and one line per check with its suggestion. Any
    /// other answer, such as the capability report, is shown as indented JSON.
    /// </summary>
    private static string FormatMigrationPrecheckForDisplay(string body)
    {
        JsonObject? root;
        try { root = JsonNode.Parse(body, new JsonNodeOptions { PropertyNameCaseInsensitive = true }) as JsonObject; }
        catch (JsonException) { return FormatJsonForDisplay(body); }
        var result = root?["checks"] is JsonArray ? root : root?["data"] as JsonObject;
        if (result?["checks"] is not JsonArray checks) return FormatJsonForDisplay(body);

        var lines = new List<string>
        {
            "预检结论：" + (NodeBool(result["canProceed"]) ? "可以迁移" : "暂不能迁移") +
            "（VM " + NodeText(result["vmRef"]) + " → " + NodeText(result["destinationHost"], "未指定") + "）"
        };
        if (result["blockingReasons"] is JsonArray reasons && reasons.Count > 0)
        {
            lines.Add("阻断原因：");
            lines.AddRange(reasons.Select(reason => "  - " + NodeText(reason)));
        }
        lines.Add("检查项：");
        foreach (var check in checks.OfType<JsonObject>())
        {
            lines.Add((NodeBool(check["passed"]) ? "  ✔ " : "  ✘ ") + "[" + NodeText(check["severity"]) + "] " +
                      NodeText(check["code"]) + "：" + NodeText(check["message"]));
            var suggestion = NodeText(check["suggestion"]);
            if (!NodeBool(check["passed"]) && !string.IsNullOrWhiteSpace(suggestion)) lines.Add("      建议：" + suggestion);
        }
        return string.Join(Environment.NewLine, lines);
    }
}
