/*
 * Checks a VM creation request against its resolved template and checks the agent's configuration
 * at startup. Validate gathers field-keyed error messages instead of throwing, while
 * ValidateStartupConfigurationAsync throws on the first missing file, directory or bad golden
 * template and otherwise returns a completed task. IsSha256 checks the template hashes that the
 * startup check settles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZenriZa.HyperV.Agent;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Services;

public partial class Program
{
    /// <summary>
    /// Returns an empty dictionary when the request passes; keys are the request field paths and
    /// match case-insensitively.
    /// </summary>
    internal static Dictionary<string, string[]> Validate(CreateVmRequest request, ResolvedTemplate template)
    {
        var errors = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        // Any guest OS other than "linux" is treated as needing RDP on 3389.
        var expectedProtocol = template.GuestOs.Equals("linux", StringComparison.OrdinalIgnoreCase) ? "ssh" : "rdp";
        var expectedPort = expectedProtocol == "ssh" ? 22 : 3389;
        if (!request.RemoteAccess.Protocol.Equals(expectedProtocol, StringComparison.OrdinalIgnoreCase))
        {
            errors["remoteAccess.protocol"] = new[] { $"The selected {template.GuestOs} template requires {expectedProtocol} remote access." };
        }
        if (request.RemoteAccess.Port != expectedPort && !template.SupportsCustomRemotePort)
        {
            errors["remoteAccess.port"] = new[] { $"The selected template does not support custom {expectedProtocol.ToUpperInvariant()} ports." };
        }
        // This can replace the port error set just above: port 2222 on a template without custom
        // ports ends with the range message. The default port skips both checks.
        if (request.RemoteAccess.Port != expectedPort && request.RemoteAccess.Port is < 20000 or > 60000)
        {
            errors["remoteAccess.port"] = new[] { $"Port must be {expectedPort} or between 20000 and 60000." };
        }
        if (request.DiskGb < template.MinimumSystemDiskGB || request.DiskGb > template.MaximumSystemDiskGB)
        {
            errors["diskGb"] = new[] { $"The selected template requires diskGb between {template.MinimumSystemDiskGB} and {template.MaximumSystemDiskGB}." };
        }
        if (!template.DataDiskSupported && request.DataDisks.Count > 0)
        {
            errors["dataDisks"] = new[] { "The selected template does not support attached data disks." };
        }
        // Only the upper bound is checked here, so an empty hostname is not rejected by this
        // method.
        if (template.GuestOs.Equals("windows", StringComparison.OrdinalIgnoreCase) && request.Hostname.Length > 15)
        {
            errors["hostname"] = new[] { "Windows hostname must be 1-15 characters." };
        }
        return errors;
    }

    /// <summary>
    /// Checks run in order and stop at the first failure, so later problems are only reported once
    /// earlier ones are resolved.
    /// </summary>
    internal static Task ValidateStartupConfigurationAsync(AgentOptions options)
    {
        if (!File.Exists(options.ProvisionScriptPath))
        {
            throw new FileNotFoundException("Provisioning worker script not found.", options.ProvisionScriptPath);
        }
        if (!File.Exists(options.ManagementScriptPath))
        {
            throw new FileNotFoundException("Management worker script not found.", options.ManagementScriptPath);
        }
        if (!File.Exists(options.PowerShellModulePath))
        {
            throw new FileNotFoundException("PowerShell module not found.", options.PowerShellModulePath);
        }

        var templateDiscovery = options.TemplateDiscovery.NormalizedMode;
        // "hybrid" turns on both the automatic and the manual checks, and any other mode turns on
        // neither.
        var automatic = templateDiscovery is "auto" or "hybrid";
        var manual = templateDiscovery is "manual" or "hybrid";
        foreach (var profile in options.StorageProfiles)
        {
            // Instance and VHD roots are created if absent, but the image root is never created
            // and must already exist when discovery is automatic.
            Directory.CreateDirectory(profile.InstanceRoot);
            Directory.CreateDirectory(profile.SystemVhdRoot);
            Directory.CreateDirectory(profile.DataVhdRoot);
            if (automatic && !Directory.Exists(profile.ImageRoot))
            {
                throw new DirectoryNotFoundException("StorageProfile image root was not found: " + profile.ImageRoot);
            }
        }
        if (manual)
        {
            foreach (var template in options.Templates)
            {
                if (!File.Exists(template.Path))
                {
                    throw new FileNotFoundException("Configured template not found.", template.Path);
                }
                // A golden template whose file lacks the ReadOnly attribute stops startup.
                if ((File.GetAttributes(template.Path) & FileAttributes.ReadOnly) == 0)
                {
                    throw new InvalidOperationException("Golden template must be read-only: " + template.ImageCode);
                }
                // When a ".sha256" sidecar exists, its hash wins and is written back into the
                // configured template. A configured hash that is present must match it, ignoring
                // case.
                if (File.Exists(template.Path + ".sha256"))
                {
                    var sidecar = TemplateCatalog.ReadSidecarSha256(template.Path);
                    if (!string.IsNullOrWhiteSpace(template.Sha256) && !sidecar.Equals(template.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Golden template sidecar SHA-256 mismatch: " + template.ImageCode);
                    }
                    template.Sha256 = sidecar;
                }
                // Runs even without a sidecar, so the configured value alone must be a valid hash.
                if (!IsSha256(template.Sha256))
                {
                    throw new InvalidOperationException("Golden template SHA-256 is missing or invalid: " + template.ImageCode);
                }
            }
        }
        if (automatic && options.TemplateDiscovery.FailOnInvalidTemplate)
        {
            // Any scanned template whose status is neither "available" nor "disabled" counts as
            // invalid.
            var invalid = TemplateCatalog.Scan(options).Where(x => x.Status is not ("available" or "disabled")).ToArray();
            if (invalid.Length > 0)
            {
                throw new InvalidOperationException("Template discovery found invalid templates: " + string.Join("; ", invalid.Select(x => $"{x.StorageProfileId}/{x.ImageCode}:{x.Status}:{x.Reason}")));
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Null gives false, since the null-conditional length is never 64. Upper- and lower-case hex
    /// digits are both accepted.
    /// </summary>
    internal static bool IsSha256(string? value) =>
        value?.Length == 64 && value.All(Uri.IsHexDigit);
}
