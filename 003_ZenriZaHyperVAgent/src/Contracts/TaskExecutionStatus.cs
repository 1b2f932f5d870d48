/*
 * Maps raw task states onto a fixed vocabulary of execution statuses, ignoring case.
 */
using System;

namespace ZenriZa.HyperV.Agent.Contracts;

public static class TaskExecutionStatus
{
    public const string Waiting = "waiting";
    public const string Executing = "executing";
    public const string Completed = "completed";
    public const string Failed = "failed";
    public const string Unknown = "unknown";

    /// <summary>
    /// Null or unrecognized input, such as "Cancelled", yields Unknown; "RUNNING" is lowercased
    /// first and yields executing.
    /// </summary>
    public static string Resolve(string? taskStatus) => taskStatus?.ToLowerInvariant() switch
    {
        "queued" => Waiting,
        "running" => Executing,
        "succeeded" => Completed,
        "failed" => Failed,
        _ => Unknown
    };
}
