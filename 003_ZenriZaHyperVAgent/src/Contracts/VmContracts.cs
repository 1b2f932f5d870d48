/*
 * Immutable records for a virtual machine and for one of its network adapters, which carries a
 * VmId string.
 */
namespace ZenriZa.HyperV.Agent.Contracts;

/// <summary>
/// The three SSH host key members default to null, so callers may omit them; record equality
/// compares the RemoteAllowedSourceCidrs array by reference, not by contents.
/// </summary>
public sealed record VmRecord(
    string Id,
    string OrderId,
    long CustomerId,
    string Name,
    string PlanCode,
    string ImageCode,
    string StorageProfileId,
    string GuestOs,
    string AdminUsername,
    string ProvisioningMode,
    int Cpu,
    int MemoryMb,
    int DiskGb,
    string? NetworkId,
    string? IpAddress,
    string RemoteProtocol,
    int RemotePort,
    string[] RemoteAllowedSourceCidrs,
    string State,
    string? HyperVVmId,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string? SshHostKeyAlgorithm = null,
    string? SshHostKeyFingerprintSha256 = null,
    DateTimeOffset? SshHostKeyObservedAt = null);

/// <summary>
/// DnsServers and AdditionalIpAddresses also compare by reference in record equality.
/// </summary>
public sealed record VmNicRecord(
    string VmId,
    int NicIndex,
    string AdapterName,
    string NetworkId,
    string NetworkRole,
    string? IpAddress,
    int PrefixLength,
    string? Gateway,
    string[] DnsServers,
    IReadOnlyList<AdditionalIpAddress> AdditionalIpAddresses);
