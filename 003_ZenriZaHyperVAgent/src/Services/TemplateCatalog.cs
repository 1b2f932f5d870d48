/*
 * Builds the template catalog from configured templates and image files found on disk, and checks
 * each one before it is offered. Scan is the single source: List, GetDiagnostics and ResolveAsync
 * each run a fresh scan, so a file changed on disk shows up on the next call. For each candidate,
 * Inspect checks in order whether it is enabled, its manifest, whether the file exists, whether it
 * is read-only, and its hash. Resolve then fills in the template's settings from its definition,
 * then its manifest, then built-in defaults. Scans share HashCache across calls and threads.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenriZa.HyperV.Agent.Services;

/// <summary>
/// The golden-template catalog. "manual" lists the configured Templates, "auto" scans each storage
/// profile's ImageRoot for .vhdx/.vhd files, and "hybrid" does both. A template is available only
/// when its file is read-only and its SHA-256 (configured or from the "&lt;file&gt;.sha256" sidecar)
/// matches the file; every scan reports each template with its status and reason.
/// </summary>
public static class TemplateCatalog
{
    /// <summary>
    /// The web defaults read camelCase manifest properties and match names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Template hashes by path, reused while the file's length and write time are unchanged, so a
    /// scan does not read every multi-gigabyte image again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long Length, DateTime WrittenAt, string Sha256)> HashCache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Manual entries are added first, so the duplicate check in the auto loop can already see
    /// them.
    /// </summary>
    public static IReadOnlyList<TemplateDiagnosticEntry> Scan(AgentOptions options)
    {
        var mode = options.TemplateDiscovery.NormalizedMode;
        var entries = new List<TemplateDiagnosticEntry>();
        if (mode is "manual" or "hybrid")
        {
            // Manual templates are assigned to the storage profile found for "default", falling
            // back to the literal id "default".
            var profileId = options.FindStorageProfile("default")?.StorageProfileId ?? "default";
            // Manual entries pass no manifest path, so no manifest is read for them; their
            // configured hash, enabled flag and definition are used instead.
            entries.AddRange(options.Templates.Select(template => Inspect(options, "manual", profileId, template.ImageCode, template.Path, template.Sha256, template.Enabled, null, template)));
        }
        if (mode is "auto" or "hybrid")
        {
            foreach (var profile in options.StorageProfiles)
            {
                // A missing image root produces one invalid entry for the profile, and none of its
                // files are scanned.
                if (!Directory.Exists(profile.ImageRoot))
                {
                    entries.Add(new TemplateDiagnosticEntry
                    {
                        Source = "auto",
                        StorageProfileId = profile.StorageProfileId,
                        TemplatePath = profile.ImageRoot,
                        Status = "invalid",
                        Reason = "image_root_not_found",
                    });
                    continue;
                }
                // Only files directly in the root are listed. Extensions are compared lower-cased,
                // so "A.VHDX" is included, and the paths are sorted case-insensitively so repeated
                // scans give the same order.
                var images = Directory.EnumerateFiles(profile.ImageRoot)
                    .Where(path => Path.GetExtension(path).ToLowerInvariant() is ".vhdx" or ".vhd")
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase);
                foreach (var image in images)
                {
                    // The image code is the file name without its extension, so "ubuntu-24.vhdx"
                    // gives "ubuntu-24".
                    var imageCode = Path.GetFileNameWithoutExtension(image);
                    // A manual entry with the same code in the same profile wins in hybrid mode.
                    if (entries.Any(x => x.StorageProfileId.Equals(profile.StorageProfileId, StringComparison.OrdinalIgnoreCase)
                        && x.ImageCode.Equals(imageCode, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    // The manifest folder is taken from the profile first, then from the discovery
                    // settings, then from the image root. Auto entries have no configured hash, so
                    // their hash must come from a sidecar file.
                    var manifestRoot = FirstNonBlank(profile.ManifestRoot, options.TemplateDiscovery.ManifestRoot, profile.ImageRoot);
                    entries.Add(Inspect(options, "auto", profile.StorageProfileId, imageCode, image, string.Empty, true, Path.Combine(manifestRoot, imageCode + ".json"), null));
                }
            }
        }
        return entries;
    }

    /// <summary>
    /// The available templates, one catalog item each.
    /// </summary>
    public static IReadOnlyList<object> List(AgentOptions options) =>
        Scan(options).Where(x => x.Status == "available").Select(x => x.CatalogItem!).ToList();

    /// <summary>
    /// Every status other than available or disabled is counted as invalid. The entry list leaves
    /// out the resolved template and the catalog item.
    /// </summary>
    public static object GetDiagnostics(AgentOptions options)
    {
        var entries = Scan(options);
        return new
        {
            mode = options.TemplateDiscovery.NormalizedMode,
            requireManifest = options.TemplateDiscovery.RequireManifest,
            scannedAt = DateTimeOffset.UtcNow,
            available = entries.Count(x => x.Status == "available"),
            disabled = entries.Count(x => x.Status == "disabled"),
            invalid = entries.Count(x => x.Status is not ("available" or "disabled")),
            entries = entries.Select(x => new
            {
                x.Source,
                x.StorageProfileId,
                x.ImageCode,
                x.TemplatePath,
                x.ManifestPath,
                x.Sha256Path,
                x.Enabled,
                x.Status,
                x.Reason,
            }),
        };
    }

    /// <summary>
    /// Null when the profile has no template with this code. A template that exists but is not
    /// available throws, so the caller can report why it cannot be used.
    /// </summary>
    public static Task<ResolvedTemplate?> ResolveAsync(
        AgentOptions options,
        StorageProfileDefinition profile,
        string imageCode,
        CancellationToken cancellationToken)
    {
        // Everything here runs synchronously, and completed tasks are returned.
        cancellationToken.ThrowIfCancellationRequested();
        // The code must start with a letter or digit and be at most 100 characters of letters,
        // digits, dots, underscores or hyphens. A null code is checked as empty and rejected, and
        // ".hidden" is rejected too.
        if (!Regex.IsMatch(imageCode ?? string.Empty, "^[A-Za-z0-9][A-Za-z0-9._-]{0,99}$"))
            throw new InvalidOperationException("The template filename identifier is invalid.");
        // The first match wins. Because of the order Scan adds entries in, a manual entry comes
        // before an auto entry with the same code.
        var entry = Scan(options).FirstOrDefault(x =>
            x.StorageProfileId.Equals(profile.StorageProfileId, StringComparison.OrdinalIgnoreCase)
            && x.ImageCode.Equals(imageCode, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
            return Task.FromResult<ResolvedTemplate?>(null);
        // The message carries both status and reason, such as "Template x is invalid:
        // sha256_mismatch.".
        if (entry.Status != "available")
            throw new InvalidOperationException($"Template {imageCode} is {entry.Status}: {entry.Reason}.");
        return Task.FromResult(entry.ResolvedTemplate);
    }

    /// <summary>
    /// The sidecar holds the hex digest, optionally followed by the file name as sha256sum writes
    /// it; the digest is returned lower-cased.
    /// </summary>
    public static string ReadSidecarSha256(string templatePath)
    {
        // The text is split on whitespace into at most two parts. For a line like "<digest>
        // *image.vhdx", the first part is the digest, which Program.IsSha256 must accept.
        var text = File.ReadAllText(templatePath + ".sha256").Trim();
        var digest = text.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        if (!Program.IsSha256(digest))
            throw new InvalidDataException("The template SHA-256 sidecar does not hold a SHA-256 digest.");
        return digest.ToLowerInvariant();
    }

    private static TemplateDiagnosticEntry Inspect(
        AgentOptions options,
        string source,
        string storageProfileId,
        string imageCode,
        string path,
        string configuredSha256,
        bool configuredEnabled,
        string? manifestPath,
        TemplateDefinition? definition)
    {
        // For "x.vhdx" the sidecar is "x.vhdx.sha256"; that path is reported even when the file
        // does not exist.
        var sidecarPath = path + ".sha256";
        // A catalog item is built only when a resolved template is passed in, which happens only
        // for the "verified" result.
        TemplateDiagnosticEntry Result(string status, string reason, bool enabled = true, ResolvedTemplate? resolved = null) => new()
        {
            Source = source,
            StorageProfileId = storageProfileId,
            ImageCode = imageCode,
            TemplatePath = path,
            ManifestPath = manifestPath ?? string.Empty,
            Sha256Path = sidecarPath,
            Enabled = enabled,
            Status = status,
            Reason = reason,
            ResolvedTemplate = resolved,
            CatalogItem = resolved is null ? null : CatalogItem(source, resolved),
        };

        // A disabled template is reported before any file is opened or hashed.
        if (!configuredEnabled)
            return Result("disabled", "template_disabled", enabled: false);
        TemplateManifest? manifest = null;
        if (manifestPath is not null)
        {
            if (File.Exists(manifestPath))
            {
                try
                {
                    manifest = JsonSerializer.Deserialize<TemplateManifest>(File.ReadAllText(manifestPath), ManifestJsonOptions);
                }
                catch (JsonException)
                {
                    return Result("invalid", "manifest_unreadable");
                }
                if (manifest is null)
                    return Result("invalid", "manifest_unreadable");
                // A blank image code in the manifest is accepted; a filled one must match the
                // file's code, ignoring case.
                if (!string.IsNullOrWhiteSpace(manifest.ImageCode) && !manifest.ImageCode.Equals(imageCode, StringComparison.OrdinalIgnoreCase))
                    return Result("invalid", "manifest_image_code_mismatch");
                // A manifest can disable a template even though auto entries are enabled by
                // default.
                if (!manifest.Enabled)
                    return Result("disabled", "manifest_disabled", enabled: false);
            }
            else if (options.TemplateDiscovery.RequireManifest)
            {
                return Result("invalid", "manifest_missing");
            }
        }
        if (!File.Exists(path))
            return Result("invalid", "template_file_not_found");
        // The read-only check runs before any hashing.
        if ((File.GetAttributes(path) & FileAttributes.ReadOnly) == 0)
            return Result("invalid", "template_not_read_only");
        // When both a configured hash and a sidecar exist, they must agree, and the sidecar's
        // value is then used. With neither, expected stays empty and the result is sha256_missing.
        var expected = configuredSha256;
        if (File.Exists(sidecarPath))
        {
            string sidecar;
            try
            {
                sidecar = ReadSidecarSha256(path);
            }
            catch (InvalidDataException)
            {
                return Result("invalid", "sha256_sidecar_invalid");
            }
            if (!string.IsNullOrWhiteSpace(expected) && !sidecar.Equals(expected, StringComparison.OrdinalIgnoreCase))
                return Result("invalid", "sha256_sidecar_mismatch");
            expected = sidecar;
        }
        if (!Program.IsSha256(expected))
            return Result("invalid", "sha256_missing");
        // Hashing comes last because it is the costly step. It goes through HashCache and yields
        // lower-case hex.
        var actual = ComputeSha256(path);
        if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
            return Result("invalid", "sha256_mismatch");
        // The computed digest is passed on as the template's SHA-256.
        return Result("available", "verified", resolved: Resolve(storageProfileId, imageCode, path, actual, definition, manifest));
    }

    private static ResolvedTemplate Resolve(
        string storageProfileId,
        string imageCode,
        string path,
        string sha256,
        TemplateDefinition? definition,
        TemplateManifest? manifest)
    {
        // Each setting is taken from the configured definition, then the manifest, then a default.
        // The guest OS is trimmed and lower-cased, so " Linux" counts as Linux.
        var guestOs = (definition?.GuestOs ?? manifest?.GuestOs ?? "windows").Trim().ToLowerInvariant();
        var linux = guestOs == "linux";
        var adminUsername = definition?.AdminUsername ?? manifest?.AdminUsername ?? "Administrator";
        var provisioningMode = definition?.ProvisioningMode ?? manifest?.ProvisioningMode ?? "windows-unattend";
        // The defaults of both sources describe a Windows guest; a Linux guest left at them gets
        // the root login over SSH that the Linux executors work with.
        if (linux && adminUsername == "Administrator")
            adminUsername = "root";
        if (linux && provisioningMode == "windows-unattend")
            provisioningMode = "cloud-init";
        var loginUser = FirstNonBlank(definition?.DefaultLoginUser, manifest?.DefaultLoginUser, adminUsername);
        var loginProtocol = FirstNonBlank(definition?.DefaultLoginProtocol, manifest?.DefaultLoginProtocol, linux ? "ssh" : "rdp");
        // Only a positive port counts. With a definition port of 0, no manifest port and protocol
        // "ssh", the port is 22.
        var loginPort = definition?.DefaultLoginPort is > 0 ? definition.DefaultLoginPort
            : manifest?.DefaultLoginPort is > 0 ? manifest.DefaultLoginPort
            : loginProtocol == "ssh" ? 22 : 3389;
        var secureBootTemplate = definition?.SecureBootTemplate ?? manifest?.SecureBootTemplate ?? "MicrosoftWindows";
        // The Windows default secure-boot template is swapped for the UEFI certificate authority
        // template on a Linux guest.
        if (linux && secureBootTemplate == "MicrosoftWindows")
            secureBootTemplate = "MicrosoftUEFICertificateAuthority";
        // Generation defaults to 2. The system-disk bounds take the first positive value,
        // otherwise 20 and 65536. The Linux init, firewall and SSH settings fall back to empty
        // strings.
        var resolved = new ResolvedTemplate(
            storageProfileId,
            imageCode,
            path,
            sha256,
            definition?.Generation ?? manifest?.Generation ?? 2,
            secureBootTemplate,
            guestOs,
            adminUsername,
            provisioningMode)
        {
            DisplayName = FirstNonBlank(definition?.DisplayName, manifest?.DisplayName, imageCode),
            OsFamily = FirstNonBlank(definition?.OsFamily, manifest?.OsFamily, guestOs),
            OsDistribution = FirstNonBlank(definition?.OsDistribution, manifest?.OsDistribution, linux ? "linux" : "windows-server"),
            DefaultLoginUser = loginUser,
            DefaultLoginProtocol = loginProtocol,
            DefaultLoginPort = loginPort,
            SupportsReinstall = definition?.SupportsReinstall ?? manifest?.SupportsReinstall ?? true,
            SupportsPasswordChange = definition?.SupportsPasswordChange ?? manifest?.SupportsPasswordChange ?? true,
            SupportsCustomRemotePort = definition?.SupportsCustomRemotePort ?? manifest?.SupportsCustomRemotePort ?? true,
            SupportsAdditionalIpAddresses = definition?.SupportsAdditionalIpAddresses ?? manifest?.SupportsAdditionalIpAddresses ?? true,
            SupportsSecurityGroup = definition?.SupportsSecurityGroup ?? manifest?.SupportsSecurityGroup ?? true,
            SupportsConsole = definition?.SupportsConsole ?? manifest?.SupportsConsole ?? true,
            SecureBootEnabled = definition?.SecureBootEnabled ?? manifest?.SecureBootEnabled ?? true,
            CloudInitRequired = definition?.CloudInitRequired ?? manifest?.CloudInitRequired ?? linux,
            DataDiskSupported = definition?.DataDiskSupported ?? manifest?.DataDiskSupported ?? true,
            MinimumSystemDiskGB = definition?.MinimumSystemDiskGB is > 0 ? definition.MinimumSystemDiskGB : manifest?.MinimumSystemDiskGB is > 0 ? manifest.MinimumSystemDiskGB : 20,
            MaximumSystemDiskGB = definition?.MaximumSystemDiskGB is > 0 ? definition.MaximumSystemDiskGB : manifest?.MaximumSystemDiskGB is > 0 ? manifest.MaximumSystemDiskGB : 65536,
            LinuxInitSystem = FirstNonBlank(definition?.LinuxInitSystem, manifest?.LinuxInitSystem, string.Empty),
            LinuxFirewall = FirstNonBlank(definition?.LinuxFirewall, manifest?.LinuxFirewall, string.Empty),
            SshConfigMode = FirstNonBlank(definition?.SshConfigMode, manifest?.SshConfigMode, string.Empty),
        };
        return resolved;
    }

    /// <summary>
    /// The anonymous members become the item's property names, and the entry's source is included
    /// alongside the template fields.
    /// </summary>
    private static object CatalogItem(string source, ResolvedTemplate template) => new
    {
        template.ImageCode,
        template.DisplayName,
        template.StorageProfileId,
        source,
        template.GuestOs,
        template.OsFamily,
        template.OsDistribution,
        template.Generation,
        template.SecureBootEnabled,
        template.DefaultLoginUser,
        template.DefaultLoginProtocol,
        template.DefaultLoginPort,
        template.SupportsReinstall,
        template.SupportsPasswordChange,
        template.SupportsCustomRemotePort,
        template.SupportsAdditionalIpAddresses,
        template.SupportsSecurityGroup,
        template.SupportsConsole,
        template.DataDiskSupported,
        template.MinimumSystemDiskGB,
        template.MaximumSystemDiskGB,
        template.Sha256,
    };

    /// <summary>
    /// A cached hash is used only when both the length and the UTC write time match. Otherwise the
    /// whole file is read and the cache entry is replaced. Paths are keys compared ordinally, so
    /// differently cased paths are cached separately.
    /// </summary>
    private static string ComputeSha256(string path)
    {
        var info = new FileInfo(path);
        if (HashCache.TryGetValue(path, out var cached) && cached.Length == info.Length && cached.WrittenAt == info.LastWriteTimeUtc)
            return cached.Sha256;
        using var stream = File.OpenRead(path);
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(stream));
        HashCache[path] = (info.Length, info.LastWriteTimeUtc, sha256);
        return sha256;
    }

    /// <summary>
    /// Returns an empty string when every value is null or whitespace.
    /// </summary>
    private static string FirstNonBlank(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
}
