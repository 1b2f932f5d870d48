/*
 * Immutable result records for a task submission and for a failed-task cleanup, each carrying a
 * Replayed flag next to its identifying fields.
 */
namespace ZenriZa.HyperV.Agent.Contracts;

public sealed record SubmissionResult(
    TaskRecord Task,
    VmRecord Vm,
    bool Replayed,
    bool HashConflict);

public sealed record FailedTaskCleanupResult(
    string TaskId,
    string InternalVmId,
    string OrderId,
    string VmName,
    DateTimeOffset CleanedAt,
    bool Replayed);
