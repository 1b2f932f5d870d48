/*
 * Runs the management PowerShell script as a child process for one request and turns its output
 * into progress callbacks and one result. The envelope JSON goes in on standard input. The script
 * answers on standard output with one JSON object per line, tagged progress or result. Standard
 * error is drained alongside; after masking and truncation it becomes the failure message when the
 * script exits non-zero. Any exception kills the child's process tree before it propagates.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenriZa.HyperV.Agent.Contracts;
using Microsoft.Extensions.Options;

namespace ZenriZa.HyperV.Agent.Services;

public sealed class PowerShellManagementExecutor
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    private readonly AgentOptions options;
    private readonly ILogger<PowerShellManagementExecutor> logger;

    public PowerShellManagementExecutor(IOptions<AgentOptions> configuredOptions, ILogger<PowerShellManagementExecutor> logger)
    {
        options = configuredOptions.Value;
        this.logger = logger;
    }

    public async Task<ManagementResult> RunAsync(string envelopeJson, Func<ProvisionProgress, Task> onProgress, CancellationToken cancellationToken)
    {
        // Bypass lets the script run regardless of the machine's execution policy, and quoting
        // keeps a script path with spaces as one argument. UTF-8 without a byte order mark keeps a
        // BOM from being written ahead of the envelope's JSON.
        var startInfo = new ProcessStartInfo("powershell.exe", $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{options.ManagementScriptPath}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false)
        };
        using var process = Process.Start(startInfo) ?? throw new ProvisioningException("POWERSHELL_START_FAILED", "Unable to start the management worker.", true);
        try
        {
            await process.StandardInput.WriteAsync(envelopeJson.AsMemory(), cancellationToken);
            // Closing input gives the script end of file, so a script that reads all of its input
            // can go on; without it both sides could wait on each other.
            process.StandardInput.Close();
            // Standard error is read concurrently with the loop below; if it were read only
            // afterwards, a script that filled the error pipe would block and standard output
            // would never end.
            var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
            ManagementResult? result = null;
            // Lines are handled as they arrive, so progress reaches the caller while the script is
            // still running; if several result lines appear, the last one wins.
            while (await process.StandardOutput.ReadLineAsync(cancellationToken) is { } line)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    using var document = JsonDocument.Parse(line);
                    var root = document.RootElement;
                    var type = root.TryGetProperty("type", out var typeValue) ? typeValue.GetString() : null;
                    // Lines of other types are ignored. A missing stage or progress field, or a
                    // non-numeric progress, throws an exception that is not a JsonException and
                    // ends the run through the outer handler.
                    if (type == "progress")
                        await onProgress(new ProvisionProgress(root.GetProperty("stage").GetString() ?? "running", root.GetProperty("progress").GetInt32(), null));
                    else if (type == "result")
                        result = JsonSerializer.Deserialize<ManagementResult>(root.GetProperty("result"), JsonOptions);
                }
                catch (JsonException)
                {
                    logger.LogWarning("Management worker emitted a non-JSON status line; content was suppressed.");
                }
            }
            // The exit code is checked before the result, so a non-zero exit fails the call even
            // after a result line was read.
            await process.WaitForExitAsync(cancellationToken);
            var stderr = SafeError(await stderrTask);
            if (process.ExitCode != 0) throw new ProvisioningException("MANAGEMENT_WORKER_FAILED", string.IsNullOrWhiteSpace(stderr) ? "Management worker failed." : stderr, true);
            return result ?? throw new ProvisioningException("MANAGEMENT_RESULT_MISSING", "Management worker returned no result.", true);
        }
        catch
        {
            // Runs for every exception, cancellation included, and leaves an already exited script
            // alone; Kill(true) ends the whole process tree, and the wait for it is capped at ten
            // seconds.
            if (!process.HasExited)
            {
                process.Kill(true);
                await process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
            }
            throw;
        }
    }

    private static string SafeError(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // Masks "name=value", "name: value" or JSON "name":"value" pairs for the listed keys: a
        // quoted value whole, any other up to a comma, semicolon or line end; "password: abc def"
        // becomes "password=[REDACTED]".
        var redacted = Regex.Replace(value, @"(?i)\b(currentAdminPassword|newAdminPassword|adminPassword|password)\b""?\s*[=:]\s*(?:""(?:[^""\\]|\\.)*""?|[^,;\r\n]+)", "$1=[REDACTED]");
        // Masking runs before cutting to 2000 characters, so the cut cannot split a key from its
        // value and leave that value unmasked.
        return redacted.Length <= 2000 ? redacted : redacted[..2000];
    }
}
