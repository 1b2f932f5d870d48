/*
 * Builds the log center's entry list by finding the Agent and Manager log folders, reading the
 * tail of the newest log files in each, and turning their lines into entries. Load resolves the
 * two roots, ReadSource picks up to four recent .log files per root, and ReadTail returns the last
 * lines of each file. ParseLines then joins each header line and the continuation lines after it
 * into one entry through PendingEntry. Every message and detail line passes through LogSanitizer,
 * which masks secrets and shortens signatures before the entry is kept. Results from both sources
 * are merged, newest first, and capped.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenriZa.HyperV.Agent.Manager;

/// <summary>
/// One parsed log record: for a header-based entry, Message is the headline and Detail holds the
/// rebuilt header plus any continuation lines, all sanitized.
/// </summary>
internal sealed record LogCenterEntry(
    DateTimeOffset Timestamp,
    string Source,
    string Level,
    string Category,
    string Message,
    string Detail);

/// <summary>
/// Entries plus the full paths of both roots searched, exactly as returned by ResolveLogRoots.
/// </summary>
internal sealed record LogCenterLoadResult(
    IReadOnlyList<LogCenterEntry> Entries,
    string AgentLogRoot,
    string ManagerLogRoot);

internal static partial class LogCenterReader
{
    /// <summary>
    /// maximumEntries caps the final list and also bounds the lines read per file (at most 800), so
    /// each source can add up to 4 × min(maximumEntries, 800) entries before the merge; e.g. 2000
    /// gives up to 3200 per source, cut to 2000 after sorting.
    /// </summary>
    public static LogCenterLoadResult Load(string configPath, int maximumEntries)
    {
        var roots = ResolveLogRoots(configPath);
        var entries = new List<LogCenterEntry>();
        ReadSource(entries, roots.AgentRoot, "Agent", maximumEntries);
        ReadSource(entries, roots.ManagerRoot, "Manager", maximumEntries);
        // Sorting after both sources are collected makes the cap keep the newest entries across
        // Agent and Manager together, not per source; the sort is stable, so on equal timestamps
        // Agent entries stay ahead.
        return new(
            entries.OrderByDescending(static entry => entry.Timestamp).Take(maximumEntries).ToList(),
            roots.AgentRoot,
            roots.ManagerRoot);
    }

    public static (string AgentRoot, string ManagerRoot) ResolveLogRoots(string configPath)
    {
        // Manager logs sit beside the current manager log file; the ProgramData path is used only
        // when that path has no directory part.
        var managerRoot = Path.GetDirectoryName(ManagerLog.CurrentLogPath)
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "ZenriZa",
                "AgentManager",
                "logs");

        // The Agent root comes from Agent.LogRoot in the config or its Production sibling;
        // otherwise it is a logs folder next to the config, or the fixed D: path when configPath
        // has no directory.
        var agentRoot = ReadAgentLogRoot(configPath);
        if (string.IsNullOrWhiteSpace(agentRoot))
        {
            var directory = Path.GetDirectoryName(configPath);
            agentRoot = string.IsNullOrWhiteSpace(directory)
                ? @"D:\ZenriZa-HyperV-Agent\logs"
                : Path.Combine(directory, "logs");
        }

        // GetFullPath resolves a relative LogRoot against the process's current directory, not
        // against the config folder.
        return (Path.GetFullPath(agentRoot), Path.GetFullPath(managerRoot));
    }

    /// <summary>
    /// Returns the first non-blank string at Agent.LogRoot, checking the candidates in order;
    /// malformed JSON moves on to the next candidate, while I/O errors are not caught here.
    /// </summary>
    private static string? ReadAgentLogRoot(string configPath)
    {
        foreach (var candidate in ConfigurationCandidates(configPath))
        {
            try
            {
                if (!File.Exists(candidate))
                {
                    continue;
                }

                using var document = JsonDocument.Parse(File.ReadAllText(candidate, Encoding.UTF8));
                if (document.RootElement.TryGetProperty("Agent", out var agent) &&
                    agent.TryGetProperty("LogRoot", out var value) &&
                    value.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(value.GetString()))
                {
                    return value.GetString();
                }
            }
            catch (JsonException)
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Yields the given path, then appsettings.Production.json from the same folder unless that is
    /// the same file; e.g. C:\cfg\appsettings.json yields itself, then
    /// C:\cfg\appsettings.Production.json. The comparison ignores case, and because the given path
    /// comes first, its setting wins.
    /// </summary>
    private static IEnumerable<string> ConfigurationCandidates(string configPath)
    {
        if (!string.IsNullOrWhiteSpace(configPath))
        {
            yield return configPath;
        }

        var directory = Path.GetDirectoryName(configPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            var production = Path.Combine(directory, "appsettings.Production.json");
            if (!string.Equals(production, configPath, StringComparison.OrdinalIgnoreCase))
            {
                yield return production;
            }
        }
    }

    private static void ReadSource(
        List<LogCenterEntry> output,
        string root,
        string source,
        int maximumEntries)
    {
        // A missing root is not an error; that source simply adds no entries.
        if (!Directory.Exists(root))
        {
            return;
        }

        // Only the four most recently written .log files in the root itself are read; subfolders
        // and older files are ignored.
        var files = Directory.EnumerateFiles(root, "*.log", SearchOption.TopDirectoryOnly)
            .Select(static path => new FileInfo(path))
            .OrderByDescending(static file => file.LastWriteTimeUtc)
            .Take(4)
            .ToList();

        foreach (var file in files)
        {
            var lines = ReadTail(file.FullName, Math.Min(maximumEntries, 800));
            // The file's local last-write time is the timestamp for lines that have no parsable
            // header.
            ParseLines(output, lines, source, file.LastWriteTime);
        }
    }

    /// <summary>
    /// Reads at most the last 2 MiB of the file and returns its final maximumLines lines; e.g. for
    /// a 5 MiB file, reading starts at byte 3,145,728.
    /// </summary>
    private static IReadOnlyList<string> ReadTail(string path, int maximumLines)
    {
        const int MaximumBytesPerFile = 2 * 1024 * 1024;
        // ReadWrite and Delete sharing let the file open while another writer holds it or while it
        // is being deleted or renamed.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length == 0)
        {
            return [];
        }

        var startOffset = Math.Max(0L, stream.Length - MaximumBytesPerFile);
        stream.Seek(startOffset, SeekOrigin.Begin);
        // The checked cast cannot overflow, because the span is at most 2 MiB.
        var capacity = checked((int)(stream.Length - startOffset));
        var buffer = new byte[capacity];
        var read = 0;
        // Read may return fewer bytes than asked for, so the loop repeats until the buffer is full
        // or the stream ends. Only the bytes actually read are decoded.
        while (read < capacity)
        {
            var count = stream.Read(buffer, read, capacity - read);
            if (count == 0)
            {
                break;
            }

            read += count;
        }

        var text = Encoding.UTF8.GetString(buffer, 0, read);
        // When reading began mid-file, everything up to the first newline is dropped. This removes
        // the partial first line and any UTF-8 character split by the cut.
        if (startOffset > 0)
        {
            var firstBreak = text.IndexOf('\n');
            if (firstBreak >= 0)
            {
                text = text[(firstBreak + 1)..];
            }
        }

        // A trailing newline leaves an empty last element. It still counts toward maximumLines,
        // but ParseLines skips blank lines, so it never becomes an entry.
        return text.Split(["\r\n", "\n"], StringSplitOptions.None).TakeLast(maximumLines).ToList();
    }

    /// <summary>
    /// A header line flushes the previous pending entry and opens a new one, and non-blank lines
    /// after it are appended to its Detail. Non-blank lines that come before any header become
    /// standalone Information entries stamped with fallbackTime, with Message and Detail both set
    /// to the line.
    /// </summary>
    private static void ParseLines(
        List<LogCenterEntry> output,
        IReadOnlyList<string> lines,
        string source,
        DateTime fallbackTime)
    {
        PendingEntry? pending = null;
        foreach (var line in lines)
        {
            if (TryParseHeader(line, source, out var header))
            {
                Flush(output, pending);
                pending = header;
                continue;
            }

            // Blank lines are dropped in both branches.
            if (pending is not null && !string.IsNullOrWhiteSpace(line))
            {
                pending.Detail.AppendLine(LogSanitizer.Sanitize(line));
            }
            else if (!string.IsNullOrWhiteSpace(line))
            {
                var sanitized = LogSanitizer.Sanitize(line);
                output.Add(new(
                    new DateTimeOffset(fallbackTime),
                    source,
                    "Information",
                    Categorize(source, "Information", sanitized),
                    sanitized,
                    sanitized));
            }
        }

        // No later header flushes the last pending entry, so it is flushed here.
        Flush(output, pending);
    }

    /// <summary>
    /// Manager lines look like "[time] LEVEL message" and Agent lines like "time [level] provider
    /// message"; e.g. an Agent line with level WARN and provider Net gives level Warning and
    /// headline "Net · message".
    /// </summary>
    private static bool TryParseHeader(string line, string source, out PendingEntry? entry)
    {
        Match match = source == "Manager" ? ManagerLine().Match(line) : AgentLine().Match(line);
        // A line that fits the pattern but whose time does not parse is treated as a continuation
        // line, not a header.
        if (!match.Success || !DateTimeOffset.TryParse(match.Groups["time"].Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var timestamp))
        {
            entry = null;
            return false;
        }

        var level = NormalizeLevel(match.Groups["level"].Value);
        var provider = match.Groups["provider"].Success ? match.Groups["provider"].Value : string.Empty;
        var message = LogSanitizer.Sanitize(match.Groups["message"].Value.Trim());
        var headline = string.IsNullOrWhiteSpace(provider) ? message : provider + " · " + message;
        entry = new(timestamp, source, level, Categorize(source, level, headline), headline);
        // Detail starts with a header rebuilt in the round-trip "O" time format, so both sources
        // share one header layout in the detail text.
        entry.Detail.AppendLine($"[{timestamp:O}] {level} {headline}");
        return true;
    }

    private static void Flush(List<LogCenterEntry> output, PendingEntry? pending)
    {
        if (pending is null)
        {
            return;
        }

        output.Add(new(
            pending.Timestamp,
            pending.Source,
            pending.Level,
            pending.Category,
            pending.Message,
            pending.Detail.ToString().TrimEnd()));
    }

    /// <summary>
    /// Matching ignores case, so ERROR or error maps to Error and WARN or warning maps to Warning;
    /// any other word, such as INFO, DEBUG or FATAL, becomes Information.
    /// </summary>
    private static string NormalizeLevel(string value)
    {
        if (value.Equals("ERROR", StringComparison.OrdinalIgnoreCase) || value.Equals("Error", StringComparison.OrdinalIgnoreCase))
        {
            return "Error";
        }

        if (value.Equals("WARN", StringComparison.OrdinalIgnoreCase) || value.Equals("Warning", StringComparison.OrdinalIgnoreCase))
        {
            return "Warning";
        }

        return "Information";
    }

    /// <summary>
    /// Rules are tried top to bottom and the first hit wins, so order sets priority: "network task
    /// failed" at Information is filed under VM tasks, because "task" is checked before "network".
    /// Error and Warning go to the error category whatever the text, and with no keyword hit the
    /// category follows the source.
    /// </summary>
    private static string Categorize(string source, string level, string message)
    {
        if (level is "Error" or "Warning")
        {
            return "错误与警告";
        }

        if (ContainsAny(message, "auth", "hmac", "signature", "nonce", "canonical", "401", "api key", "apikey"))
        {
            return "API 与认证";
        }

        if (ContainsAny(message, "provision", "task", "vm ", "vmid", "orderid", "reinstall", "delete", "power-", "snapshot", "backup", "password"))
        {
            return "VM 自动化任务";
        }

        if (ContainsAny(message, "network", "vswitch", "firewall", "security group", "cidr", "vlan", "icmp", "adapter", "nic"))
        {
            return "网络与安全组";
        }

        if (ContainsAny(message, "cloud-init", "sysprep", "waiting_guest", "guest", "chpasswd", "ssh", "rdp", "host key", "hostname"))
        {
            return "Windows/Linux 初始化";
        }

        if (ContainsAny(message, "metric", "cpu", "memory", "traffic", "bandwidth", "rate limit", "driver", "qos"))
        {
            return "性能与限速";
        }

        return source == "Manager" ? "Manager 操作" : "Agent 运行";
    }

    /// <summary>
    /// A plain substring test that ignores case, so short fragments such as "nic" or "401" also
    /// match inside longer words or numbers.
    /// </summary>
    private static bool ContainsAny(string value, params string[] fragments) =>
        fragments.Any(fragment => value.Contains(fragment, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The time group takes everything inside the first brackets, and the level must be letters
    /// only.
    /// </summary>
    [GeneratedRegex(@"^\[(?<time>[^\]]+)\]\s+(?<level>[A-Za-z]+)\s+(?<message>.*)$", RegexOptions.CultureInvariant)]
    private static partial Regex ManagerLine();

    /// <summary>
    /// The provider is the first token after the bracketed level, and whitespace must follow it, so
    /// a line without a provider token is not a header.
    /// </summary>
    [GeneratedRegex(@"^(?<time>\S+)\s+\[(?<level>[^\]]+)\]\s+(?<provider>\S+)\s+(?<message>.*)$", RegexOptions.CultureInvariant)]
    private static partial Regex AgentLine();

    /// <summary>
    /// Mutable holder for an entry that is still receiving continuation lines; Flush turns it into
    /// a LogCenterEntry and trims trailing whitespace from Detail.
    /// </summary>
    private sealed class PendingEntry(
        DateTimeOffset timestamp,
        string source,
        string level,
        string category,
        string message)
    {
        public DateTimeOffset Timestamp { get; } = timestamp;
        public string Source { get; } = source;
        public string Level { get; } = level;
        public string Category { get; } = category;
        public string Message { get; } = message;
        public StringBuilder Detail { get; } = new();
    }
}

internal static partial class LogSanitizer
{
    /// <summary>
    /// Order matters: the JSON rule runs first, then the Authorization header rule, so that the
    /// key=value rule cannot take the scheme word ("Bearer") for the value and leave the token;
    /// signatures are shortened last.
    /// </summary>
    public static string Sanitize(string value)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // Keeps the key and both quotes and replaces only the string value; e.g. "password": "x"
        // becomes "password": "[REDACTED]".
        var sanitized = JsonSecret().Replace(value, match =>
            match.Groups[1].Value + "[REDACTED]" + match.Groups[3].Value);
        sanitized = AuthorizationHeader().Replace(sanitized, "$1[REDACTED]");
        // Redacts up to the next whitespace, comma, semicolon, brace or bracket, so a value
        // containing spaces is only partly hidden. A value already redacted is left as it is.
        sanitized = KeyValueSecret().Replace(sanitized, match =>
            match.Groups[3].Value.StartsWith("[REDACTED", StringComparison.Ordinal)
                ? match.Value
                : match.Groups[1].Value + match.Groups[2].Value + "[REDACTED]");
        // A quoted command-line value is replaced whole, spaces included; an unquoted value is
        // replaced up to the next whitespace.
        sanitized = CommandLineSecret().Replace(sanitized, "$1[REDACTED]");
        sanitized = SpokenSecret().Replace(sanitized, "$1[REDACTED]");
        // Signatures keep their first 8 characters plus an ellipsis, e.g. a 64-character value
        // shrinks to 8 characters and "…". Both signature patterns need at least 9 characters, so
        // the [..8] slice cannot fail.
        sanitized = JsonSignature().Replace(sanitized, match =>
            match.Groups[1].Value + match.Groups[2].Value[..8] + "…" + match.Groups[3].Value);
        sanitized = FullSignature().Replace(sanitized, match =>
            match.Groups[1].Value + match.Groups[2].Value[..8] + "…");
        return sanitized;
    }

    [GeneratedRegex(@"(?i)(\""(?:(?:api)?secret|apiSecretProtected|adminPassword|currentAdminPassword|newAdminPassword|password|authorization)\""\s*:\s*\"")([^\""]*)(\"")", RegexOptions.CultureInvariant)]
    private static partial Regex JsonSecret();

    /// <summary>
    /// Word boundaries on both sides mean keys such as passwordHash or mypassword are not matched.
    /// </summary>
    [GeneratedRegex(@"(?i)\b((?:api)?secret|apiSecretProtected|adminPassword|currentAdminPassword|newAdminPassword|password|authorization)\b(\s*[=:]\s*)([^\s,;}\]]+)", RegexOptions.CultureInvariant)]
    private static partial Regex KeyValueSecret();

    [GeneratedRegex(@"(?i)(-(?:apiSecret|adminPassword|currentAdminPassword|newAdminPassword|password)\s+)(?:""[^""]*""|'[^']*'|\S+)", RegexOptions.CultureInvariant)]
    private static partial Regex CommandLineSecret();

    /// <summary>
    /// Covers phrases like "API Secret is X" and the form using 为; only the next token without
    /// whitespace is hidden.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(API\s+Secret\s+(?:is|为)\s+)(\S+)", RegexOptions.CultureInvariant)]
    private static partial Regex SpokenSecret();

    [GeneratedRegex(@"(?i)(Authorization\s*[=:]\s*)(?:Bearer|Basic)\s+\S+", RegexOptions.CultureInvariant)]
    private static partial Regex AuthorizationHeader();

    [GeneratedRegex(@"(?i)(\""X-Signature\""\s*:\s*\"")([^\""]{9,})(\"")", RegexOptions.CultureInvariant)]
    private static partial Regex JsonSignature();

    [GeneratedRegex(@"(?i)\b(X-Signature\s*[=:]\s*)([A-Za-z0-9+/=_-]{9,})", RegexOptions.CultureInvariant)]
    private static partial Regex FullSignature();
}
