using System.Net;

namespace ZenriZa.HyperV.Agent.Manager;

/// <summary>
/// A bind URL after NormalizeAccessEndpoint: the cleaned URI, its scheme://host:port text, and the
/// host as an IP address when it is one.
/// </summary>
internal sealed class AccessEndpoint
{
    public Uri Uri { get; init; } = null!;
    public string PublicBaseUrl { get; init; } = string.Empty;
    public bool IsIpAddress { get; init; }
    public IPAddress? IpAddress { get; init; }
}

/// <summary>
/// One physical adapter in the external adapter drop-down. The combo box shows Display; switch
/// creation uses Name.
/// </summary>
internal sealed record PhysicalAdapterOption(string Name, string Display, bool HasDefaultRoute)
{
    public override string ToString() => Display;
}

/// <summary>
/// The agent's answer to a signed request: status code, reason phrase and the raw body text.
/// </summary>
internal sealed record AgentHttpResponse(int Status, string ReasonPhrase, string Body);
