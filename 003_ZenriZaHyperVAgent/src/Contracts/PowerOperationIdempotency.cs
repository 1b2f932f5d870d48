/*
 * Scopes a caller's idempotency key by hashing it with SHA-256 together with the lowercased action
 * and the latest power task id, so reusing the same key after a newer power task gives a different
 * scope.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZenriZa.HyperV.Agent.Contracts;

public static class PowerOperationIdempotency
{
    public static string Scope(string suppliedKey, string action, TaskRecord? latestPowerTask)
    {
        // With no earlier power task, the epoch is the fixed text "initial".
        var powerEpoch = latestPowerTask?.Id ?? "initial";
        string material = string.Join(
            '\n',
            suppliedKey,
            action.ToLowerInvariant(),
            powerEpoch);
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        return "power-" + Convert.ToHexStringLower(digest);
    }
}
