/*
 * Immutable settings for a management run: storage root paths, script locations, a guest-ready
 * timeout in minutes and an attempt number that defaults to 1.
 */
using System.Collections.Generic;

namespace ZenriZa.HyperV.Agent.Contracts;

public sealed record ManagementRuntime(
    string StateRoot,
    string InstanceRoot,
    string SystemVhdRoot,
    string DataVhdRoot,
    string ImageRoot,
    string BackupRoot,
    string PowerShellModulePath,
    string ManagementScriptPath,
    int GuestReadyTimeoutMinutes,
    int Attempt = 1)
{
    public int VmAutomaticStartDelaySeconds { get; init; } = 30;
    public string SshClientPath { get; init; } = "ssh.exe";
    public string SshKeygenPath { get; init; } = "ssh-keygen.exe";
    public string NoCloudIsoToolPath { get; init; } = "builtin-imapi";
    /// <summary>
    /// Starts empty unless an object initializer sets it.
    /// </summary>
    public IReadOnlyList<string> PlatformManagementCidrs { get; init; } = [];
}
