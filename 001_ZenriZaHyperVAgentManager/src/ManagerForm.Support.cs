using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZenriZa.HyperV.Agent.Manager;

internal sealed partial class ManagerForm
{
    /// <summary>
    /// Shows a result in the shared "操作结果 / 错误提示" box; errors are drawn in red.
    /// </summary>
    private void SetStatus(string text, bool isError = false)
    {
        status.ForeColor = isError ? Color.Firebrick : UiTheme.TextPrimary;
        status.Text = text;
    }

    /// <summary>
    /// Logs the full exception and shows the operation, the message and where the log is.
    /// </summary>
    private void ReportError(string operation, Exception exception)
    {
        ManagerLog.Error(operation, exception);
        SetStatus(operation + "失败：\r\n" + exception.Message + "\r\n详细日志：" + ManagerLog.CurrentLogPath, true);
    }

    /// <summary>
    /// Runs a script in a new powershell.exe with errors made terminating, and returns its standard
    /// output. A non-zero exit throws with the error stream as PowerShell wrote it (CLIXML when the
    /// script is passed encoded), and a run past the timeout is killed and throws "执行超过".
    /// </summary>
    private static async Task<string> RunPowerShellAsync(string script, int timeoutSeconds = 120)
    {
        // UTF-8 output keeps Chinese text intact through the redirected pipes.
        var fullScript = "$ErrorActionPreference = 'Stop'\n" +
                         "[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false\n" +
                         "$OutputEncoding = [Console]::OutputEncoding\n" +
                         script;
        var startInfo = new ProcessStartInfo("powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " +
            Convert.ToBase64String(Encoding.Unicode.GetBytes(fullScript)))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false)
        };
        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        process.Exited += (_, _) => exited.TrySetResult(true);
        process.Start();
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (await Task.WhenAny(exited.Task, Task.Delay(TimeSpan.FromSeconds(timeoutSeconds))) != exited.Task)
        {
            try { process.Kill(); } catch (InvalidOperationException) { }
            throw new TimeoutException("PowerShell 执行超过 " + timeoutSeconds.ToString(CultureInfo.InvariantCulture) + " 秒，已终止。");
        }
        process.WaitForExit();
        var outputText = await output;
        var errorText = await error;
        if (process.ExitCode != 0)
        {
            var message = !string.IsNullOrWhiteSpace(errorText) ? errorText.Trim()
                : !string.IsNullOrWhiteSpace(outputText) ? outputText.Trim()
                : "PowerShell 退出代码 " + process.ExitCode.ToString(CultureInfo.InvariantCulture) + "。";
            throw new InvalidOperationException(message);
        }
        return outputText.Trim();
    }

    /// <summary>
    /// Escapes text for a single-quoted PowerShell literal. PowerShell also ends such a literal at
    /// typographic single quotes, so those are doubled too.
    /// </summary>
    private static string QuotePowerShell(string value) =>
        Regex.Replace(value ?? string.Empty, "['\u2018\u2019\u201A\u201B]", "$0$0");

    /// <summary>
    /// The non-blank lines of a multi-line box, trimmed.
    /// </summary>
    private static List<string> Lines(string value) =>
        (value ?? string.Empty).Split(["\r\n", "\n", "\r"], StringSplitOptions.None)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToList();

    /// <summary>
    /// Accepts what the agent accepts for a source entry: an IPv4 address, alone (/32) or with a
    /// prefix length of 0–32.
    /// </summary>
    private static void ValidateCidr(string value)
    {
        var parts = (value ?? string.Empty).Trim().Split('/');
        var valid = parts.Length is 1 or 2
                    && IPAddress.TryParse(parts[0].Trim(), out var address)
                    && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                    && (parts.Length == 1 || int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var prefix) && prefix <= 32);
        if (!valid)
        {
            throw new InvalidOperationException("来源 IP/CIDR 无效：" + value + "。请填写 IPv4 地址或 CIDR，例如 10.10.10.20/32。");
        }
    }

    private static JsonArray ToJsonArray(IEnumerable<string> values) =>
        new(values.Select(value => (JsonNode?)JsonValue.Create(value)).ToArray());

    private static JsonArray ToJsonArray(IEnumerable<JsonNode> values) =>
        new(values.Select(value => (JsonNode?)(value.Parent is null ? value : value.DeepClone())).ToArray());

    /// <summary>
    /// Parses the network mapping lines "networkId | Hyper-V 交换机名 | external 或 internal | VLAN ID".
    /// </summary>
    private List<JsonObject> ParseNetworks(string value)
    {
        const string format = "网络映射格式必须为：networkId | Hyper-V交换机名 | external或internal | VLAN ID。错误行：";
        var result = new List<JsonObject>();
        foreach (var line in Lines(value))
        {
            var parts = line.Split('|', StringSplitOptions.TrimEntries);
            if (parts.Length != 4 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]))
                throw new InvalidOperationException(format + line);
            var role = parts[2].ToLowerInvariant();
            if (role is not ("external" or "internal"))
                throw new InvalidOperationException("网络类型只能是 external 或 internal。错误行：" + line);
            // 4094 is the highest usable 802.1Q VLAN ID; 0 means untagged.
            if (!int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out var vlan) || vlan > 4094)
                throw new InvalidOperationException("VLAN ID 必须是 0–4094 之间的整数。错误行：" + line);
            result.Add(new JsonObject
            {
                ["NetworkId"] = parts[0],
                ["SwitchName"] = parts[1],
                ["NetworkRole"] = role,
                ["VlanId"] = vlan
            });
        }
        return result;
    }

    /// <summary>
    /// Parses "StorageProfileId | InstanceRoot | ImageRoot | SystemVhdRoot | DataVhdRoot" lines, the
    /// reverse of ReadStorageProfiles. Other keys of a profile already in the loaded configuration
    /// (same id) are kept.
    /// </summary>
    private List<JsonObject> ParseStorageProfiles(string value) =>
        ParseRows(value, loadedAgent?["StorageProfiles"] as JsonArray,
            "存储方案格式必须为：StorageProfileId | 实例目录 | 镜像目录 | 系统盘目录 | 数据盘目录。错误行：",
            5, "StorageProfileId", "InstanceRoot", "ImageRoot", "SystemVhdRoot", "DataVhdRoot");

    /// <summary>
    /// Parses "ImageCode | Path | Sha256" lines (the hash may be left out). Each line keeps the
    /// other settings of the existing template with the same image code.
    /// </summary>
    private static List<JsonObject> ParseTemplates(string value, JsonArray? existing) =>
        ParseRows(value, existing,
            "模板映射格式必须为：ImageCode | 模板路径 | SHA256（可选）。错误行：",
            2, "ImageCode", "Path", "Sha256");

    private static List<JsonObject> ParseRows(string value, JsonArray? existing, string formatError, int requiredColumns, params string[] names)
    {
        var result = new List<JsonObject>();
        foreach (var line in Lines(value))
        {
            var parts = line.Split('|', StringSplitOptions.TrimEntries);
            if (parts.Length < requiredColumns || parts.Length > names.Length || parts.Take(requiredColumns).Any(string.IsNullOrWhiteSpace))
                throw new InvalidOperationException(formatError + line);
            var item = existing?.OfType<JsonObject>()
                .FirstOrDefault(candidate => string.Equals(NodeText(candidate[names[0]]), parts[0], StringComparison.OrdinalIgnoreCase))
                ?.DeepClone().AsObject() ?? new JsonObject();
            for (var index = 0; index < names.Length; index++)
                item[names[index]] = index < parts.Length ? parts[index] : string.Empty;
            result.Add(item);
        }
        return result;
    }

    private static int ParseRange(string text, string label, int min, int max)
    {
        if (!int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value < min || value > max)
            throw new InvalidOperationException(label + "必须是 " + min.ToString(CultureInfo.InvariantCulture) + "–" + max.ToString(CultureInfo.InvariantCulture) + " 之间的整数。");
        return value;
    }

    /// <summary>
    /// Unparsable text gives the fallback; a number outside the range is pulled to its nearer end.
    /// </summary>
    private static decimal ClampDecimal(string text, decimal min, decimal max, decimal fallback) =>
        decimal.TryParse((text ?? string.Empty).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? Math.Min(max, Math.Max(min, value))
            : fallback;
}
