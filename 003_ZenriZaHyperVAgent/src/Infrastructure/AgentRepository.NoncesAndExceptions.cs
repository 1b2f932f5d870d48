/*
 * Reserves a nonce for an API key in SQLite inside one transaction: rows older than the retention
 * window are deleted first, then the nonce is inserted, and a constraint violation on that insert
 * becomes a false result instead of an exception. The three exception types carry a
 * machine-readable code string alongside their message.
 */
using System.Text.Json;
using ZenriZa.HyperV.Agent.Contracts;
using Microsoft.Data.Sqlite;

namespace ZenriZa.HyperV.Agent.Infrastructure;

public sealed partial class AgentRepository
{
    private async Task<bool> TryReserveNonceAsync(long timestamp, int retentionSeconds, string apiKey, string nonce, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        var cleanup = connection.CreateCommand();
        cleanup.Transaction = (SqliteTransaction)transaction;
        cleanup.CommandText = "DELETE FROM nonces WHERE created_at < $cutoff";
        // The cutoff is the request timestamp minus the retention, so timestamp 1000 with
        // retention 300 deletes rows whose created_at is below 700 and keeps a row at exactly 700.
        cleanup.Parameters.AddWithValue("$cutoff", timestamp - retentionSeconds);
        await cleanup.ExecuteNonQueryAsync(cancellationToken);

        try
        {
            var command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            command.CommandText = "INSERT INTO nonces(api_key, nonce, created_at) VALUES($apiKey, $nonce, $createdAt)";
            command.Parameters.AddWithValue("$apiKey", apiKey);
            command.Parameters.AddWithValue("$nonce", nonce);
            command.Parameters.AddWithValue("$createdAt", timestamp);
            await command.ExecuteNonQueryAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return true;
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            await transaction.RollbackAsync(cancellationToken);
            return false;
        }
    }
}

public sealed class AgentUnauthorizedException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

public sealed class AgentNotFoundException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

public sealed class AgentConflictException(string code, string message, Exception? innerException = null) : Exception(message, innerException)
{
    public string Code { get; } = code;
}
