using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenriZa.HyperV.Agent.Manager;

internal static class ApiSourcePolicy
{
    public static void Validate(
        Uri endpoint,
        IReadOnlyCollection<string> sources)
    {
        // An empty source list is rejected only for remote plain HTTP; loopback or HTTPS may stay
        // open.
        if (!endpoint.IsLoopback
            && endpoint.Scheme != Uri.UriSchemeHttps
            && sources.Count == 0)
            throw new InvalidOperationException(
                "远程 HTTP 必须填写来源 IP/CIDR；使用 HTTPS 后可留空，并保留 HMAC 认证和限流。");
    }

    // This mutates the input list. Never replace an operator selection, or
    // add local management to a deliberately open configuration.
    public static void MergeLocalManagementSource(
        List<string> sources,
        string localSource)
    {
        // An empty list means open, so adding here would narrow it; duplicates are skipped
        // ignoring case.
        if (sources.Count > 0 && !sources.Contains(
                localSource,
                StringComparer.OrdinalIgnoreCase))
            sources.Add(localSource);
    }

    // Explicit sources are returned as they are. Empty sources normalize to
    // both loopback addresses on a loopback endpoint and to Any otherwise.
    public static IReadOnlyList<string> FirewallSources(
        Uri endpoint,
        IReadOnlyList<string> sources)
    {
        // Validation runs first so a remote HTTP endpoint never falls through to "Any".
        Validate(endpoint, sources);
        if (sources.Count > 0)
            return sources;
        return endpoint.IsLoopback
            ? new[] { "127.0.0.1", "::1" }
            : new[] { "Any" };
    }
}
