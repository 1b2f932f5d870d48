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
        // AN EMPTY SOURCE LIST IS REJECTED ONLY FOR REMOTE PLAIN HTTP; LOOPBACK OR HTTPS MAY STAY
        // OPEN.
        if (!endpoint.IsLoopback
            && endpoint.Scheme != Uri.UriSchemeHttps
            && sources.Count == 0)
            throw new InvalidOperationException(
                "远程 HTTP 必须填写来源 IP/CIDR；使用 HTTPS 后可留空，并保留 HMAC 认证和限流。");
    }

    // THIS MUTATES THE INPUT LIST. NEVER REPLACE AN OPERATOR SELECTION, OR
    // ADD LOCAL MANAGEMENT TO A DELIBERATELY OPEN CONFIGURATION.
    public static void MergeLocalManagementSource(
        List<string> sources,
        string localSource)
    {
        // AN EMPTY LIST MEANS OPEN, SO ADDING HERE WOULD NARROW IT; DUPLICATES ARE SKIPPED
        // IGNORING CASE.
        if (sources.Count > 0 && !sources.Contains(
                localSource,
                StringComparer.OrdinalIgnoreCase))
            sources.Add(localSource);
    }

    // EXPLICIT SOURCES ARE RETURNED AS THEY ARE. EMPTY SOURCES NORMALIZE TO
    // BOTH LOOPBACK ADDRESSES ON A LOOPBACK ENDPOINT AND TO ANY OTHERWISE.
    public static IReadOnlyList<string> FirewallSources(
        Uri endpoint,
        IReadOnlyList<string> sources)
    {
        // VALIDATION RUNS FIRST SO A REMOTE HTTP ENDPOINT NEVER FALLS THROUGH TO "ANY".
        Validate(endpoint, sources);
        if (sources.Count > 0)
            return sources;
        return endpoint.IsLoopback
            ? new[] { "127.0.0.1", "::1" }
            : new[] { "Any" };
    }
}
