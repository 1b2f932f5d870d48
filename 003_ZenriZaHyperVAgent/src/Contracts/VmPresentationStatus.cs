/*
 * Overrides the Hyper-V state with a paused status whenever a network lock is enabled; a null lock
 * counts as unlocked.
 */
namespace ZenriZa.HyperV.Agent.Contracts;

public static class VmPresentationStatus
{
    public const string NetworkPaused = "network_paused";

    public static string Resolve(string hyperVState, NetworkLockRecord? networkLock)
    {
        if (networkLock?.Enabled != true) return hyperVState;
        return NetworkPaused;
    }

    public static string ResolveNetwork(NetworkLockRecord? networkLock) =>
        (networkLock?.Enabled == true) ? "paused" : "online";
}
