/*
 * Request, inventory and preview shapes for adding IP addresses to a VM. The request is checked
 * through data annotations, and the preview sets current, reserved and requested addresses beside
 * named checks and a CanProceed flag.
 */
using System.ComponentModel.DataAnnotations;

namespace ZenriZa.HyperV.Agent.Contracts;

public sealed class IpExpansionRequest
{
    /// <summary>
    /// The empty-string default fails Required until a 1 to 80 character value is set.
    /// </summary>
    [Required, StringLength(80, MinimumLength = 1)]
    public string ConfirmVmId { get; set; } = string.Empty;

    [StringLength(256)]
    public string? CurrentAdminPassword { get; set; }

    /// <summary>
    /// Validation rejects an empty list or more than 16 entries.
    /// </summary>
    [Required, MinLength(1), MaxLength(16)]
    public List<AdditionalIpAddressRequest> AdditionalIpAddresses { get; set; } = new();
}

public sealed record IpExpansionInventory(
    string VmName,
    string HyperVVmId,
    string State,
    string AdapterName,
    string MacAddress);

public sealed record IpExpansionCheck(string Code, bool Passed, string Message);

public sealed record IpExpansionPreview(
    string VmId,
    string InternalVmId,
    string AdapterName,
    string PrimaryIpAddress,
    IReadOnlyList<AdditionalIpAddress> CurrentAdditionalIpAddresses,
    IReadOnlyList<AdditionalIpAddress> ReservedAdditionalIpAddresses,
    IReadOnlyList<AdditionalIpAddress> RequestedAdditionalIpAddresses,
    bool CanProceed,
    bool GuestCredentialValidated,
    string GuestMethod,
    IReadOnlyList<IpExpansionCheck> Checks);
