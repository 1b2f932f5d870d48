using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace ZenriZa.HyperV.Agent.Contracts;

/// <summary>
/// Zero leaves a direction unlimited; the upper bound per node is checked against
/// BandwidthControl.MaxMbps by ValidateBandwidthLimit.
/// </summary>
public sealed class BandwidthLimitRequest
{
    [Range(0, 100000)]
    public int DownloadMbps { get; set; }

    [Range(0, 100000)]
    public int UploadMbps { get; set; }
}

/// <summary>
/// A null Cpu or MemoryMb keeps the current value; the ranges match CreateVmRequest.
/// </summary>
public sealed class HardwareResizeRequest
{
    [Range(1, 64)]
    public int? Cpu { get; set; }

    [Range(1024, 1024 * 1024)]
    public int? MemoryMb { get; set; }

    [Required]
    [StringLength(80, MinimumLength = 1)]
    public string ConfirmVmId { get; set; } = string.Empty;

    [Range(30, 3600)]
    public int? ShutdownTimeoutSeconds { get; set; }

    public bool RestorePreviousPowerState { get; set; } = true;
}

public sealed class RemoteAccessUpdateRequest
{
    [Required]
    [StringLength(80, MinimumLength = 1)]
    public string ConfirmVmId { get; set; } = string.Empty;

    [StringLength(256)]
    public string CurrentAdminPassword { get; set; } = string.Empty;

    [Required]
    public string Protocol { get; set; } = string.Empty;

    [Range(1, 65535)]
    public int Port { get; set; }

    [MaxLength(16)]
    public string[] AllowedSourceCidrs { get; set; } = [];
}

public sealed class DeleteVmRequest
{
    [Required]
    [StringLength(80, MinimumLength = 1)]
    public string ConfirmVmId { get; set; } = string.Empty;
}

public sealed class ChangePasswordRequest
{
    [Required]
    [StringLength(256, MinimumLength = 1)]
    public string CurrentAdminPassword { get; set; } = string.Empty;

    /// <summary>
    /// The same 12-character minimum as CreateVmRequest.AdminPassword.
    /// </summary>
    [Required]
    [StringLength(256, MinimumLength = 12)]
    public string NewAdminPassword { get; set; } = string.Empty;
}

public sealed class LinuxAccessRepairRequest
{
    [Required]
    [StringLength(80, MinimumLength = 1)]
    public string ConfirmVmId { get; set; } = string.Empty;

    [Required]
    [StringLength(256, MinimumLength = 12)]
    public string NewAdminPassword { get; set; } = string.Empty;
}

public sealed class PowerRequest
{
    /// <summary>
    /// Trimmed and lower-cased by the handler after validation, so " Stop " is accepted.
    /// </summary>
    [Required]
    [RegularExpression(@"^\s*(?i:start|stop|restart)\s*$", ErrorMessage = "Action must be start, stop or restart.")]
    public string Action { get; set; } = string.Empty;
}

public sealed class ReinstallVmRequest
{
    [Required]
    [StringLength(100, MinimumLength = 1)]
    public string ImageCode { get; set; } = string.Empty;

    [Required]
    [StringLength(256, MinimumLength = 12)]
    public string AdminPassword { get; set; } = string.Empty;

    public bool PreserveDataDisks { get; set; }

    public RemoteAccessRequest? RemoteAccess { get; set; }
}

/// <summary>
/// The snapshot and backup bodies carry nothing yet; the route names the VM and the task takes its
/// name from the time it runs.
/// </summary>
public sealed class CreateSnapshotRequest
{
}

public sealed class RestoreSnapshotRequest
{
    [StringLength(200)]
    public string SnapshotId { get; set; } = string.Empty;

    [Required]
    [StringLength(80, MinimumLength = 1)]
    public string ConfirmVmId { get; set; } = string.Empty;
}

public sealed class CreateBackupRequest
{
}

public sealed class BackupRestoreDryRunRequest
{
    [StringLength(200)]
    public string BackupId { get; set; } = string.Empty;

    [Required]
    [StringLength(80, MinimumLength = 1)]
    public string ConfirmVmId { get; set; } = string.Empty;

    [Required]
    [StringLength(200, MinimumLength = 1)]
    public string ConfirmBackupName { get; set; } = string.Empty;

    [StringLength(80)]
    public string? ConfirmOrderId { get; set; }

    public bool RequirePoweredOff { get; set; } = true;
    public bool CreateSafetyBackupBeforeRestore { get; set; } = true;
    public bool PreserveNetworkIdentity { get; set; } = true;
    public bool PreserveSecurityPolicy { get; set; } = true;
    public bool PreserveRemoteAccess { get; set; } = true;
}

/// <summary>
/// Both values repeat what the caller read from the failed task, as a confirmation.
/// </summary>
public sealed class CleanupFailedTaskRequest
{
    [Required]
    [StringLength(36, MinimumLength = 36)]
    public string ConfirmTaskId { get; set; } = string.Empty;

    [Required]
    [StringLength(36, MinimumLength = 36)]
    public string ConfirmInternalVmId { get; set; } = string.Empty;
}

/// <summary>
/// Body of POST .../migration. Offline mode also names the receive session created beforehand on
/// the destination Agent and its one-time transfer token.
/// </summary>
public sealed class MigrationExecuteRequest
{
    [Required]
    [StringLength(80, MinimumLength = 1)]
    public string ConfirmVmId { get; set; } = string.Empty;

    [Required]
    [StringLength(120, MinimumLength = 1)]
    [RegularExpression("^[A-Za-z0-9][A-Za-z0-9_.-]{0,119}$", ErrorMessage = "DestinationHost must be a host name, FQDN, or IP address.")]
    public string DestinationHost { get; set; } = string.Empty;

    [StringLength(260)]
    public string DestinationStoragePath { get; set; } = string.Empty;

    [Required]
    [RegularExpression("^(live|offline)$", ErrorMessage = "Mode must be live or offline.")]
    public string Mode { get; set; } = "live";

    [StringLength(2048)]
    public string DestinationAgentBaseUrl { get; set; } = string.Empty;

    [StringLength(64)]
    public string DestinationSessionId { get; set; } = string.Empty;

    [StringLength(256)]
    public string DestinationTransferToken { get; set; } = string.Empty;

    [Range(30, 3600)]
    public int ShutdownTimeoutSeconds { get; set; } = 300;

    public bool StartAfterMigration { get; set; }

    [MaxLength(16)]
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> SwitchMappings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Protected payload of an "ip-expand" management task.
/// </summary>
public sealed record IpExpansionParameters(
    int NicIndex,
    string CurrentAdminPassword,
    IEnumerable<AdditionalIpAddress> AdditionalIpAddresses);

/// <summary>
/// Live Hyper-V hardware facts as the hardware query reports them.
/// </summary>
public sealed record VmHardwareInventory(
    string VmName,
    string State,
    int Cpu,
    int MemoryMb,
    bool DynamicMemoryEnabled,
    int MinimumMemoryMb,
    int MaximumMemoryMb,
    int HostLogicalProcessorCount,
    long HostTotalMemoryBytes,
    long HostFreeMemoryBytes,
    DateTimeOffset ObservedAt);
