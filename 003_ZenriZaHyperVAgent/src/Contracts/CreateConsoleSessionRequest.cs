/*
 * Request body for a console session: an optional TTL in seconds and source CIDRs, empty by
 * default.
 */
namespace ZenriZa.HyperV.Agent.Contracts;

public sealed class CreateConsoleSessionRequest
{
    public int? TtlSeconds { get; set; }
    public List<string> AllowedSourceCidrs { get; set; } = [];
}
