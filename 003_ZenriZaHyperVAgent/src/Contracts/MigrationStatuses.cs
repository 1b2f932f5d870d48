/*
 * Positional records carry migration state as plain data: a receive session's progress and last
 * error, the outcome of committing that session, and a transfer summary covering the destination,
 * the bytes and files moved, and what became of the source VM.
 */
namespace ZenriZa.HyperV.Agent.Contracts;

public sealed record MigrationReceiveSessionStatus(
    string SessionId,
    string VmName,
    string OrderId,
    string State,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    long TotalBytes,
    long ReceivedBytes,
    int FileCount,
    bool Imported,
    bool Activated,
    string? HyperVVmId,
    string? LastErrorCode,
    string? LastErrorMessage);

public sealed record MigrationReceiveCommitResult(
    string SessionId,
    string State,
    string VmName,
    string? HyperVVmId,
    bool Imported,
    bool Activated,
    string DestinationStoragePath);

/// <summary>
/// ActivationWarning is the only optional parameter and defaults to null, so it has to stay last in
/// the list.
/// </summary>
public sealed record OfflineMigrationResultDetails(
    string DestinationHost,
    string DestinationAgentBaseUrl,
    string DestinationSessionId,
    string DestinationStoragePath,
    long BytesTransferred,
    int FilesTransferred,
    string? TargetHyperVVmId,
    bool SourceUnregistered,
    bool SourceStorageRetained,
    bool DestinationActivated,
    string? ActivationWarning = null);
