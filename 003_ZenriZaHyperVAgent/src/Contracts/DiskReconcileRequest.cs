/*
 * Request body for disk reconciliation, carrying a VM id confirmation and a task id.
 */
using System.ComponentModel.DataAnnotations;

namespace ZenriZa.HyperV.Agent.Contracts;

public sealed class DiskReconcileRequest
{
    [Required]
    [StringLength(80, MinimumLength = 1)]
    public string ConfirmVmId { get; set; } = string.Empty;

    /// <summary>
    /// Required rejects empty or whitespace strings, and no length cap applies.
    /// </summary>
    [Required]
    public string TaskId { get; set; } = string.Empty;
}
