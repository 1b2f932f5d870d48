/*
 * Runs the provisioning PowerShell script as a child process and converts its line-by-line JSON
 * output into progress callbacks and one ProvisionResult. The envelope is written to the script's
 * standard input, which is then closed to mark end of input. Standard output is parsed per line
 * while standard error is collected concurrently. A non-zero exit or a missing result line becomes
 * a retryable ProvisioningException, with stderr masked for password keys and capped in length.
 * Any exception kills the child's process tree before being rethrown.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenriZa.HyperV.Agent.Contracts;
using Microsoft.Extensions.Options;

namespace ZenriZa.HyperV.Agent.Services;

public sealed class PowerShellProvisioner
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    private readonly AgentOptions options;
    private readonly ILogger<PowerShellProvisioner> logger;

    public PowerShellProvisioner(IOptions<AgentOptions> options, ILogger<PowerShellProvisioner> logger)
    {
        this.options = options.Value;
        this.logger = logger;
    }

    public async Task<ProvisionResult> RunAsync(
        string envelopeJson,
        Func<ProvisionProgress, Task> onProgress,
        CancellationToken cancellationToken)
    {
        // The script path is quoted so spaces in it do not split the argument; BOM-free UTF-8 on
        // every stream keeps a byte order mark out of the JSON going in and coming out.
        var startInfo = new ProcessStartInfo("powershell.exe", $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{options.ProvisionScriptPath}\"")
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
        using var process = Process.Start(startInfo) ?? throw new ProvisioningException("POWERSHELL_START_FAILED", "Unable to start the provisioning worker.", true);

        try
        {
            await process.StandardInput.WriteAsync(envelopeJson.AsMemory(), cancellationToken);
            // The script only sees end of input after this close, so a script that reads its whole
            // input would otherwise wait indefinitely.
            process.StandardInput.Close();
            // Started before the output loop so the error pipe keeps draining; otherwise a script
            // writing heavily to stderr could stall and the loop would never finish.
            var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
            ProvisionResult? result = null;
            string? line;
            // Reading stops when the script closes its output, normally at exit; a later result
            // line replaces an earlier one.
            while ((line = await process.StandardOutput.ReadLineAsync(cancellationToken)) is not null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    using var document = JsonDocument.Parse(line);
                    var root = document.RootElement;
                    var type = root.TryGetProperty("type", out var typeValue) ? typeValue.GetString() : null;
                    if (type == "progress")
                    {
                        // The message is optional and kept only when it is a JSON string, so a
                        // number or null gives no message rather than an error.
                        var message = root.TryGetProperty("message", out var messageValue) && messageValue.ValueKind == JsonValueKind.String
                            ? messageValue.GetString()
                            : null;
                        // Unlike message, stage and progress are required: a missing field or a
                        // non-integer progress throws past the JsonException catch and aborts the
                        // run, killing the script.
                        var progress = new ProvisionProgress(
                            root.GetProperty("stage").GetString() ?? "running",
                            root.GetProperty("progress").GetInt32(),
                            message);
                        await onProgress(progress);
                    }
                    else if (type == "result")
                    {
                        result = JsonSerializer.Deserialize<ProvisionResult>(root.GetProperty("result"), JsonOptions);
                    }
                }
                catch (JsonException)
                {
                    // Only a warning is logged and reading continues, so one malformed line does
                    // not fail the run.
                    logger.LogWarning("Provisioning worker emitted a non-JSON status line; content was suppressed.");
                }
            }
            // Waiting for exit before checking the code means a failing exit wins even when a
            // result line was already received.
            await process.WaitForExitAsync(cancellationToken);
            var stderr = SafeError(await stderrTask);
            if (process.ExitCode != 0)
                throw new ProvisioningException("PROVISIONING_WORKER_FAILED", string.IsNullOrWhiteSpace(stderr) ? "Provisioning worker failed." : stderr, true);
            return result ?? throw new ProvisioningException("PROVISIONING_RESULT_MISSING", "Provisioning worker returned no result.", true);
        }
        catch
        {
            // Any failure, including cancellation, kills the still-running script with its child
            // processes; the wait afterwards is bounded to ten seconds.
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
        // Covers adminPassword or password followed by = or :, masking up to the next comma,
        // semicolon or whitespace; "password: abc;x" becomes "password=[REDACTED];x".
        var redacted = Regex.Replace(value, @"(?i)\b(adminPassword|password)\b\s*[=:]\s*[^,;\s]+", "$1=[REDACTED]");
        // Truncation comes after masking, so the 2000-character cut cannot separate a key from a
        // value that still needs masking.
        return redacted.Length <= 2000 ? redacted : redacted[..2000];
    }
}

/// <summary>
/// Code identifies the failure kind; a failure raised without a retry flag is not retried.
/// </summary>
public sealed class ProvisioningException(string code, string message, bool retryable = false, Exception? innerException = null)
    : Exception(message, innerException)
{
    /// <summary>
    /// Every throw in the two workers passes retryable as true, using codes for start failure,
    /// non-zero exit and missing result.
    /// </summary>
    public string Code { get; } = code;
    public bool Retryable { get; } = retryable;
}
