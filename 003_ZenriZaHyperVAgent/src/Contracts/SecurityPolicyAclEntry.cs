/*
 * Immutable record for one security-policy ACL rule; the trailing defaults mark it as a
 * user-owned, customer-sourced, visible and editable entry.
 */
namespace ZenriZa.HyperV.Agent.Contracts;

public sealed record SecurityPolicyAclEntry(
    string Action,
    string Direction,
    string RemoteIPAddress,
    string LocalPort,
    string RemotePort,
    string Protocol,
    int Weight,
    bool Stateful,
    string Owner = "user",
    string Source = "customer",
    bool VisibleToUser = true,
    bool Editable = true,
    string? Reason = null);
