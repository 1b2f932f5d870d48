/*
 * Writes log entries at Information level and above as single lines to a per-day file under a root
 * directory, masking secret-looking key/value pairs and capping their length first. Every logger
 * made by one provider locks on the same object, so concurrent appends from different categories
 * do not interleave.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace ZenriZa.HyperV.Agent.Infrastructure;

public sealed class SafeFileLoggerProvider : ILoggerProvider
{
    private string path;
    private readonly object gate;
    public SafeFileLoggerProvider(string root) { path = root; gate = new object(); }
    public ILogger CreateLogger(string categoryName) => new SafeFileLogger(path, categoryName, gate);
    public void Dispose() { }
}

sealed class SafeFileLogger(string root, string category, object gate) : ILogger
{
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;
        var message = Sanitize(formatter(state, exception));
        if (exception is not null) message += " | " + Sanitize(exception.GetType().Name + ": " + exception.Message);
        var line = $"{DateTimeOffset.Now:O} [{logLevel}] {category} {message}{Environment.NewLine}";
        lock (gate)
        {
            Directory.CreateDirectory(root);
            // The file name uses the local date, so entries roll into a new file at local
            // midnight.
            File.AppendAllText(Path.Combine(root, $"agent-{DateTime.Now:yyyyMMdd}.log"), line);
        }
    }
    private static string Sanitize(string? value)
    {
        // For example "Password: abc123, next" becomes "Password=[REDACTED], next": the key keeps
        // its case, and the masked value runs to the next comma, semicolon or whitespace.
        var text = Regex.Replace(value ?? string.Empty, @"(?i)\b(currentAdminPassword|newAdminPassword|adminPassword|apiSecret|password|destinationTransferToken|transferToken|x-transfer-token)\b\s*[=:]\s*[^,;\s]+", "$1=[REDACTED]");
        return text.Length <= 4000 ? text : text[..4000];
    }
}
