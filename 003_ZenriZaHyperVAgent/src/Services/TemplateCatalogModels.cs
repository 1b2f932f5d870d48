/*
 * Defines the data shapes for VM disk-image templates: a mutable manifest, an immutable resolved
 * template, and a diagnostic entry that pairs a template's file paths with a status and reason.
 * The manifest leaves many fields empty, zero or null, while the resolved record supplies concrete
 * defaults for a Windows guest. A diagnostic entry can carry a resolved template alongside its
 * status.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenriZa.HyperV.Agent.Services;

/// <summary>
/// Positional record, so the first four values are required and equality compares every member,
/// init properties included. The defaults describe a generation 2 Windows guest using the
/// MicrosoftWindows Secure Boot template and unattended provisioning.
/// </summary>
public sealed record ResolvedTemplate(
    string StorageProfileId,
    string ImageCode,
    string Path,
    string Sha256,
    int Generation = 2,
    string SecureBootTemplate = "MicrosoftWindows",
    string GuestOs = "windows",
    string AdminUsername = "Administrator",
    string ProvisioningMode = "windows-unattend")
{
    /// <summary>
    /// These init-only properties can be set only in an object initializer or a with expression,
    /// and their defaults match a Windows guest reached over RDP on 3389.
    /// </summary>
    public string DisplayName { get; init; } = string.Empty;
    public string OsFamily { get; init; } = "windows";
    public string OsDistribution { get; init; } = "windows-server";
    public string DefaultLoginUser { get; init; } = "Administrator";
    public string DefaultLoginProtocol { get; init; } = "rdp";
    public int DefaultLoginPort { get; init; } = 3389;
    public bool SupportsReinstall { get; init; } = true;
    public bool SupportsPasswordChange { get; init; } = true;
    public bool SupportsCustomRemotePort { get; init; } = true;
    public bool SupportsAdditionalIpAddresses { get; init; } = true;
    public bool SupportsSecurityGroup { get; init; } = true;
    public bool SupportsConsole { get; init; } = true;
    public bool SecureBootEnabled { get; init; } = true;
    /// <summary>
    /// Unlike the other flags here, CloudInitRequired defaults to false.
    /// </summary>
    public bool CloudInitRequired { get; init; }
    public bool DataDiskSupported { get; init; } = true;
    /// <summary>
    /// With the defaults, the system disk range is 20 to 65536 GB.
    /// </summary>
    public int MinimumSystemDiskGB { get; init; } = 20;
    public int MaximumSystemDiskGB { get; init; } = 65536;
    public string LinuxInitSystem { get; init; } = string.Empty;
    public string LinuxFirewall { get; init; } = string.Empty;
    public string SshConfigMode { get; init; } = string.Empty;
}

/// <summary>
/// Every property has a public setter and the class has an implicit parameterless constructor.
/// </summary>
public sealed class TemplateManifest
{
    public int SchemaVersion { get; set; } = 1;
    public string ImageCode { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public string GuestOs { get; set; } = "windows";
    public string OsFamily { get; set; } = string.Empty;
    public string OsDistribution { get; set; } = string.Empty;
    public string AdminUsername { get; set; } = "Administrator";
    public string ProvisioningMode { get; set; } = "windows-unattend";
    public string DefaultLoginUser { get; set; } = string.Empty;
    public string DefaultLoginProtocol { get; set; } = string.Empty;
    /// <summary>
    /// Left at 0, unlike the 3389 default in ResolvedTemplate.
    /// </summary>
    public int DefaultLoginPort { get; set; }
    /// <summary>
    /// Nullable so that "not given" stays distinct from an explicit false.
    /// </summary>
    public bool? SupportsReinstall { get; set; }
    public bool? SupportsPasswordChange { get; set; }
    public bool? SupportsCustomRemotePort { get; set; }
    public bool? SupportsAdditionalIpAddresses { get; set; }
    public bool? SupportsSecurityGroup { get; set; }
    public bool? SupportsConsole { get; set; }
    public int Generation { get; set; } = 2;
    public string SecureBootTemplate { get; set; } = "MicrosoftWindows";
    public bool SecureBootEnabled { get; set; } = true;
    public string LinuxInitSystem { get; set; } = string.Empty;
    public string LinuxFirewall { get; set; } = string.Empty;
    public string SshConfigMode { get; set; } = string.Empty;
    public bool? CloudInitRequired { get; set; }
    public bool? DataDiskSupported { get; set; }
    /// <summary>
    /// Both disk bounds default to 0 here, not the 20 and 65536 of ResolvedTemplate.
    /// </summary>
    public int MinimumSystemDiskGB { get; set; }
    public int MaximumSystemDiskGB { get; set; }
}

public sealed class TemplateDiagnosticEntry
{
    public string Source { get; init; } = "auto";
    public string StorageProfileId { get; init; } = "default";
    public string ImageCode { get; init; } = string.Empty;
    public string TemplatePath { get; init; } = string.Empty;
    public string ManifestPath { get; init; } = string.Empty;
    public string Sha256Path { get; init; } = string.Empty;
    public bool Enabled { get; init; }
    /// <summary>
    /// A new entry starts as invalid and disabled unless set otherwise.
    /// </summary>
    public string Status { get; init; } = "invalid";
    public string Reason { get; init; } = string.Empty;
    /// <summary>
    /// Typed as object, so it can hold any shape of catalog item.
    /// </summary>
    public object? CatalogItem { get; init; }
    public ResolvedTemplate? ResolvedTemplate { get; init; }
}
