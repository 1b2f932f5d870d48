/*
 * Request and response shapes for creating a VM. Data-annotation attributes set the bounds each
 * field must meet. CreateVmRequest nests remote access, NIC, data disk and additional IP models.
 * CreateVmAccepted reports the VM and task identifiers, and ApiErrorEnvelope wraps an ApiError for
 * failure responses.
 */
using System.ComponentModel.DataAnnotations;

namespace ZenriZa.HyperV.Agent.Contracts;

public sealed class CreateVmRequest
{
    [Required]
    [StringLength(80, MinimumLength = 1)]
    public string OrderId { get; set; } = string.Empty;

    [Range(1, long.MaxValue)]
    public long CustomerId { get; set; }

    [Required]
    [StringLength(63, MinimumLength = 1)]
    public string Hostname { get; set; } = string.Empty;

    [Range(1, 64)]
    public int Cpu { get; set; }

    /// <summary>
    /// The bounds are 1024 to 1,048,576 MB, which is 1 GiB up to 1 TiB of memory.
    /// </summary>
    [Range(1024, 1024 * 1024)]
    public int MemoryMb { get; set; }

    [Range(20, 65536)]
    public int DiskGb { get; set; }

    [Required]
    [StringLength(80, MinimumLength = 1)]
    public string PlanCode { get; set; } = string.Empty;

    [Required]
    [StringLength(100, MinimumLength = 1)]
    public string ImageCode { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to "default"; an explicitly empty value fails the one-character minimum.
    /// </summary>
    [StringLength(64, MinimumLength = 1)]
    public string StorageProfileId { get; set; } = "default";

    [StringLength(100)]
    public string NetworkId { get; set; } = string.Empty;

    /// <summary>
    /// 45 characters fits the longest textual IPv6 address, and empty is allowed here, unlike on
    /// VmNicRequest.
    /// </summary>
    [StringLength(45)]
    public string IpAddress { get; set; } = string.Empty;

    /// <summary>
    /// Zero is accepted here, whereas NIC and additional address prefixes must be at least 1.
    /// </summary>
    [Range(0, 32)]
    public int PrefixLength { get; set; }

    [StringLength(45)]
    public string Gateway { get; set; } = string.Empty;

    /// <summary>
    /// MaxLength on a collection caps the element count, so at most four DNS servers are allowed.
    /// </summary>
    [MaxLength(4)]
    public string[] DnsServers { get; set; } = [];

    [MaxLength(4)]
    public List<VmNicRequest> Nics { get; set; } = [];

    [MaxLength(16)]
    public List<DataDiskRequest> DataDisks { get; set; } = [];

    [Required]
    [StringLength(256, MinimumLength = 12)]
    public string AdminPassword { get; set; } = string.Empty;

    public RemoteAccessRequest RemoteAccess { get; set; } = new();

    public BandwidthLimitRequest Bandwidth { get; set; } = new();

    /// <summary>
    /// Null when the caller sends no security policy; unlike RemoteAccess and Bandwidth, it has no
    /// default instance.
    /// </summary>
    public SecurityPolicyDefinition? SecurityPolicy { get; set; }
}

public sealed class RemoteAccessRequest
{
    [Required]
    [RegularExpression("^(rdp|ssh)$", ErrorMessage = "Protocol must be rdp or ssh.")]
    public string Protocol { get; set; } = "rdp";

    /// <summary>
    /// The default 3389 is the standard RDP port, so a caller choosing ssh has to set the port
    /// itself.
    /// </summary>
    [Range(1, 65535)]
    public int Port { get; set; } = 3389;

    [MaxLength(16)]
    public string[] AllowedSourceCidrs { get; set; } = [];
}

public sealed class DataDiskRequest
{
    [Range(1, 65536)]
    public int SizeGb { get; set; }

    [StringLength(32)]
    public string Label { get; set; } = string.Empty;
}

public sealed class VmNicRequest
{
    [Required]
    [StringLength(100, MinimumLength = 1)]
    public string NetworkId { get; set; } = string.Empty;

    [Required]
    [StringLength(32, MinimumLength = 1)]
    public string AdapterName { get; set; } = string.Empty;

    /// <summary>
    /// A minimum of 7 matches the shortest dotted IPv4 text, such as 1.1.1.1.
    /// </summary>
    [Required]
    [StringLength(45, MinimumLength = 7)]
    public string IpAddress { get; set; } = string.Empty;

    [Range(1, 32)]
    public int PrefixLength { get; set; }

    [StringLength(45)]
    public string Gateway { get; set; } = string.Empty;

    [MaxLength(4)]
    public string[] DnsServers { get; set; } = [];

    [MaxLength(16)]
    public List<AdditionalIpAddressRequest> AdditionalIpAddresses { get; set; } = [];
}

public sealed class AdditionalIpAddressRequest
{
    [Required]
    [StringLength(45, MinimumLength = 7)]
    public string IpAddress { get; set; } = string.Empty;

    [Range(1, 32)]
    public int PrefixLength { get; set; }
}

public sealed record CreateVmAccepted(
    string VmId,
    string TaskId,
    string Status,
    string ExecutionStatus,
    bool Replayed,
    string InternalVmId,
    string Name,
    string OrderId);

/// <summary>
/// Retryable defaults to false, so errors are non-retryable unless flagged.
/// </summary>
public sealed record ApiError(string Code, string Message, bool Retryable = false);

public sealed record ApiErrorEnvelope(ApiError Error);
