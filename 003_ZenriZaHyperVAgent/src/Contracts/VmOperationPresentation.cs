/*
 * Immutable snapshot of an in-flight VM operation, as built by VmOperationStatus.
 */
using System;

namespace ZenriZa.HyperV.Agent.Contracts;

public sealed record VmOperationPresentation(
    string Status,
    string TaskId,
    int Progress,
    string Stage,
    string? PowerStatus,
    string ExecutionStatus);
