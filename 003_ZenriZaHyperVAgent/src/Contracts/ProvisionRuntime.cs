/*
 * Carries the settings a provisioning run reads: template and storage locations, NIC list, guest
 * OS and boot options, and helper tool paths. Positional members are set at construction, and the
 * rest are init-only with defaults.
 */
using System.Text.Json.Serialization;

namespace ZenriZa.HyperV.Agent.Contracts;

/// <summary>
/// RollbackOnFailure, AdministratorPasswordNeverExpires and Attempt have defaults, so constructor
/// calls may omit them.
/// </summary>
public sealed record ProvisionRuntime(
    string TemplatePath,
    string TemplateSha256,
    string VmRoot,
    string VhdRoot,
    string StateRoot,
    IReadOnlyList<ProvisionNicRuntime> Nics,
    string PowerShellModulePath,
    int GuestReadyTimeoutMinutes,
    bool RollbackOnFailure = true,
    bool AdministratorPasswordNeverExpires = true,
    int Attempt = 1)
{
    public int VmAutomaticStartDelaySeconds { get; init; } = 30;

    /// <summary>
    /// The JSON name switchName maps here rather than to the property name.
    /// </summary>
    [JsonPropertyName("switchName")]
    public string? LegacySwitchName { get; init; }

    public string? DataVhdRoot { get; init; }

    public string? StorageProfileId { get; init; }

    public string GuestOs { get; init; } = "windows";

    public string OsDistribution { get; init; } = "windows-server";

    public string AdminUsername { get; init; } = "Administrator";

    public string ProvisioningMode { get; init; } = "windows-unattend";

    public int Generation { get; init; } = 2;

    public bool SecureBootEnabled { get; init; } = true;

    public string SecureBootTemplate { get; init; } = "MicrosoftWindows";

    public string SshClientPath { get; init; } = "ssh.exe";

    public string SshKeygenPath { get; init; } = "ssh-keygen.exe";

    public string NoCloudIsoToolPath { get; init; } = "builtin-imapi";

    public string BandwidthDownloadProvider { get; init; } = "disabled";

    /// <summary>
    /// Defaults to an empty string, not null, so it is null only when explicitly set; the same
    /// holds for BackupRoot.
    /// </summary>
    public string? BandwidthDriverControlPath { get; init; } = "";

    public IReadOnlyList<string> PlatformManagementCidrs { get; init; } = [];

    public string? BackupRoot { get; init; } = "";
}

public sealed record ProvisionNicRuntime(
    string NetworkId,
    string SwitchName,
    string NetworkRole,
    int VlanId);
