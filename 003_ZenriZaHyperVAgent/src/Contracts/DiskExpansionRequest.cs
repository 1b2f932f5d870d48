/*
 * Request to grow one disk of a VM, naming the disk by index and role.
 */
using System.ComponentModel.DataAnnotations;

namespace ZenriZa.HyperV.Agent.Contracts;

public sealed class DiskExpansionRequest
{
    [Range(0, 15)]
    public int DiskIndex { get; set; }

    [Range(1, 65536)]
    public int SizeGb { get; set; }

    [Required]
    [StringLength(80, MinimumLength = 1)]
    public string ConfirmVmId { get; set; } = string.Empty;

    [Required]
    [RegularExpression("^(system|data)$")]
    public string Role { get; set; } = "data";
}
