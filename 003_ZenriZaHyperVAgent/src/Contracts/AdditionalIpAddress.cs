/*
 * Immutable record pairing an IP address string with its prefix length.
 */
namespace ZenriZa.HyperV.Agent.Contracts;

public sealed record AdditionalIpAddress(
    string IpAddress,
    int PrefixLength);
