/*
 * Network-lock result records, plus helpers that derive an idempotency scope for a lock or unlock
 * request and check whether the stored record already matches it.
 */
namespace ZenriZa.HyperV.Agent.Contracts;

public sealed record NetworkLockEnforcementResult(
    bool Enabled,
    string Reason,
    string AdapterName,
    string NetworkRole,
    bool Verified,
    int SystemRuleCount,
    IReadOnlyList<SecurityPolicyAclEntry> SystemRules);

public sealed record NetworkLockInspection(
    bool Enabled,
    bool Verified,
    int SystemRuleCount,
    IReadOnlyList<SecurityPolicyAclEntry> SystemRules);

public static class NetworkLockIdempotency
{
    /// <summary>
    /// Hashes the supplied key, the last task id ("initial" when there is no record) and the
    /// desired action with SHA-256, so reusing a key after the state moves on gives a new scope.
    /// </summary>
    public static string Scope(string suppliedKey, bool enabled, NetworkLockRecord? current)
    {
        var state = current?.LastTaskId ?? "initial";
        var desired = enabled ? "lock" : "unlock";
        var material = string.Join('\n', suppliedKey, state, desired);
        var hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material)));
        return $"network-lock-{hash}";
    }

    public static bool IsAlreadyApplied(bool enabled, NetworkLockRecord? current)
    {
        // The status match ignores case.
        return current is not null &&
               current.Enabled == enabled &&
               current.Status.Equals("applied", StringComparison.OrdinalIgnoreCase);
    }
}
