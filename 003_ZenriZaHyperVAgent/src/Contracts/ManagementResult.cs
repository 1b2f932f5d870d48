/*
 * Immutable record of one management operation's state, optional details and SSH host key.
 */
namespace ZenriZa.HyperV.Agent.Contracts;

public sealed record ManagementResult(
    string State,
    string Operation,
    string? HyperVVmId = null,
    object? Details = null,
    SshHostKeyResult? SshHostKey = null);
