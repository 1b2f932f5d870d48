/*
 * Holds the agent's settings as plain settable objects and checks them through
 * AgentOptions.Validate. Validate first decrypts a protected API secret and fills in derived
 * defaults, then throws InvalidOperationException at the first rule a setting breaks. It calls
 * each nested definition's own Validate, so nested checks run only through it or through direct
 * calls. Validation also changes state: it can overwrite ApiSecret, BackupRoot,
 * ManagementScriptPath and the console AllowedOrigins, so those values are final only after it
 * returns. FindStorageProfile resolves a profile id against the configured profiles, or builds a
 * default profile from the first legacy template when none are configured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ZenriZa.HyperV.Agent.Security;
using ZenriZa.HyperV.Agent.Services;

namespace ZenriZa.HyperV.Agent;

/// <summary>
/// Every property starts with a usable default or an empty value, so an unset key keeps what is
/// shown here, and Validate decides which empty values are errors.
/// </summary>
public sealed class AgentOptions
{
    public const string SectionName = "Agent";
    /// <summary>
    /// Upload limit for one request body when Agent:MaximumMigrationPackageBytes is not set: four
    /// times the 16 MiB chunk that the offline-migration sender puts in one request.
    /// </summary>
    public const long DefaultMaximumMigrationPackageBytes = 64L * 1024 * 1024;
    /// <summary>
    /// The default is a loopback HTTP URL, which Validate accepts without a certificate or a source
    /// allowlist.
    /// </summary>
    public string BindUrl { get; set; } = "http://127.0.0.1:8790";
    public string ApiKeyId { get; set; } = string.Empty;
    public string ApiSecret { get; set; } = string.Empty;
    /// <summary>
    /// Base64 text of a DPAPI blob with LocalMachine scope; when it is non-blank,
    /// ResolveProtectedSecret decrypts it and its UTF-8 text replaces ApiSecret, so it wins over
    /// any plain ApiSecret value.
    /// </summary>
    public string ApiSecretProtected { get; set; } = string.Empty;
    public string TlsCertificateThumbprint { get; set; } = string.Empty;
    /// <summary>
    /// CIDR allowlist, required only when BindUrl is plain HTTP on a non-loopback host; every entry
    /// must still get through RemoteAddressPolicy.ParseCidr during Validate.
    /// </summary>
    public List<string> AllowedRemoteCidrs { get; set; } = [];
    public ApiProtectionDefinition ApiProtection { get; set; } = new();
    public List<string> PlatformManagementCidrs { get; set; } = [];
    public string DatabasePath { get; set; } = string.Empty;
    public string PayloadRoot { get; set; } = string.Empty;
    public string DataProtectionKeyRoot { get; set; } = string.Empty;
    public string StateRoot { get; set; } = string.Empty;
    public string LogRoot { get; set; } = string.Empty;
    public string VmRoot { get; set; } = string.Empty;
    public string VhdRoot { get; set; } = string.Empty;
    public string BackupRoot { get; set; } = string.Empty;
    public string ProvisionScriptPath { get; set; } = string.Empty;
    public string ManagementScriptPath { get; set; } = string.Empty;
    public string PowerShellModulePath { get; set; } = string.Empty;
    public string SshClientPath { get; set; } = "ssh.exe";
    public string SshKeygenPath { get; set; } = "ssh-keygen.exe";
    public string NoCloudIsoToolPath { get; set; } = "builtin-imapi";
    public int MaxConcurrentTasks { get; set; } = 10;
    public int MaxAttempts { get; set; } = 3;
    public int RetryDelaySeconds { get; set; } = 20;
    public int RequestClockSkewSeconds { get; set; } = 300;
    public int GuestReadyTimeoutMinutes { get; set; } = 15;
    public int VmAutomaticStartDelaySeconds { get; set; } = 30;
    public int MaxVmNics { get; set; } = 4;
    public int MaxDataDisks { get; set; } = 8;
    public TemplateDiscoveryDefinition TemplateDiscovery { get; set; } = new();
    public List<TemplateDefinition> Templates { get; set; } = [];
    public List<StorageProfileDefinition> StorageProfiles { get; set; } = [];
    public List<NetworkDefinition> Networks { get; set; } = [];
    public BandwidthControlDefinition BandwidthControl { get; set; } = new();
    public ConsoleAccessDefinition Console { get; set; } = new();
    public LicenseDefinition License { get; set; } = new();
    public MetricsHistoryDefinition MetricsHistory { get; set; } = new();

    /// <summary>
    /// Checks run in a fixed order. The secret is resolved first so the length check sees the
    /// decrypted value. Derived paths are filled in before the empty-path loop, so a configured
    /// VhdRoot or ProvisionScriptPath is enough to satisfy BackupRoot or ManagementScriptPath.
    /// </summary>
    public void Validate()
    {
        ResolveProtectedSecret();
        if (string.IsNullOrWhiteSpace(BackupRoot) && !string.IsNullOrWhiteSpace(VhdRoot))
        {
            // Example: VhdRoot D:\VHD gives BackupRoot D:\VHD\Backups; an explicit BackupRoot is
            // kept as is.
            BackupRoot = Path.Combine(VhdRoot, "Backups");
        }
        if (string.IsNullOrWhiteSpace(ManagementScriptPath) && !string.IsNullOrWhiteSpace(ProvisionScriptPath))
        {
            // The management script is expected in the same directory as the provisioning script.
            // A ProvisionScriptPath with no directory part yields just the fixed file name.
            ManagementScriptPath = Path.Combine(
                Path.GetDirectoryName(ProvisionScriptPath) ?? string.Empty,
                "Invoke-ZenriZaManagement.ps1");
        }
        // Only absolute URLs with the http or https scheme pass; any other scheme, or a relative
        // value, throws.
        if (!Uri.TryCreate(BindUrl, UriKind.Absolute, out var bindUri)
            || bindUri.Scheme is not ("http" or "https"))
        {
            throw new InvalidOperationException(
                "Agent:BindUrl must be an absolute HTTP or HTTPS URL.");
        }
        // Empty strings and the exact literal GENERATE_DURING_INSTALL are refused for both the key
        // id and the secret.
        if (ApiKeyId is "" or "GENERATE_DURING_INSTALL"
            || ApiSecret is "" or "GENERATE_DURING_INSTALL")
        {
            throw new InvalidOperationException(
                "A real Agent API key id and secret are required.");
        }
        // Length is counted in UTF-16 characters of the secret, after any decryption.
        if (ApiSecret.Length < 32)
        {
            throw new InvalidOperationException(
                "Agent API secret must be at least 32 characters.");
        }
        // Loopback means an IP loopback host as reported by Uri.IsLoopback, or the name localhost
        // in any case. It relaxes only the allowlist rule below, not the HTTPS certificate rule.
        var loopback = bindUri.IsLoopback
            || bindUri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
        if (bindUri.Scheme == "https"
            && string.IsNullOrWhiteSpace(TlsCertificateThumbprint))
        {
            throw new InvalidOperationException(
                "An HTTPS Agent requires TlsCertificateThumbprint.");
        }
        // Taken together: https needs a thumbprint whatever the host; http on loopback needs
        // nothing more; http on any other host needs at least one allowed CIDR. A non-loopback
        // http bind with an empty allowlist throws, while the same host over https with a
        // thumbprint passes.
        if (!loopback && bindUri.Scheme != "https" && AllowedRemoteCidrs.Count == 0)
        {
            throw new InvalidOperationException(
                "Remote HTTP requires AllowedRemoteCidrs. Use HTTPS for authenticated access without a source allowlist.");
        }
        // Entries are parsed even when the list is not required, so one bad entry also fails
        // validation for HTTPS or loopback binds. The parsed value is not kept.
        foreach (var entry in AllowedRemoteCidrs)
        {
            RemoteAddressPolicy.ParseCidr(entry);
        }
        ApiProtection.Validate();
        if (MaxConcurrentTasks is < 1 or > 16)
        {
            throw new InvalidOperationException("Agent:MaxConcurrentTasks must be between 1 and 16 (default 10).");
        }
        if (VmAutomaticStartDelaySeconds is < 0 or > 300)
        {
            throw new InvalidOperationException(
                "Agent:VmAutomaticStartDelaySeconds must be between 0 and 300.");
        }
        // At most 32 entries, each non-blank and unique by case-insensitive text, and each then
        // parsed like the remote allowlist. Uniqueness is textual, so two spellings of the same
        // network both pass the distinct check.
        if (PlatformManagementCidrs.Count > 32)
        {
            throw new InvalidOperationException(
                "Agent:PlatformManagementCidrs supports at most 32 entries.");
        }
        if (PlatformManagementCidrs.Any(string.IsNullOrWhiteSpace)
            || PlatformManagementCidrs.Distinct(StringComparer.OrdinalIgnoreCase).Count() != PlatformManagementCidrs.Count)
        {
            throw new InvalidOperationException(
                "Agent:PlatformManagementCidrs entries must be non-empty and unique.");
        }
        foreach (var entry in PlatformManagementCidrs)
        {
            RemoteAddressPolicy.ParseCidr(entry);
        }
        // Each listed path must be non-blank, but unlike the storage profile paths these need not
        // be absolute. The three tool paths have defaults, so they fail only when they are
        // explicitly set blank.
        foreach (var path in new[] { DatabasePath, PayloadRoot, DataProtectionKeyRoot,
                                     StateRoot, LogRoot, VmRoot, VhdRoot, BackupRoot,
                                     ProvisionScriptPath, ManagementScriptPath,
                                     PowerShellModulePath, SshClientPath, SshKeygenPath,
                                     NoCloudIsoToolPath })
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new InvalidOperationException(
                    "Agent path settings cannot be empty.");
            }
        }
        // Discovery is validated before NormalizedMode is read, so the mode here is manual, auto
        // or hybrid. Manual needs legacy Templates, auto and hybrid need StorageProfiles, and
        // every mode needs at least one of the two.
        TemplateDiscovery.Validate();
        var templateDiscoveryMode = TemplateDiscovery.NormalizedMode;
        if (templateDiscoveryMode == "manual" && Templates.Count == 0)
        {
            throw new InvalidOperationException(
                "TemplateDiscovery manual mode requires at least one legacy template.");
        }
        if ((templateDiscoveryMode is "auto" or "hybrid") && StorageProfiles.Count == 0)
        {
            throw new InvalidOperationException(
                "TemplateDiscovery auto or hybrid mode requires at least one StorageProfile.");
        }
        if (StorageProfiles.Count == 0 && Templates.Count == 0)
        {
            throw new InvalidOperationException(
                "At least one StorageProfile or legacy template is required.");
        }
        if (Networks.Count == 0)
        {
            throw new InvalidOperationException("At least one network is required.");
        }
        // Grouping is case-insensitive, so imageCode Win2022 and win2022 collide; several
        // templates with an empty imageCode collide too.
        if (Templates.GroupBy(x => x.ImageCode, StringComparer.OrdinalIgnoreCase)
            .Any(x => x.Count() > 1))
        {
            throw new InvalidOperationException("Template imageCode values must be unique.");
        }
        if (Networks.GroupBy(x => x.NetworkId, StringComparer.OrdinalIgnoreCase)
            .Any(x => x.Count() > 1))
        {
            throw new InvalidOperationException("NetworkId values must be unique.");
        }
        // IsValidRole does not trim, so a role with surrounding spaces is rejected.
        if (Networks.Any(x => !NetworkDefinition.IsValidRole(x.NetworkRole)))
        {
            throw new InvalidOperationException("NetworkRole must be external or internal.");
        }
        if (Networks.Any(x => x.VlanId is < 0 or > 4094))
        {
            throw new InvalidOperationException("Network VLAN IDs must be between 0 and 4094.");
        }
        // NICs are limited to 1 to 4. Data disks are limited to 0 to 16, so zero data disks is
        // allowed.
        if (MaxVmNics is < 1 or > 4)
        {
            throw new InvalidOperationException("MaxVmNics must be between 1 and 4.");
        }
        if (MaxDataDisks is < 0 or > 16)
        {
            throw new InvalidOperationException("MaxDataDisks must be between 0 and 16.");
        }
        // Each nested section validates itself; Console.Validate may also fill in AllowedOrigins.
        BandwidthControl.Validate();
        Console.Validate();
        License.Validate();
        MetricsHistory.Validate();
        // Profile ids must be unique because FindStorageProfile uses SingleOrDefault, which throws
        // when more than one profile matches.
        if (StorageProfiles.GroupBy(x => x.StorageProfileId, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1))
        {
            throw new InvalidOperationException("StorageProfileId values must be unique.");
        }
        foreach (var profile in StorageProfiles)
        {
            // The blank check runs first because Regex.IsMatch throws on null. The pattern allows
            // 1 to 64 characters: a leading letter or digit, then letters, digits, dot, underscore
            // or hyphen. So ssd-01 passes, while .cache and any 65-character id fail.
            if (string.IsNullOrWhiteSpace(profile.StorageProfileId)
                || !Regex.IsMatch(profile.StorageProfileId, "^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$"))
            {
                throw new InvalidOperationException("StorageProfileId is invalid.");
            }
            // All four roots are required and must be fully qualified, so relative and
            // drive-relative paths such as C:vms fail; ManifestRoot may be left blank.
            foreach (var path in new[] { profile.InstanceRoot, profile.ImageRoot, profile.SystemVhdRoot, profile.DataVhdRoot })
            {
                if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
                {
                    throw new InvalidOperationException("StorageProfile paths must be absolute paths.");
                }
            }
            if (!string.IsNullOrWhiteSpace(profile.ManifestRoot)
                && !Path.IsPathFullyQualified(profile.ManifestRoot))
            {
                throw new InvalidOperationException("StorageProfile ManifestRoot must be an absolute path when configured.");
            }
            profile.Capacity.Validate(profile.StorageProfileId);
        }
    }

    /// <summary>
    /// Leaves ApiSecret untouched when no protected value is set. Otherwise it decodes the base64
    /// text and unprotects it with DPAPI machine scope, so the blob decrypts only on the machine
    /// that protected it. Bad base64 or a failed decrypt becomes an InvalidOperationException that
    /// keeps the original as its inner exception; other exception types pass through unchanged.
    /// </summary>
    public void ResolveProtectedSecret()
    {
        if (string.IsNullOrWhiteSpace(ApiSecretProtected))
        {
            return;
        }
        try
        {
            var encrypted = Convert.FromBase64String(ApiSecretProtected);
            var decrypted = ProtectedData.Unprotect(
                encrypted,
                null,
                DataProtectionScope.LocalMachine);
            ApiSecret = Encoding.UTF8.GetString(decrypted);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            throw new InvalidOperationException(
                "Agent ApiSecretProtected cannot be decrypted on this host.", ex);
        }
    }

    /// <summary>
    /// A null or blank id means default. When profiles are configured, the match is
    /// case-insensitive and an unknown id returns null. With no profiles, the requested id is not
    /// compared at all: the first legacy template yields a freshly built default profile on each
    /// call, and with no templates the result is null. Example: template Path D:\Images\win.vhdx
    /// and VhdRoot D:\VHD give ImageRoot D:\Images, SystemVhdRoot D:\VHD and DataVhdRoot
    /// D:\VHD\Data.
    /// </summary>
    public StorageProfileDefinition? FindStorageProfile(string? storageProfileId)
    {
        var id = string.IsNullOrWhiteSpace(storageProfileId) ? "default" : storageProfileId;
        if (StorageProfiles.Count > 0)
        {
            return StorageProfiles.SingleOrDefault(x => x.StorageProfileId.Equals(id, StringComparison.OrdinalIgnoreCase));
        }
        var legacyTemplate = Templates.FirstOrDefault();
        if (legacyTemplate is not null)
        {
            return new StorageProfileDefinition
            {
                StorageProfileId = "default",
                InstanceRoot = VmRoot,
                ImageRoot = Path.GetDirectoryName(legacyTemplate.Path) ?? string.Empty,
                SystemVhdRoot = VhdRoot,
                DataVhdRoot = Path.Combine(VhdRoot, "Data")
            };
        }
        return null;
    }
}

/// <summary>
/// Validate checks the ranges whether or not Enabled is set, so out-of-range values fail even when
/// history is switched off.
/// </summary>
public sealed class MetricsHistoryDefinition
{
    public bool Enabled { get; set; } = true;
    public int CollectionIntervalMinutes { get; set; } = 1;
    public int RetentionDays { get; set; } = 30;
    public int StartupDelaySeconds { get; set; } = 15;
    public int MaxQueryPoints { get; set; } = 10000;

    public void Validate()
    {
        // Accepted ranges are: interval 1 to 5 minutes, retention 7 to 30 days, startup delay 0 to
        // 300 seconds and query points 100 to 50000. At the defaults of 1 minute and 30 days,
        // retention spans 43,200 intervals, more than the 10000 points one query may return.
        if (CollectionIntervalMinutes is < 1 or > 5)
        {
            throw new InvalidOperationException(
                "Agent:MetricsHistory:CollectionIntervalMinutes must be between 1 and 5.");
        }
        if (RetentionDays is < 7 or > 30)
        {
            throw new InvalidOperationException(
                "Agent:MetricsHistory:RetentionDays must be between 7 and 30.");
        }
        if (StartupDelaySeconds is < 0 or > 300)
        {
            throw new InvalidOperationException(
                "Agent:MetricsHistory:StartupDelaySeconds must be between 0 and 300.");
        }
        if (MaxQueryPoints is < 100 or > 50000)
        {
            throw new InvalidOperationException(
                "Agent:MetricsHistory:MaxQueryPoints must be between 100 and 50000.");
        }
    }
}

/// <summary>
/// Validate ignores Enabled here as well, so Mode, ServerUrl and every range must be valid even
/// with licensing off.
/// </summary>
public sealed class LicenseDefinition
{
    public bool Enabled { get; set; } = true;
    public string Mode { get; set; } = "enforce";
    public string LicenseKey { get; set; } = string.Empty;
    public string ServerUrl { get; set; } = "https://license.vendor.example/api/v1";
    public int RefreshIntervalMinutes { get; set; } = 60;
    public int StartupJitterSeconds { get; set; } = 10;
    public int HttpTimeoutSeconds { get; set; } = 10;
    public int GracePeriodHours { get; set; } = 72;
    public string CacheFileName { get; set; } = "license-cache.dat";
    public bool RequireValidLicenseForProvision { get; set; } = true;
    public bool RequireValidLicenseForConsole { get; set; } = true;
    public bool RequireValidLicenseForBandwidth { get; set; } = true;
    public bool RequireValidLicenseForSecurityGroups { get; set; } = true;
    public bool RequireValidLicenseForLiveMigration { get; set; } = true;
    /// <summary>
    /// Sent as X-Api-Key to the licence server when set.
    /// </summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>
    /// The licence server's endpoints, both under ServerUrl.
    /// </summary>
    public string ValidateUrl => ServerUrl.TrimEnd('/') + "/licenses/validate";
    /// <summary>
    /// TrimEnd keeps exactly one slash at the join, so a ServerUrl ending in /api/v1/ or /api/v1
    /// gives the same endpoint.
    /// </summary>
    public string NodeDeactivateUrl => ServerUrl.TrimEnd('/') + "/licenses/deactivate";

    /// <summary>
    /// A blank Mode counts as enforce; otherwise the trimmed lowercase form is used, so " Observe "
    /// becomes observe.
    /// </summary>
    public string NormalizedMode => string.IsNullOrWhiteSpace(Mode)
        ? "enforce"
        : Mode.Trim().ToLowerInvariant();

    public void Validate()
    {
        if (NormalizedMode is not ("observe" or "enforce"))
        {
            throw new InvalidOperationException("Agent:License:Mode must be observe or enforce.");
        }
        // Only the https scheme is accepted, so an http licence server URL fails even when it
        // points at loopback.
        if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out var serverUri)
            || serverUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException(
                "Agent:License:ServerUrl must be an absolute HTTPS URL.");
        }
        if (RefreshIntervalMinutes is < 5 or > 1440)
        {
            throw new InvalidOperationException(
                "Agent:License:RefreshIntervalMinutes must be between 5 and 1440.");
        }
        if (StartupJitterSeconds is < 0 or > 300)
        {
            throw new InvalidOperationException(
                "Agent:License:StartupJitterSeconds must be between 0 and 300.");
        }
        if (HttpTimeoutSeconds is < 2 or > 60)
        {
            throw new InvalidOperationException(
                "Agent:License:HttpTimeoutSeconds must be between 2 and 60.");
        }
        if (GracePeriodHours is < 0 or > 720)
        {
            throw new InvalidOperationException(
                "Agent:License:GracePeriodHours must be between 0 and 720.");
        }
        // The cache name must be a bare file name. Blank text, or any character from
        // Path.GetInvalidFileNameChars (which includes the directory separator), is refused.
        if (string.IsNullOrWhiteSpace(CacheFileName)
            || CacheFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new InvalidOperationException(
                "Agent:License:CacheFileName must be a valid file name.");
        }
    }
}

/// <summary>
/// A blank Mode falls back to auto, matching the property default. ManifestRoot is optional but
/// must be fully qualified when given.
/// </summary>
public sealed class TemplateDiscoveryDefinition
{
    public string Mode { get; set; } = "auto";
    public string ManifestRoot { get; set; } = string.Empty;
    public bool RequireManifest { get; set; }
    public bool FailOnInvalidTemplate { get; set; }

    public string NormalizedMode => string.IsNullOrWhiteSpace(Mode)
        ? "auto"
        : Mode.Trim().ToLowerInvariant();

    public void Validate()
    {
        if (NormalizedMode is not ("manual" or "auto" or "hybrid"))
        {
            throw new InvalidOperationException(
                "Agent:TemplateDiscovery:Mode must be manual, auto, or hybrid.");
        }
        if (!string.IsNullOrWhiteSpace(ManifestRoot)
            && !Path.IsPathFullyQualified(ManifestRoot))
        {
            throw new InvalidOperationException(
                "Agent:TemplateDiscovery:ManifestRoot must be an absolute path when configured.");
        }
    }
}

/// <summary>
/// Nothing is checked or defaulted while Enabled is false, so a disabled section may hold any
/// values.
/// </summary>
public sealed class ConsoleAccessDefinition
{
    public bool Enabled { get; set; }
    public string ConsoleHostPath { get; set; } = string.Empty;
    public string GatewayPath { get; set; } = string.Empty;
    public string DataRoot { get; set; } = string.Empty;
    public string PublicBaseUrl { get; set; } = string.Empty;
    public string MediaBindAddress { get; set; } = "127.0.0.1";
    public int MaxConcurrentSessions { get; set; } = 2;
    public int DefaultTtlSeconds { get; set; } = 60;
    public int MaxTtlSeconds { get; set; } = 300;
    public int SignalingPortStart { get; set; } = 49200;
    public int SignalingPortEnd { get; set; } = 49219;
    public int MediaPortStart { get; set; } = 48000;
    public int MediaPortEnd { get; set; } = 48019;
    public List<string> AllowedOrigins { get; set; } = [];

    public void Validate()
    {
        if (!Enabled)
        {
            return;
        }
        foreach (var path in new[] { ConsoleHostPath, GatewayPath, DataRoot })
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            {
                throw new InvalidOperationException(
                    "Enabled Agent:Console paths must be absolute.");
            }
        }
        // ParseBaseUrl runs before the origin checks. An empty origin list is filled with the base
        // URL's scheme, host and port, with its path dropped.
        var baseUri = ConsolePublicUrls.ParseBaseUrl(PublicBaseUrl);
        if (AllowedOrigins.Count == 0)
        {
            AllowedOrigins = [baseUri.GetLeftPart(UriPartial.Authority).TrimEnd('/')];
        }
        // Only a concrete IPv4 address passes: IPAddress.Any and every IPv6 address are refused.
        if (!IPAddress.TryParse(MediaBindAddress, out var bindAddress)
            || bindAddress.AddressFamily != AddressFamily.InterNetwork
            || bindAddress.Equals(IPAddress.Any))
        {
            throw new InvalidOperationException(
                "Agent:Console:MediaBindAddress must be a specific IPv4 address.");
        }
        if (MaxConcurrentSessions is < 1 or > 2)
        {
            throw new InvalidOperationException(
                "Agent:Console:MaxConcurrentSessions must be between 1 and 2.");
        }
        // Both TTLs must lie between 30 and 300 seconds, and the default may not exceed the
        // maximum; the defaults of 60 and 300 pass.
        if (DefaultTtlSeconds is < 30 or > 300 || MaxTtlSeconds is < 30 or > 300
            || DefaultTtlSeconds > MaxTtlSeconds)
        {
            throw new InvalidOperationException(
                "Agent:Console TTL values must be between 30 and 300 seconds.");
        }
        // Range sizes count both ends. Signaling must start between 49200 and 49299 and hold from
        // MaxConcurrentSessions up to 20 ports; the defaults 49200 to 49219 hold exactly 20. Media
        // may start from 1024 and hold up to 64 ports. The default media range 48000 to 48019
        // holds 20, and with two sessions a one-port range fails.
        if (SignalingPortStart is < 49200 or > 49299
            || SignalingPortEnd < SignalingPortStart
            || SignalingPortEnd - SignalingPortStart + 1 < MaxConcurrentSessions
            || SignalingPortEnd - SignalingPortStart + 1 > 20)
        {
            throw new InvalidOperationException("Agent:Console signaling port range is invalid.");
        }
        if (MediaPortStart is < 1024 or > 65535
            || MediaPortEnd < MediaPortStart
            || MediaPortEnd - MediaPortStart + 1 < MaxConcurrentSessions
            || MediaPortEnd - MediaPortStart + 1 > 64)
        {
            throw new InvalidOperationException("Agent:Console media port range is invalid.");
        }
        if (AllowedOrigins.Any(string.IsNullOrWhiteSpace)
            || AllowedOrigins.Distinct(StringComparer.OrdinalIgnoreCase).Count() != AllowedOrigins.Count)
        {
            throw new InvalidOperationException(
                "Agent:Console:AllowedOrigins entries must be non-empty and unique.");
        }
        // An origin may hold only a scheme, host and optional port. A bare origin passes because
        // Uri reports its AbsolutePath as /, while one with a path segment, query or fragment
        // fails.
        foreach (var origin in AllowedOrigins)
        {
            if (!Uri.TryCreate(origin, UriKind.Absolute, out var originUri)
                || originUri.AbsolutePath != "/"
                || !string.IsNullOrEmpty(originUri.Query)
                || !string.IsNullOrEmpty(originUri.Fragment)
                || originUri.Scheme is not ("http" or "https"))
            {
                throw new InvalidOperationException(
                    "Agent:Console:AllowedOrigins must contain origin-only HTTP or HTTPS URLs.");
            }
        }
        if (!baseUri.IsLoopback && AllowedOrigins.Count == 0)
        {
            throw new InvalidOperationException(
                "Remote console access requires at least one AllowedOrigins entry.");
        }
    }
}

/// <summary>
/// MaxMbps is checked whether or not Enabled is set. DownloadProvider is compared
/// case-insensitively and must be disabled or the driver value, and only the driver value makes an
/// absolute DriverControlPath required.
/// </summary>
public sealed class BandwidthControlDefinition
{
    public bool Enabled { get; set; } = true;
    public int MaxMbps { get; set; } = 100000;
    public string DownloadProvider { get; set; } = "disabled";
    public string DriverControlPath { get; set; } = string.Empty;

    public bool UsesZenriZaDriver =>
        DownloadProvider.Equals("zenriza-vswitch-driver", StringComparison.OrdinalIgnoreCase);

    public void Validate()
    {
        if (MaxMbps is < 1 or > 100000)
        {
            throw new InvalidOperationException("Agent:BandwidthControl:MaxMbps must be between 1 and 100000.");
        }
        if (!DownloadProvider.Equals("disabled", StringComparison.OrdinalIgnoreCase)
            && !UsesZenriZaDriver)
        {
            throw new InvalidOperationException("Agent:BandwidthControl:DownloadProvider must be disabled or zenriza-vswitch-driver.");
        }
        if (UsesZenriZaDriver
            && (string.IsNullOrWhiteSpace(DriverControlPath)
                || !Path.IsPathFullyQualified(DriverControlPath)))
        {
            throw new InvalidOperationException("ZenriZa download bandwidth control requires an absolute DriverControlPath.");
        }
    }
}

/// <summary>
/// In this file, only ImageCode uniqueness is checked. The directory of Path becomes the ImageRoot
/// of the built default profile when no StorageProfiles are configured. The nullable flags keep an
/// unset value apart from false.
/// </summary>
public sealed class TemplateDefinition
{
    public string ImageCode { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public int Generation { get; set; } = 2;
    public bool SecureBootEnabled { get; set; } = true;
    public string SecureBootTemplate { get; set; } = "MicrosoftWindows";
    public string GuestOs { get; set; } = "windows";
    public string AdminUsername { get; set; } = "Administrator";
    public string ProvisioningMode { get; set; } = "windows-unattend";
    public string OsFamily { get; set; } = string.Empty;
    public string OsDistribution { get; set; } = string.Empty;
    public string DefaultLoginUser { get; set; } = string.Empty;
    public int DefaultLoginPort { get; set; }
    public string DefaultLoginProtocol { get; set; } = string.Empty;
    public string LinuxInitSystem { get; set; } = string.Empty;
    public string LinuxFirewall { get; set; } = string.Empty;
    public string SshConfigMode { get; set; } = string.Empty;
    public bool? SupportsReinstall { get; set; }
    public bool? SupportsPasswordChange { get; set; }
    public bool? SupportsCustomRemotePort { get; set; }
    public bool? SupportsAdditionalIpAddresses { get; set; }
    public bool? SupportsSecurityGroup { get; set; }
    public bool? SupportsConsole { get; set; }
    public bool? CloudInitRequired { get; set; }
    public bool? DataDiskSupported { get; set; }
    public int MinimumSystemDiskGB { get; set; }
    public int MaximumSystemDiskGB { get; set; }
}

/// <summary>
/// Validate requires unique NetworkId values (case-insensitive), a role accepted by IsValidRole,
/// and a VLAN ID from 0 to 4094.
/// </summary>
public sealed class NetworkDefinition
{
    public string NetworkId { get; set; } = "extranet";
    public string SwitchName { get; set; } = "zenriza_extranet_vmswitch";
    public string NetworkRole { get; set; } = "external";
    public int VlanId { get; set; }

    /// <summary>
    /// Matches external or internal case-insensitively and without trimming; null is never valid.
    /// </summary>
    public static bool IsValidRole(string? value)
    {
        return value is not null
            && (value.Equals("external", StringComparison.OrdinalIgnoreCase)
                || value.Equals("internal", StringComparison.OrdinalIgnoreCase));
    }
}
