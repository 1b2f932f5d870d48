/*
 * Immutable record describing one task on a VM: its action, status, stage, progress, attempt
 * counts, error or result, idempotency data and timestamps.
 */
namespace ZenriZa.HyperV.Agent.Contracts;

public sealed record TaskRecord(
    string Id,
    string VmId,
    string Action,
    string Status,
    string Stage,
    int Progress,
    int Attempt,
    int MaxAttempts,
    string? ErrorCode,
    string? ErrorMessage,
    string? ResultJson,
    string? IdempotencyKey,
    string? RequestHash,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
