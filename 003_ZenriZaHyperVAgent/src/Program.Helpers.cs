/*
 * Builds hardware resize previews and checks and prepares VM creation requests. The validators
 * write errors into a case-insensitive dictionary keyed by field path, such as
 * "nics[1].ipAddress". Assigning a key replaces whatever was there, so when several checks fail on
 * one key only the last message is kept. NormalizeCreateVmRequest fills null collections, trims
 * values and copies the external NIC into the top-level network fields. ValidateCreateVmRequest
 * reads those collections directly, so normalization has to run before it.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Security;
using ZenriZa.HyperV.Agent.Services;
using ZenriZa.HyperV.Agent;

public partial class Program
{
    /// <summary>
    /// A request value left null falls back to the live Hyper-V value, so an unchanged dimension
    /// compares equal to itself. Only checks at level "fail" decide Supported. Checks at level
    /// "warn" are reported but never block.
    /// </summary>
    internal static HardwareResizePreview CreateHardwareResizePreview(VmRecord vm, HardwareResizeRequest request, VmHardwareInventory actual)
    {
        var cpu = request.Cpu ?? actual.Cpu;
        var requestedMemoryMb = request.MemoryMb ?? actual.MemoryMb;
        // Only memory growth needs host memory, and Math.Max turns a decrease into 0. For example,
        // going from 4096 MB to 6144 MB gives 2048 × 1048576 = 2147483648 bytes. The checked
        // context throws OverflowException instead of wrapping.
        var requiredBytes = checked(Math.Max(0, requestedMemoryMb - actual.MemoryMb) * 1024L * 1024L);
        var powerStateSupported = actual.State.Equals("Running", StringComparison.OrdinalIgnoreCase) ||
                                  actual.State.Equals("Off", StringComparison.OrdinalIgnoreCase);
        var cpuNotDowngrade = cpu >= actual.Cpu;
        var memoryNotDowngrade = requestedMemoryMb >= actual.MemoryMb;
        var requestedIncrease = cpu > actual.Cpu || requestedMemoryMb > actual.MemoryMb;
        // A memory change is allowed only when Dynamic Memory is off. A change to CPU alone passes
        // whatever the memory mode.
        var staticMemoryUnchanged = requestedMemoryMb == actual.MemoryMb || !actual.DynamicMemoryEnabled;
        // Free host memory must cover the growth plus 1 GiB. For 2 GiB of growth that means at
        // least 3221225472 free bytes. When there is no growth the check passes even if the host
        // is low on memory.
        var headroomPreserved = requiredBytes == 0 ||
                                actual.HostFreeMemoryBytes >= requiredBytes + (1024L * 1024L * 1024L);
        var checks = new List<HardwareResizeCheck>
        {
            new("vm_power_state", "fail", powerStateSupported,
                "The VM must be Running or Off before hardware resize."),
            new("cpu_no_downgrade", "fail", cpuNotDowngrade,
                "CPU downgrade is not supported by hardware resize phase 1."),
            new("memory_no_downgrade", "fail", memoryNotDowngrade,
                "Memory downgrade is not supported by hardware resize phase 1."),
            new("requested_increase", "fail", requestedIncrease,
                "The request must increase CPU or memory."),
            new("static_memory_compatible", "fail", staticMemoryUnchanged,
                "Memory resize for Dynamic Memory VMs is not supported by phase 1."),
            new("host_memory_headroom", "fail", headroomPreserved,
                "The host must retain at least 1 GB of free memory after the requested increase."),
            new("cpu_oversubscription", "warn",
                actual.HostLogicalProcessorCount <= 0 || cpu <= actual.HostLogicalProcessorCount,
                "The requested virtual CPU count exceeds the host logical processor count."),
            new("database_hardware_record", "warn", vm.Cpu == actual.Cpu && vm.MemoryMb == actual.MemoryMb,
                "The stored VM hardware record differs from the current Hyper-V configuration; Hyper-V values are authoritative.")
        };
        // A request that exceeds the host logical processor count is still supported here, because
        // that check is only "warn".
        var supported = checks.Where(x => x.Level.Equals("fail", StringComparison.OrdinalIgnoreCase)).All(x => x.Passed);
        // The restore flag is set only when the VM is Running now and the request asks to restore
        // its power state.
        return new HardwareResizePreview(VmDisplayId(vm), vm.Id, vm.Name, actual.State,
            actual.Cpu, cpu, actual.MemoryMb, requestedMemoryMb, true,
            actual.State.Equals("Running", StringComparison.OrdinalIgnoreCase) && request.RestorePreviousPowerState,
            supported, checks, actual.HostFreeMemoryBytes, requiredBytes, actual.ObservedAt);
    }

    /// <summary>
    /// Returns an empty dictionary when the request is valid. Each later check may overwrite a key
    /// that an earlier check set.
    /// </summary>
    internal static Dictionary<string, string[]> ValidateCreateVmRequest(CreateVmRequest request, AgentOptions options)
    {
        var rawErrors = new List<ValidationResult>();
        // Passing true runs every property attribute, not just Required. The bool result is
        // ignored because the error list carries the outcome.
        Validator.TryValidateObject(request, new ValidationContext(request), rawErrors, true);

        // Attribute errors on one member are grouped into one array. Later checks store a single
        // message per key instead.
        var errors = rawErrors
            .GroupBy(x => x.MemberNames.FirstOrDefault() ?? "request")
            .ToDictionary(
                x => x.Key,
                x => x.Select(y => y.ErrorMessage ?? "Invalid value.").ToArray(),
                StringComparer.OrdinalIgnoreCase);

        ValidateRemoteAccess(request.RemoteAccess, errors, "remoteAccess");
        ValidateBandwidthLimit(request.Bandwidth, options, null, errors, "bandwidth");
        if (request.SecurityPolicy is not null)
        {
            // Policy errors replace any entry with the same key.
            foreach (var error in SecurityPolicyValidator.Validate(request.SecurityPolicy, "securityPolicy"))
                errors[error.Key] = error.Value;
        }

        // The hostname must be 1–63 letters, digits or hyphens and must start and end with a
        // letter or digit. "web-01" passes, while "-web" and "web-" fail.
        if (!Regex.IsMatch(request.Hostname, @"^[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?$"))
        {
            errors["hostname"] = ["Hostname must be 1-63 characters using letters, digits, or internal hyphens."];
        }

        // The profile id must both match the 1–64 character pattern and be configured on this
        // node.
        if (!Regex.IsMatch(request.StorageProfileId, @"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$") ||
            options.FindStorageProfile(request.StorageProfileId) is null)
            errors["storageProfileId"] = ["The requested storage profile is not allowed on this node."];
        if (request.DataDisks.Count > options.MaxDataDisks)
            errors["dataDisks"] = [$"At most {options.MaxDataDisks} data disks are allowed."];
        // Errors on each disk are keyed by its position, for example "dataDisks[0].sizeGb" for a
        // hypothetical member.
        for (var index = 0; index < request.DataDisks.Count; index++)
        {
            var disk = request.DataDisks[index];
            var diskErrors = new List<ValidationResult>();
            Validator.TryValidateObject(disk, new ValidationContext(disk), diskErrors, true);
            foreach (var error in diskErrors)
                errors[$"dataDisks[{index}].{error.MemberNames.FirstOrDefault() ?? "request"}"] = [error.ErrorMessage ?? "Invalid value."];
            if (!string.IsNullOrWhiteSpace(disk.Label) && !Regex.IsMatch(disk.Label, @"^[A-Za-z0-9][A-Za-z0-9 _.-]{0,31}$"))
                errors[$"dataDisks[{index}].label"] = ["Data disk label contains unsupported characters."];
        }

        // The NIC count must be between 1 and 4 and also no more than MaxVmNics.
        if (request.Nics.Count is < 1 or > 4 || request.Nics.Count > options.MaxVmNics)
        {
            errors["nics"] = [$"Between 1 and {options.MaxVmNics} NICs are allowed."];
        }

        // The count, duplicate network, duplicate adapter, external count and duplicate IP checks
        // all write "nics". When several fail, the last one's message is the one reported.
        if (request.Nics.GroupBy(x => x.NetworkId, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1))
        {
            errors["nics"] = ["The same networkId may not be attached more than once."];
        }

        if (request.Nics.GroupBy(x => x.AdapterName, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1))
        {
            errors["nics"] = ["NIC adapterName values must be unique."];
        }

        var externalCount = 0;
        // Holds the string form of every parsed IPv4 address from primary and additional entries
        // across all NICs. A second occurrence anywhere is flagged on the entry where it repeats.
        var addressOwners = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var nicIndex = 0; nicIndex < request.Nics.Count; nicIndex++)
        {
            var nic = request.Nics[nicIndex];
            var prefix = $"nics[{nicIndex}]";
            var nicValidationResults = new List<ValidationResult>();
            Validator.TryValidateObject(nic, new ValidationContext(nic), nicValidationResults, true);
            foreach (var validationError in nicValidationResults)
                errors[prefix + "." + (validationError.MemberNames.FirstOrDefault() ?? "request")] = [validationError.ErrorMessage ?? "Invalid value."];
            if (!Regex.IsMatch(nic.AdapterName, @"^[A-Za-z0-9][A-Za-z0-9_-]{0,31}$"))
                errors[prefix + ".adapterName"] = ["AdapterName must use letters, digits, underscores, or hyphens."];
            // Only IPv4 is accepted. An IPv6 literal parses but is rejected by the family test.
            // Duplicates are checked only when parsing succeeds.
            if (!IPAddress.TryParse(nic.IpAddress, out var nicIp) || nicIp.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                errors[prefix + ".ipAddress"] = ["A valid IPv4 address is required."];
            else if (!addressOwners.Add(nicIp.ToString()))
                errors[prefix + ".ipAddress"] = ["Primary and additional IPv4 addresses must be unique across all NICs."];
            // DNS entries may be IPv4 or IPv6, since no family test is applied here.
            if (nic.DnsServers.Any(x => !IPAddress.TryParse(x, out _)))
                errors[prefix + ".dnsServers"] = ["All DNS server values must be valid IP addresses."];
            if (nic.AdditionalIpAddresses.Count > 16)
                errors[prefix + ".additionalIpAddresses"] = ["At most 16 additional IPv4 addresses are allowed on the external NIC."];
            for (var addressIndex = 0; addressIndex < nic.AdditionalIpAddresses.Count; addressIndex++)
            {
                var additional = nic.AdditionalIpAddresses[addressIndex];
                var addressPrefix = $"{prefix}.additionalIpAddresses[{addressIndex}]";
                // A null entry is reported and skipped. That is why normalization leaves null
                // entries in place.
                if (additional is null)
                {
                    errors[addressPrefix] = ["Additional IP entries must not be null."];
                    continue;
                }

                var additionalValidationResults = new List<ValidationResult>();
                Validator.TryValidateObject(additional, new ValidationContext(additional), additionalValidationResults, true);
                foreach (var validationError in additionalValidationResults)
                    errors[addressPrefix + "." + (validationError.MemberNames.FirstOrDefault() ?? "request")] = [validationError.ErrorMessage ?? "Invalid value."];
                if (!IPAddress.TryParse(additional.IpAddress, out var address) || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    errors[addressPrefix + ".ipAddress"] = ["A valid IPv4 address is required."];
                else if (!addressOwners.Add(address.ToString()))
                    errors[addressPrefix + ".ipAddress"] = ["Primary and additional IPv4 addresses must be unique across all NICs."];
            }

            // Network ids are matched ignoring case. SingleOrDefault throws if two configured
            // networks share such an id.
            var network = options.Networks.SingleOrDefault(x => x.NetworkId.Equals(nic.NetworkId, StringComparison.OrdinalIgnoreCase));
            if (network is null)
            {
                errors[prefix + ".networkId"] = ["The requested network is not allowed on this node."];
                // A NIC on an unknown network gets no role checks and does not count toward
                // externalCount.
                continue;
            }

            // An external NIC needs an IPv4 gateway and one to four DNS servers. Any other role
            // must have no gateway and no additional addresses.
            if (network.NetworkRole.Equals("external", StringComparison.OrdinalIgnoreCase))
            {
                externalCount++;
                if (!IPAddress.TryParse(nic.Gateway, out var nicGateway) ||
                    nicGateway.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    errors[prefix + ".gateway"] = ["An external NIC requires a valid IPv4 gateway."];
                if (nic.DnsServers.Length is < 1 or > 4)
                    errors[prefix + ".dnsServers"] = ["An external NIC requires one to four DNS servers."];
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(nic.Gateway))
                    errors[prefix + ".gateway"] = ["An internal NIC must not define a default gateway."];
                if (nic.AdditionalIpAddresses.Count > 0)
                    errors[prefix + ".additionalIpAddresses"] = ["Additional IPv4 addresses are supported only on the external NIC."];
            }
        }

        // Two NICs on external networks fail this check, and so do zero. An unknown network never
        // counts as external.
        if (externalCount != 1)
            errors["nics"] = ["Exactly one NIC must map to a configured external network."];

        // This compares the raw address strings, while addressOwners compares parsed addresses.
        if (request.Nics.GroupBy(x => x.IpAddress, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1))
        {
            errors["nics"] = ["NIC IPv4 addresses must be unique."];
        }

        return errors;
    }

    /// <summary>
    /// Mutates the request in place and must run before ValidateCreateVmRequest, which dereferences
    /// the collections filled here.
    /// </summary>
    internal static void NormalizeCreateVmRequest(CreateVmRequest request, AgentOptions options)
    {
        request.Nics ??= [];
        request.DataDisks ??= [];
        request.Bandwidth ??= new();
        request.RemoteAccess ??= new();
        // An empty protocol defaults to "rdp", and any other value is lowercased before
        // validation.
        request.RemoteAccess.Protocol = string.IsNullOrWhiteSpace(request.RemoteAccess.Protocol)
            ? "rdp" : request.RemoteAccess.Protocol.Trim().ToLowerInvariant();
        request.RemoteAccess.AllowedSourceCidrs ??= [];
        // Null CIDR entries become empty strings, so ValidateRemoteAccess reports them as empty
        // rather than throwing.
        request.RemoteAccess.AllowedSourceCidrs = request.RemoteAccess.AllowedSourceCidrs
            .Select(x => x?.Trim() ?? string.Empty).ToArray();
        if (request.SecurityPolicy is not null)
            SecurityPolicyValidator.Normalize(request.SecurityPolicy);
        foreach (var nic in request.Nics)
        {
            nic.DnsServers ??= [];
            nic.AdditionalIpAddresses ??= [];
            nic.IpAddress = nic.IpAddress?.Trim() ?? string.Empty;
            // A null entry is left for validation to report.
            nic.AdditionalIpAddresses.ForEach(address => { if (address is not null) address.IpAddress = address.IpAddress?.Trim() ?? string.Empty; });
        }

        // When no NIC list is given, the top-level network fields become a single NIC named
        // "External".
        if (request.Nics.Count == 0)
        {
            request.Nics.Add(new()
            {
                NetworkId = request.NetworkId,
                AdapterName = "External",
                IpAddress = request.IpAddress,
                PrefixLength = request.PrefixLength,
                Gateway = request.Gateway,
                DnsServers = request.DnsServers ?? []
            });
        }

        // Picks the first NIC on an external-role network, or the first NIC when none matches.
        // First cannot fail, because the list is non-empty after the step above. The top-level
        // fields are then overwritten so they always agree with that NIC.
        var external = request.Nics.FirstOrDefault(nic => options.Networks.Any(network =>
                           network.NetworkId.Equals(nic.NetworkId, StringComparison.OrdinalIgnoreCase) &&
                           network.NetworkRole.Equals("external", StringComparison.OrdinalIgnoreCase))) ??
                       request.Nics.First();
        request.NetworkId = external.NetworkId;
        request.IpAddress = external.IpAddress;
        request.PrefixLength = external.PrefixLength;
        request.Gateway = external.Gateway;
        request.DnsServers = external.DnsServers;
        // A blank storage profile becomes "default", which validation still has to find among the
        // configured profiles.
        request.StorageProfileId = string.IsNullOrWhiteSpace(request.StorageProfileId) ? "default" : request.StorageProfileId.Trim();
    }

    /// <summary>
    /// The service is optional. When it is null, download support is judged from the node options
    /// instead.
    /// </summary>
    internal static void ValidateBandwidthLimit(
        BandwidthLimitRequest bandwidth,
        AgentOptions options,
        BandwidthControlService? service,
        Dictionary<string, string[]> errors,
        string prefix)
    {
        var bandwidthValidationResults = new List<ValidationResult>();
        Validator.TryValidateObject(bandwidth, new ValidationContext(bandwidth), bandwidthValidationResults, true);
        foreach (var validationError in bandwidthValidationResults)
            errors[prefix + "." + (validationError.MemberNames.FirstOrDefault() ?? "request")] = [validationError.ErrorMessage ?? "Invalid value."];
        // A zero limit passes even when bandwidth control is disabled, so only positive values are
        // rejected.
        if (!options.BandwidthControl.Enabled && (bandwidth.UploadMbps > 0 || bandwidth.DownloadMbps > 0))
            errors[prefix] = ["Bandwidth control is disabled on this node."];
        if (bandwidth.UploadMbps > options.BandwidthControl.MaxMbps)
            errors[prefix + ".uploadMbps"] = [$"UploadMbps cannot exceed {options.BandwidthControl.MaxMbps}."];
        if (bandwidth.DownloadMbps > options.BandwidthControl.MaxMbps)
            errors[prefix + ".downloadMbps"] = [$"DownloadMbps cannot exceed {options.BandwidthControl.MaxMbps}."];
        // When a service is given, its answer alone decides. Without one, a download of 0 passes,
        // and a positive one passes only if the driver is configured and its control path exists.
        // For example, with no service, 100 Mbps and a missing path, this fails. It also replaces
        // any maximum-rate message on the same key.
        if (!(service?.CanApplyDownload(bandwidth.DownloadMbps) ?? bandwidth.DownloadMbps == 0 ||
                options.BandwidthControl.UsesZenriZaDriver &&
                File.Exists(options.BandwidthControl.DriverControlPath)))
            errors[prefix + ".downloadMbps"] = ["Download limiting requires the ZenriZa virtual-switch driver and controller to be installed on this node."];
    }

    /// <summary>
    /// A null value adds one error and stops. Otherwise a null CIDR array is replaced with an empty
    /// one on the object itself.
    /// </summary>
    internal static void ValidateRemoteAccess(
        RemoteAccessRequest? remoteAccess, Dictionary<string, string[]> errors, string prefix)
    {
        if (remoteAccess is null)
        {
            errors[prefix] = ["RemoteAccess is required."];
            return;
        }

        if (!remoteAccess.Protocol.Equals("rdp", StringComparison.OrdinalIgnoreCase) &&
            !remoteAccess.Protocol.Equals("ssh", StringComparison.OrdinalIgnoreCase))
            errors[prefix + ".protocol"] = ["Protocol must be rdp or ssh."];
        // The default port is 22 for ssh and 3389 otherwise, and any port from 20000 to 60000 is
        // also allowed. So ssh on 3389 fails, rdp on 22 fails, and 25000 works for either
        // protocol.
        var defaultPort = remoteAccess.Protocol.Equals("ssh", StringComparison.OrdinalIgnoreCase) ? 22 : 3389;
        if (remoteAccess.Port != defaultPort && (remoteAccess.Port < 20000 || remoteAccess.Port > 60000))
            errors[prefix + ".port"] = [$"Port must be {defaultPort} or between 20000 and 60000."];
        remoteAccess.AllowedSourceCidrs ??= [];
        if (remoteAccess.AllowedSourceCidrs.Length > 16)
            errors[prefix + ".allowedSourceCidrs"] = ["At most 16 source CIDRs are allowed."];
        // Duplicates are compared ignoring case. This message replaces the count-limit message on
        // the same key.
        if (remoteAccess.AllowedSourceCidrs.Any(string.IsNullOrWhiteSpace) ||
            remoteAccess.AllowedSourceCidrs.Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
                remoteAccess.AllowedSourceCidrs.Length)
            errors[prefix + ".allowedSourceCidrs"] = ["Source CIDRs must be non-empty and unique."];
        // Stops at the first value that does not parse. Only InvalidOperationException from
        // ParseCidr is treated as invalid input, and any other exception propagates.
        foreach (var source in remoteAccess.AllowedSourceCidrs)
        {
            try { RemoteAddressPolicy.ParseCidr(source); }
            catch (InvalidOperationException)
            {
                errors[prefix + ".allowedSourceCidrs"] = ["Every source value must be a valid IPv4 address or CIDR."];
                break;
            }
        }
    }

}
