    /*
     * Translates a security policy, remote-access sources and platform-management CIDRs into a
     * weighted list of Hyper-V extended port ACL entries, pushes that list to one VM network
     * adapter through a PowerShell child process, and reads the managed entries back. ApplyAsync
     * builds the entries and writes a camelCase JSON request to the worker's standard input. The
     * apply script swaps the old managed set for the new one behind a temporary inbound deny, and
     * it verifies and rolls back inside PowerShell. InspectAsync runs a read-only script over the
     * same weight range. Both paths normalize entries the same way on each side, classify them by
     * weight and hash them with SHA-256, so the same set gives the same hash.
     */
    using System.Diagnostics;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json;
    using System.Text.RegularExpressions;
    using ZenriZa.HyperV.Agent.Contracts;
    using Microsoft.Extensions.Options;

    namespace ZenriZa.HyperV.Agent.Services;

    /// <summary>
    /// Applies security policies to Hyper-V Extended Port ACL entries and reads them back, using PowerShell.
    /// </summary>
    public sealed class SecurityPolicyService
    {
        /// <summary>
        /// Only ACL entries whose weight lies in this inclusive range are read, removed or replaced
        /// by the scripts; entries outside it on the adapter are left as they are. The layout
        /// inside the range is: default actions at 10001 and 10002, customer rules at 30000 minus
        /// priority, preserved remote access from 40000, platform management from 50000, network
        /// locks at 64900 and 64901, and the temporary deny at 65000.
        /// </summary>
        public const int ManagedWeightMinimum = 10000;
        public const int ManagedWeightMaximum = 65000;
        /// <summary>
        /// Weight of the inbound deny that is present during an apply. It equals
        /// ManagedWeightMaximum, and the two network-lock weights are derived from it as
        /// TemporaryDenyWeight - 100 and - 99, that is 64900 and 64901.
        /// </summary>
        public const int TemporaryDenyWeight = 65000;
        private const int DefaultInboundWeight = 10001;
        private const int DefaultOutboundWeight = 10002;
        /// <summary>
        /// A customer rule's weight is this base plus ManagedWeightMinimum minus the rule priority.
        /// Priority 100 gives 20000 + 10000 - 100 = 29900, so a lower priority number yields a
        /// higher weight.
        /// </summary>
        private const int CustomerRuleWeightBase = 20000;
        /// <summary>
        /// Each preserved remote-access source gets this base plus its index in the sorted,
        /// de-duplicated source list; ClassifyAclEntry maps any weight from here up to 49999 back
        /// to preserve-remote-access.
        /// </summary>
        private const int PreservedRemoteAccessWeightBase = 40000;
        /// <summary>
        /// Each platform-management CIDR gets this base plus its sorted index. Weights from here to
        /// below 65000 classify as platform-management, except the two network-lock weights.
        /// </summary>
        private const int PlatformManagementWeightBase = 50000;
        private readonly ILogger<SecurityPolicyService> _logger;
        private readonly AgentOptions options;

        /// <summary>
        /// Read-only worker. It reads the JSON request from standard input, resolves the adapter
        /// and keeps ACL entries within the managed weight range. It reports whether an entry at
        /// the temporary deny weight exists and emits every other managed entry, network locks
        /// included, normalized and sorted by weight as compact JSON. Its Normalize-Acl functions
        /// mirror NormalizeAclValue, NormalizePort, NormalizeIpAddress and NormalizeProtocol, so a
        /// change on one side must be made on the other or counts and hashes drift.
        /// </summary>
        private const string InspectScript = "$ErrorActionPreference='Stop'\nSet-StrictMode -Version 2.0\n$request=[Console]::In.ReadToEnd()|ConvertFrom-Json\nImport-Module Hyper-V -ErrorAction Stop\n$adapter=Get-VMNetworkAdapter -VMName ([string]$request.vmName) -Name ([string]$request.adapterName) -ErrorAction Stop\nfunction Normalize-AclValue {\n  param($value)\n  $normalized=([string]$value).Trim().ToLowerInvariant()\n  if([string]::IsNullOrWhiteSpace($normalized)-or $normalized -eq 'any'-or $normalized -eq '*'){return $null}\n  return $normalized\n}\nfunction Normalize-AclIpAddress {\n  param($value)\n  $normalized=Normalize-AclValue $value\n  if($null -ne $normalized -and $normalized.EndsWith('/32')){return $normalized.Substring(0,$normalized.Length-3)}\n  return $normalized\n}\nfunction Normalize-AclPort {\n  param($value)\n  $normalized=Normalize-AclValue $value\n  if($null -eq $normalized -or $normalized -eq '0'-or $normalized -eq '0-65535'){return $null}\n  $parts=@($normalized.Split('-',2)|ForEach-Object{$_.Trim()})\n  if($parts.Count -eq 2 -and $parts[0] -eq $parts[1]){return $parts[0]}\n  return $normalized.Replace(' ','')\n}\nfunction Normalize-AclProtocol {\n  param($value)\n  $normalized=Normalize-AclValue $value\n  if($normalized -eq '0'){return $null}\n  if($normalized -eq '6'){return 'tcp'}\n  if($normalized -eq '17'){return 'udp'}\n  if($normalized -eq 'icmp'){return '1'}\n  return $normalized\n}\nfunction Convert-ManagedEntry {\n  param($entry)\n  [PSCustomObject]@{\n    action=Normalize-AclValue $entry.Action\n    direction=Normalize-AclValue $entry.Direction\n    remoteIPAddress=Normalize-AclIpAddress $entry.RemoteIPAddress\n    localPort=Normalize-AclPort $entry.LocalPort\n    remotePort=Normalize-AclPort $entry.RemotePort\n    protocol=Normalize-AclProtocol $entry.Protocol\n    weight=[int]$entry.Weight\n    stateful=[bool]$entry.Stateful\n  }\n}\n$managed=@(Get-VMNetworkAdapterExtendedAcl -VMNetworkAdapter $adapter -ErrorAction Stop|Where-Object{[int]$_.Weight -ge [int]$request.managedWeightMinimum -and [int]$_.Weight -le [int]$request.managedWeightMaximum})\n$temporary=@($managed|Where-Object{[int]$_.Weight -eq [int]$request.temporaryDenyWeight})\n$entries=@($managed|Where-Object{[int]$_.Weight -ne [int]$request.temporaryDenyWeight}|ForEach-Object{Convert-ManagedEntry $_}|Sort-Object weight)\n[PSCustomObject]@{entries=@($entries);temporaryDenyPresent=($temporary.Count -gt 0)}|ConvertTo-Json -Depth 8 -Compress";

        /// <summary>
        /// Apply worker; each step records its name in $stage for error reports. It checks that the
        /// three ACL commands exist and snapshots managed entries other than the temporary deny and
        /// the two lock weights. It adds the inbound temporary deny if none exists before removing
        /// the snapshot and adding the requested entries. Verification compares compact JSON of the
        /// normalized actual and expected entries case-sensitively. On failure it removes partial
        /// entries, re-adds the snapshot and drops the deny. If that rollback fails, it writes
        /// ROLLBACK_FAILED to standard error.
        /// </summary>
        private const string ApplyScript = "$ErrorActionPreference='Stop'\nSet-StrictMode -Version 2.0\n$stage='read_request'\ntry {\n  $request=[Console]::In.ReadToEnd()|ConvertFrom-Json\n  $stage='import_hyperv'\n  Import-Module Hyper-V -ErrorAction Stop\n  $stage='check_commands'\n  foreach($command in @('Add-VMNetworkAdapterExtendedAcl','Get-VMNetworkAdapterExtendedAcl','Remove-VMNetworkAdapterExtendedAcl')){\n    if(-not (Get-Command $command -ErrorAction SilentlyContinue)){throw \"Required Hyper-V command is unavailable: $command\"}\n  }\n  $stage='resolve_adapter'\n  $adapter=Get-VMNetworkAdapter -VMName ([string]$request.vmName) -Name ([string]$request.adapterName) -ErrorAction Stop\n  function Get-Managed {\n    @(Get-VMNetworkAdapterExtendedAcl -VMNetworkAdapter $adapter -ErrorAction Stop|Where-Object{[int]$_.Weight -ge [int]$request.managedWeightMinimum -and [int]$_.Weight -le [int]$request.managedWeightMaximum})\n  }\n  function Normalize-AclValue {\n    param($value)\n    $normalized=([string]$value).Trim().ToLowerInvariant()\n    if([string]::IsNullOrWhiteSpace($normalized)-or $normalized -eq 'any'-or $normalized -eq '*'){return $null}\n    return $normalized\n  }\n  function Normalize-AclIpAddress {\n    param($value)\n    $normalized=Normalize-AclValue $value\n    if($null -ne $normalized -and $normalized.EndsWith('/32')){return $normalized.Substring(0,$normalized.Length-3)}\n    return $normalized\n  }\n  function Normalize-AclPort {\n    param($value)\n    $normalized=Normalize-AclValue $value\n    if($null -eq $normalized -or $normalized -eq '0'-or $normalized -eq '0-65535'){return $null}\n    $parts=@($normalized.Split('-',2)|ForEach-Object{$_.Trim()})\n    if($parts.Count -eq 2 -and $parts[0] -eq $parts[1]){return $parts[0]}\n    return $normalized.Replace(' ','')\n  }\n  function Normalize-AclProtocol {\n    param($value)\n    $normalized=Normalize-AclValue $value\n    if($normalized -eq '0'){return $null}\n    if($normalized -eq '6'){return 'tcp'}\n    if($normalized -eq '17'){return 'udp'}\n    if($normalized -eq 'icmp'){return '1'}\n    return $normalized\n  }\n  function Convert-ManagedEntry {\n    param($entry)\n    [PSCustomObject]@{\n      action=Normalize-AclValue $entry.Action\n      direction=Normalize-AclValue $entry.Direction\n      remoteIPAddress=Normalize-AclIpAddress $entry.RemoteIPAddress\n      localPort=Normalize-AclPort $entry.LocalPort\n      remotePort=Normalize-AclPort $entry.RemotePort\n      protocol=Normalize-AclProtocol $entry.Protocol\n      weight=[int]$entry.Weight\n      stateful=[bool]$entry.Stateful\n    }\n  }\n  function Add-ManagedEntry {\n    param($entry)\n    $parameters=@{\n      VMNetworkAdapter=$adapter\n      Action=[string]$entry.action\n      Direction=[string]$entry.direction\n      Weight=[int]$entry.weight\n      Stateful=[bool]$entry.stateful\n      ErrorAction='Stop'\n    }\n    if(-not [string]::IsNullOrWhiteSpace([string]$entry.remoteIPAddress)){$parameters.RemoteIPAddress=[string]$entry.remoteIPAddress}\n    if(-not [string]::IsNullOrWhiteSpace([string]$entry.localPort)){$parameters.LocalPort=[string]$entry.localPort}\n    if(-not [string]::IsNullOrWhiteSpace([string]$entry.remotePort)){$parameters.RemotePort=[string]$entry.remotePort}\n    if(-not [string]::IsNullOrWhiteSpace([string]$entry.protocol)){$parameters.Protocol=[string]$entry.protocol}\n    Add-VMNetworkAdapterExtendedAcl @parameters|Out-Null\n  }\n  $stage='read_existing_acl'\n  $managedBefore=@(Get-Managed)\n  $lockWeights=@([int]$request.networkLockInboundWeight,[int]$request.networkLockOutboundWeight)\n  $oldManaged=@($managedBefore|Where-Object{[int]$_.Weight -ne [int]$request.temporaryDenyWeight -and $lockWeights -notcontains [int]$_.Weight})\n  $temporary=@($managedBefore|Where-Object{[int]$_.Weight -eq [int]$request.temporaryDenyWeight})\n  if($temporary.Count -eq 0){\n    $stage='add_temporary_deny'\n    Add-VMNetworkAdapterExtendedAcl -VMNetworkAdapter $adapter -Action Deny -Direction Inbound -Weight ([int]$request.temporaryDenyWeight) -Stateful $false -ErrorAction Stop|Out-Null\n  }\n  try {\n    $stage='remove_previous_managed_acl'\n    if($oldManaged.Count -gt 0){$oldManaged|Remove-VMNetworkAdapterExtendedAcl -ErrorAction Stop}\n    $stage='add_requested_acl'\n    foreach($entry in @($request.entries)){Add-ManagedEntry $entry}\n    $stage='verify_requested_acl'\n    $actual=@(Get-Managed|Where-Object{[int]$_.Weight -ne [int]$request.temporaryDenyWeight -and $lockWeights -notcontains [int]$_.Weight}|ForEach-Object{Convert-ManagedEntry $_}|Sort-Object weight)\n    $expected=@($request.entries|ForEach-Object{Convert-ManagedEntry $_}|Sort-Object weight)\n    $actualJson=ConvertTo-Json -InputObject @($actual) -Depth 8 -Compress\n    $expectedJson=ConvertTo-Json -InputObject @($expected) -Depth 8 -Compress\n    if($actualJson -cne $expectedJson){throw \"SECURITY_POLICY_VERIFY_FAILED expected=$expectedJson actual=$actualJson\"}\n  } catch {\n    $applyFailure=$_\n    $applyFailureStage=$stage\n    try {\n      $stage='rollback_remove_partial_acl'\n      $current=@(Get-Managed|Where-Object{[int]$_.Weight -ne [int]$request.temporaryDenyWeight -and $lockWeights -notcontains [int]$_.Weight})\n      if($current.Count -gt 0){$current|Remove-VMNetworkAdapterExtendedAcl -ErrorAction Stop}\n      $stage='rollback_restore_previous_acl'\n      foreach($entry in @($oldManaged)){Add-ManagedEntry (Convert-ManagedEntry $entry)}\n      $stage='rollback_remove_temporary_deny'\n      $temporaryNow=@(Get-Managed|Where-Object{[int]$_.Weight -eq [int]$request.temporaryDenyWeight})\n      if($temporaryNow.Count -gt 0){$temporaryNow|Remove-VMNetworkAdapterExtendedAcl -ErrorAction Stop}\n    } catch {\n      [Console]::Error.WriteLine(\"ROLLBACK_FAILED originalStage=$applyFailureStage rollbackStage=$stage\")\n      throw\n    }\n    $stage=$applyFailureStage\n    throw $applyFailure\n  }\n  $stage='remove_temporary_deny'\n  $temporaryAfter=@(Get-Managed|Where-Object{[int]$_.Weight -eq [int]$request.temporaryDenyWeight})\n  if($temporaryAfter.Count -gt 0){$temporaryAfter|Remove-VMNetworkAdapterExtendedAcl -ErrorAction Stop}\n  $stage='read_final_acl'\n  $final=@(Get-Managed|ForEach-Object{Convert-ManagedEntry $_}|Sort-Object weight)\n  [PSCustomObject]@{entries=@($final);temporaryDenyPresent=$false}|ConvertTo-Json -Depth 8 -Compress\n} catch {\n  $message=(($_.Exception.Message -replace '\\r?\\n',' ') -replace '\\s+',' ').Trim()\n  $errorId=[string]$_.FullyQualifiedErrorId\n  $category=[string]$_.CategoryInfo.Category\n  [Console]::Error.WriteLine(\"event=security_policy_powershell_failed stage=$stage errorId=$errorId category=$category message=$message\")\n  throw\n}";

        /// <summary>
        /// The options snapshot is read once here, and PlatformManagementCidrs is taken from it on
        /// every apply.
        /// </summary>
        public SecurityPolicyService(IOptions<AgentOptions> configuredOptions, ILogger<SecurityPolicyService> logger)
        {
            _logger = logger;
            options = configuredOptions.Value;
        }

        /// <summary>
        /// Asks the host which of the three ACL commands are missing and reports enforcement as
        /// available only when none are. Every other field of the result is a fixed value set here,
        /// not read from the host.
        /// </summary>
        public async Task<SecurityPolicyCapabilitiesResult> GetCapabilitiesAsync(CancellationToken cancellationToken)
        {
            // No standard input is passed, so nothing is written to the worker before its input is
            // closed. A missing Hyper-V module makes the script fail, which surfaces as the
            // ProvisioningException raised for a non-zero exit.
            var source = await RunPowerShellAsync("$ErrorActionPreference='Stop'\nImport-Module Hyper-V -ErrorAction Stop\n$required=@(\n  'Add-VMNetworkAdapterExtendedAcl',\n  'Get-VMNetworkAdapterExtendedAcl',\n  'Remove-VMNetworkAdapterExtendedAcl'\n)\n$missing=@($required|Where-Object{-not (Get-Command $_ -ErrorAction SilentlyContinue)})\n[PSCustomObject]@{\n  hostEnforcementAvailable=($missing.Count -eq 0)\n  provider='hyperv-extended-port-acl'\n  missingCommands=@($missing)\n}|ConvertTo-Json -Depth 4 -Compress", string.Empty, cancellationToken);
            // A JSON null deserializes to null and is reported as a retryable invalid response.
            var capability = JsonSerializer.Deserialize<HostCapability>(source, JsonOptions)
                ?? throw new ProvisioningException("SECURITY_POLICY_CAPABILITY_INVALID", "Hyper-V returned an invalid security policy capability response.", true);
            return new SecurityPolicyCapabilitiesResult(
                capability.HostEnforcementAvailable,
                capability.Provider,
                capability.MissingCommands,
                AddressFamily: "ipv4",
                ["inbound", "outbound"],
                ["tcp", "udp", "icmp", "all"],
                ["allow", "deny"],
                MaxRules: 64,
                PreserveRemoteAccessSupported: true,
                OutboundRulesSupported: true,
                DefaultInboundAction: "allow",
                DefaultOutboundAction: "allow",
                ManagedWeightMinimum: ManagedWeightMinimum,
                ManagedWeightMaximum: ManagedWeightMaximum);
        }

        /// <summary>
        /// Validates the policy and remote port, builds the full managed entry list, runs the apply
        /// worker and then checks its report: no temporary deny may remain, and the count of
        /// non-lock entries must equal the requested count. Progress is reported at 20, 55 and 90,
        /// in that order, before each phase.
        /// </summary>
        public async Task<SecurityPolicyEnforcementResult> ApplyAsync(
            string vmName,
            string adapterName,
            int remotePort,
            IReadOnlyList<string> remoteAllowedSourceCidrs,
            SecurityPolicyDefinition policy,
            Func<ProvisionProgress, Task> onProgress,
            CancellationToken cancellationToken)
        {
            // Normalize runs before Validate, so validation and the policy hash both see the
            // normalized policy. Any validation error, regardless of how many, rejects the call as
            // non-retryable.
            SecurityPolicyValidator.Normalize(policy);
            if (SecurityPolicyValidator.Validate(policy, "securityPolicy").Count > 0)
                throw new ProvisioningException("SECURITY_POLICY_INVALID", "The security policy failed Agent validation.", false);
            // The port is written into the preserved-access and platform-management entries, so an
            // out-of-range value such as 0 or 70000 is rejected before anything reaches Hyper-V.
            if (remotePort is < 1 or > 65535)
                throw new ProvisioningException("REMOTE_ACCESS_PROFILE_INVALID", "The persisted remote access port is invalid.", false);
            await onProgress(new ProvisionProgress("building_security_policy", 20));
            // This hash is taken from the policy itself, separately from the ACL hash computed
            // later from what Hyper-V reports.
            var policyHash = SecurityPolicyValidator.ComputePolicyHash(policy);
            var entries = BuildEffectiveEntries(remotePort, remoteAllowedSourceCidrs, policy);
            // Property names serialize in camelCase and must match what ApplyScript reads, such as
            // $request.networkLockInboundWeight. The lock weights 64900 and 64901 tell the script
            // which entries to leave in place.
            var request = new PowerShellPolicyRequest(
                vmName,
                adapterName,
                entries,
                ManagedWeightMinimum,
                ManagedWeightMaximum,
                TemporaryDenyWeight,
                TemporaryDenyWeight - 100,
                TemporaryDenyWeight - 99);
            await onProgress(new ProvisionProgress("applying_security_policy", 55));
            PowerShellInspection applied;
            try
            {
                applied = JsonSerializer.Deserialize<PowerShellInspection>(
                    await RunPowerShellAsync(ApplyScript, JsonSerializer.Serialize(request, JsonOptions), cancellationToken),
                    JsonOptions) ?? throw new ProvisioningException("SECURITY_POLICY_RESPONSE_INVALID", "Hyper-V returned an invalid security policy apply response.", true);
            }
            catch (ProvisioningException)
            {
                // A ProvisioningException from RunPowerShellAsync is rethrown unchanged, so codes
                // such as SECURITY_POLICY_ROLLBACK_FAILED keep their own retry flag.
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception, such as malformed JSON in the worker's output, becomes a
                // retryable Hyper-V failure that keeps the original exception as its cause.
                throw new ProvisioningException("SECURITY_POLICY_HYPERV_FAILED", "Hyper-V could not apply the requested security policy.", true, exception);
            }

            await onProgress(new ProvisionProgress("verifying_security_policy", 90));
            // The worker's final read includes network-lock entries. They are filtered out here
            // before hashing and counting, which matches the set InspectAsync hashes.
            var appliedEntries = NormalizeEntries(applied.Entries)
                .Where(x => !IsNetworkLockWeight(x.Weight))
                .ToList();
            var aclHash = ComputeAclHash(appliedEntries);
            // Checked before the count, so a leftover temporary deny is reported with its own
            // non-retryable code.
            if (applied.TemporaryDenyPresent)
                throw new ProvisioningException("SECURITY_POLICY_TEMPORARY_DENY_REMAINS", "The temporary fail-closed ACL was not removed after policy application.", false);
            // Only the count is compared here; the entry-by-entry comparison already ran inside
            // ApplyScript.
            if (appliedEntries.Count != entries.Count)
                throw new ProvisioningException("SECURITY_POLICY_VERIFY_FAILED", "Hyper-V did not report the expected number of managed ACL entries.", true);
            _logger.LogInformation(
                "Security policy {SecurityGroupId} revision {Revision} applied to VM {VmName} adapter {AdapterName}; managed ACL hash {ManagedAclHash}.",
                policy.SecurityGroupId,
                policy.Revision,
                vmName,
                adapterName,
                aclHash);
            return new SecurityPolicyEnforcementResult(
                policy.SecurityGroupId,
                policy.Revision,
                policyHash,
                aclHash,
                appliedEntries.Count,
                adapterName,
                "external",
                true,
                policy.PreserveRemoteAccess);
        }

        /// <summary>
        /// Reads the adapter's managed ACL without changing it. All normalized entries, network
        /// locks included, are returned, while the hash and count cover only non-lock entries, the
        /// same set ApplyAsync hashes and counts.
        /// </summary>
        public async Task<SecurityPolicyInspection> InspectAsync(string vmName, string adapterName, CancellationToken cancellationToken)
        {
            var request = new PowerShellInspectRequest(
                vmName,
                adapterName,
                ManagedWeightMinimum,
                ManagedWeightMaximum,
                TemporaryDenyWeight,
                TemporaryDenyWeight - 100,
                TemporaryDenyWeight - 99);
            var payload = await RunPowerShellAsync(InspectScript, JsonSerializer.Serialize(request, JsonOptions), cancellationToken);
            var inspected = JsonSerializer.Deserialize<PowerShellInspection>(payload, JsonOptions)
                ?? throw new ProvisioningException("SECURITY_POLICY_QUERY_INVALID", "Hyper-V returned an invalid security policy query response.", true);
            var entries = NormalizeEntries(inspected.Entries);
            var policyEntries = entries.Where(x => !IsNetworkLockWeight(x.Weight)).ToList();
            return new SecurityPolicyInspection(ComputeAclHash(policyEntries), policyEntries.Count, entries, inspected.TemporaryDenyPresent);
        }

        /// <summary>
        /// Builds the desired managed entries in four groups: enabled customer rules in ascending
        /// priority, preserved remote access when requested, platform management, then the two
        /// default actions. The result passes through NormalizeEntries, which sorts by weight, so
        /// the final order comes from the weights and not from the order of insertion.
        /// </summary>
        private IReadOnlyList<SecurityPolicyAclEntry> BuildEffectiveEntries(int remotePort, IReadOnlyList<string> remoteAllowedSourceCidrs, SecurityPolicyDefinition policy)
        {
            var entries = new List<SecurityPolicyAclEntry>();
            foreach (var rule in policy.Rules.Where(x => x.Enabled).OrderBy(x => x.Priority))
            {
                // Protocols map onto the forms NormalizeProtocol produces: icmp becomes protocol
                // number 1, all becomes null for no protocol filter, and any other value aborts
                // the whole build.
                var protocol = rule.Protocol switch
                {
                    "tcp" => "tcp",
                    "udp" => "udp",
                    "icmp" => "1",
                    "all" => null,
                    _ => throw new ProvisioningException("SECURITY_POLICY_INVALID", "A security policy protocol is invalid.", false)
                };
                // For example, PortFrom 80 with PortTo 443 gives 80-443, 22 with 22 gives 22, and
                // a null PortFrom gives no port filter.
                var port = rule.PortFrom is null ? null : rule.PortFrom == rule.PortTo ? rule.PortFrom.Value.ToString() : $"{rule.PortFrom.Value}-{rule.PortTo.Value}";
                // The port goes to LocalPort for inbound rules and to RemotePort for outbound
                // rules; a direction that is neither leaves both empty.
                entries.Add(new SecurityPolicyAclEntry(
                    rule.Action,
                    rule.Direction,
                    rule.RemoteCidr,
                    rule.Direction == "inbound" ? port : null,
                    rule.Direction == "outbound" ? port : null,
                    protocol,
                    CustomerRuleWeightBase + (ManagedWeightMinimum - rule.Priority),
                    false,
                    "user",
                    "customer",
                    true,
                    true,
                    "customer-rule"));
            }

            if (policy.PreserveRemoteAccess)
            {
                var preservedSources = (remoteAllowedSourceCidrs.Count == 0 ? ["0.0.0.0/0"] : remoteAllowedSourceCidrs)
                    .Select(SecurityPolicyValidator.NormalizeIpv4Cidr)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                for (var index = 0; index < preservedSources.Length; index += 1)
                    entries.Add(new SecurityPolicyAclEntry("allow", "inbound", preservedSources[index], remotePort.ToString(), null, "tcp", PreservedRemoteAccessWeightBase + index, false, "system", "agent", false, false, "preserve-remote-access"));
            }

            var managementCidrs = options.PlatformManagementCidrs
                .Select(SecurityPolicyValidator.NormalizeIpv4Cidr)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Each management CIDR gets an inbound TCP allow to the same remote-access port.
            for (var index = 0; index < managementCidrs.Length; index += 1)
                entries.Add(new SecurityPolicyAclEntry("allow", "inbound", managementCidrs[index], remotePort.ToString(), null, "tcp", PlatformManagementWeightBase + index, false, "system", "agent", false, false, "platform-management"));

            // Default actions carry no address, port or protocol filter and sit at the fixed
            // weights 10001 and 10002.
            entries.Add(new SecurityPolicyAclEntry(policy.DefaultInboundAction, "inbound", null, null, null, null, DefaultInboundWeight, false, "system", "agent", false, false, "default-inbound-action"));
            entries.Add(new SecurityPolicyAclEntry(policy.DefaultOutboundAction, "outbound", null, null, null, null, DefaultOutboundWeight, false, "system", "agent", false, false, "default-outbound-action"));
            return NormalizeEntries(entries);
        }

        /// <summary>
        /// Applied both to built entries and to entries reported by Hyper-V, so the two compare and
        /// hash alike. Metadata is classified from the original entry before its fields are
        /// normalized. A null input yields an empty list, and an action or direction that
        /// normalizes to null becomes an empty string.
        /// </summary>
        private static List<SecurityPolicyAclEntry> NormalizeEntries(IEnumerable<SecurityPolicyAclEntry> entries) => ((entries ?? [])
            .Select(x =>
            {
                var metadata = ClassifyAclEntry(x);
                return new SecurityPolicyAclEntry(
                    NormalizeAclValue(x.Action) ?? string.Empty,
                    NormalizeAclValue(x.Direction) ?? string.Empty,
                    NormalizeIpAddress(x.RemoteIPAddress),
                    NormalizePort(x.LocalPort),
                    NormalizePort(x.RemotePort),
                    NormalizeProtocol(x.Protocol),
                    x.Weight,
                    x.Stateful,
                    metadata.Owner,
                    metadata.Source,
                    metadata.VisibleToUser,
                    metadata.Editable,
                    metadata.Reason);
            })
            .OrderBy(x => x.Weight)).ToList();

        /// <summary>
        /// An entry with an explicit owner other than user keeps its metadata, with the source
        /// defaulting to agent. Otherwise the weight decides, and the checks run in order; the
        /// network-lock test must come before the platform-management range because 64900 and 64901
        /// fall inside 50000 to 64999. Any weight left unmatched, customer weights included, is
        /// classed as a customer rule.
        /// </summary>
        private static SecurityAclMetadata ClassifyAclEntry(SecurityPolicyAclEntry entry)
        {
            if (!string.IsNullOrWhiteSpace(entry.Owner) && !entry.Owner.Equals("user", StringComparison.OrdinalIgnoreCase))
                return new SecurityAclMetadata(entry.Owner, string.IsNullOrWhiteSpace(entry.Source) ? "agent" : entry.Source, entry.VisibleToUser, entry.Editable, entry.Reason);
            if (entry.Weight == DefaultInboundWeight) return SystemAcl("default-inbound-action");
            if (entry.Weight == DefaultOutboundWeight) return SystemAcl("default-outbound-action");
            if (entry.Weight is >= PreservedRemoteAccessWeightBase and < PlatformManagementWeightBase) return SystemAcl("preserve-remote-access");
            if (IsNetworkLockWeight(entry.Weight)) return SystemAcl("expired-network-lock");
            if (entry.Weight is >= PlatformManagementWeightBase and < TemporaryDenyWeight) return SystemAcl("platform-management");
            if (entry.Weight == TemporaryDenyWeight) return SystemAcl("temporary-deny");
            return new SecurityAclMetadata("user", "customer", true, true, "customer-rule");
        }

        /// <summary>
        /// System entries are hidden from users and are not editable.
        /// </summary>
        private static SecurityAclMetadata SystemAcl(string reason) => new("system", "agent", false, false, reason);

        /// <summary>
        /// True only for 64900 and 64901, the inbound and outbound lock weights passed to both
        /// scripts.
        /// </summary>
        private static bool IsNetworkLockWeight(int weight) => weight is TemporaryDenyWeight - 100 or TemporaryDenyWeight - 99;

        /// <summary>
        /// Null, blank, any and * all return null, so every spelling of no filter compares equal.
        /// Other values are trimmed and lower-cased, so " TCP " becomes tcp.
        /// </summary>
        private static string? NormalizeAclValue(string? value)
        {
            var normalized = value?.Trim();
            if (string.IsNullOrWhiteSpace(normalized) || normalized.Equals("any", StringComparison.OrdinalIgnoreCase) || normalized.Equals("*", StringComparison.Ordinal))
                return null;
            return normalized.ToLowerInvariant();
        }

        /// <summary>
        /// Maps Hyper-V's numeric forms onto the names used when building: 6 becomes tcp, 17
        /// becomes udp and 0 becomes no filter. icmp goes the other way, to 1, which matches
        /// BuildEffectiveEntries.
        /// </summary>
        private static string? NormalizeProtocol(string? value)
        {
            var normalized = NormalizeAclValue(value);
            return normalized switch
            {
                "0" => null,
                "6" => "tcp",
                "17" => "udp",
                "icmp" => "1",
                _ => normalized
            };
        }

        /// <summary>
        /// 0 and 0-65535 mean every port and become null. A range with equal ends collapses, so
        /// 443-443 becomes 443. Other values lose their spaces, so "80 - 90" becomes 80-90.
        /// </summary>
        private static string? NormalizePort(string? value)
        {
            var normalized = NormalizeAclValue(value);
            if (normalized is null || normalized == "0" || normalized == "0-65535")
                return null;
            var endpoints = normalized.Split('-', 2, StringSplitOptions.TrimEntries);
            if (endpoints.Length == 2 && endpoints[0].Equals(endpoints[1], StringComparison.Ordinal))
                return endpoints[0];
            return normalized.Replace(" ", string.Empty, StringComparison.Ordinal);
        }

        private static string? NormalizeIpAddress(string? value)
        {
            var normalized = NormalizeAclValue(value);
            return normalized?.EndsWith("/32", StringComparison.Ordinal) == true ? normalized[..^3] : normalized;
        }

        /// <summary>
        /// Lower-case hex SHA-256 of the camelCase JSON of the entries sorted by weight. Metadata
        /// fields are part of that JSON, so a change in classification also changes the hash.
        /// </summary>
        private static string ComputeAclHash(IReadOnlyList<SecurityPolicyAclEntry> entries) =>
            Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(entries.OrderBy(x => x.Weight), JsonOptions))).ToLowerInvariant();

        /// <summary>
        /// Runs a script in a fresh powershell.exe process, feeds it standardInput and returns the
        /// trimmed standard output. A non-zero exit becomes a ProvisioningException that carries
        /// the sanitized standard error.
        /// </summary>
        internal async Task<string> RunPowerShellAsync(string script, string standardInput, CancellationToken cancellationToken)
        {
            // Progress output is silenced, and console input and output are switched to UTF-8
            // without a BOM to match the encodings set on the redirected streams. The script runs
            // inside a script block invoked with &, so it gets its own child scope.
            var scriptBody = "$ProgressPreference='SilentlyContinue';$utf8=New-Object System.Text.UTF8Encoding($false);[Console]::InputEncoding=$utf8;[Console]::OutputEncoding=$utf8;& {\n" + script + "\n}";
            // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the script needs no quoting on the command line.
            var encodedCommand = Convert.ToBase64String(Encoding.Unicode.GetBytes(scriptBody));
            var startInfo = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encodedCommand)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false)
            };
            // Process.Start returning null is reported as a retryable start failure.
            using var process = Process.Start(startInfo) ?? throw new ProvisioningException("SECURITY_POLICY_POWERSHELL_START_FAILED", "Unable to start the Hyper-V security policy worker.", true);
            // Cancellation kills the whole process tree, so no worker keeps changing the ACL after
            // the call.
            using var kill = cancellationToken.Register(() => { try { process.Kill(true); } catch { } });
            if (!string.IsNullOrEmpty(standardInput))
                await process.StandardInput.WriteAsync(standardInput.AsMemory(), cancellationToken);
            // Standard input is closed even when nothing was written, so the script's ReadToEnd on
            // its input can return.
            process.StandardInput.Close();
            // Both streams are read concurrently, and the reads start before waiting for exit, so
            // a full output pipe cannot stall the worker while the agent waits.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
            // On cancellation the registration above kills the process tree, and this wait throws
            // OperationCanceledException.
            await process.WaitForExitAsync(cancellationToken);
            var stdout = (await stdoutTask).Trim();
            var stderr = (await stderrTask).Trim();
            if (process.ExitCode != 0)
            {
                // The ROLLBACK_FAILED marker written by ApplyScript's inner catch picks the error
                // code; the match ignores case.
                var rollbackFailed = stderr.Contains("ROLLBACK_FAILED", StringComparison.OrdinalIgnoreCase);
                var diagnostic = SanitizePowerShellFailure(stderr);
                _logger.LogWarning(
                    "event=security_policy_powershell_failed exitCode={ExitCode} rollbackFailed={RollbackFailed} details={Details}",
                    process.ExitCode,
                    rollbackFailed,
                    string.IsNullOrWhiteSpace(diagnostic) ? "unavailable" : diagnostic);
                var message = rollbackFailed
                    ? "Hyper-V security policy application failed and the previous managed ACL could not be fully restored."
                    : "Hyper-V security policy application failed.";
                // A failed rollback gives SECURITY_POLICY_ROLLBACK_FAILED and is not retryable;
                // any other failure is retryable. A non-empty diagnostic is appended to the
                // message.
                throw new ProvisioningException(
                    rollbackFailed ? "SECURITY_POLICY_ROLLBACK_FAILED" : "SECURITY_POLICY_HYPERV_FAILED",
                    string.IsNullOrWhiteSpace(diagnostic) ? message : $"{message} {diagnostic}",
                    retryable: !rollbackFailed);
            }
            return stdout;
        }

        /// <summary>
        /// Fits standard error onto one line. Encoded and raw line breaks become spaces and HTML
        /// entities are decoded. Values after password- or secret-like keys are redacted, so
        /// password=abc becomes password=[REDACTED]. Tags are then stripped, whitespace is
        /// collapsed and the result is cut to 1200 characters.
        /// </summary>
        private static string SanitizePowerShellFailure(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var normalized = value
                .Replace("_x000D__x000A_", " ", StringComparison.OrdinalIgnoreCase)
                .Replace("\r", " ", StringComparison.Ordinal)
                .Replace("\n", " ", StringComparison.Ordinal);
            normalized = WebUtility.HtmlDecode(normalized);
            normalized = Regex.Replace(
                normalized,
                @"(?i)\b(currentAdminPassword|newAdminPassword|adminPassword|apiSecret|password|secret)\b\s*[=:]\s*[^,;\s<]+",
                "$1=[REDACTED]");
            normalized = Regex.Replace(normalized, @"<[^>]+>", " ");
            normalized = Regex.Replace(normalized, @"\s+", " ").Trim();
            return normalized.Length <= 1200 ? normalized : normalized[..1200];
        }

        /// <summary>
        /// Web defaults write camelCase names, which the scripts read, and reading is
        /// case-insensitive for the scripts' output.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Serialized to ApplyScript's standard input. The script reads each camelCase property
        /// name, so renaming a property changes what the script receives.
        /// </summary>
        private sealed record PowerShellPolicyRequest(
            string VmName,
            string AdapterName,
            IReadOnlyList<SecurityPolicyAclEntry> Entries,
            int ManagedWeightMinimum,
            int ManagedWeightMaximum,
            int TemporaryDenyWeight,
            int NetworkLockInboundWeight,
            int NetworkLockOutboundWeight);

        private sealed record SecurityAclMetadata(string Owner, string Source, bool VisibleToUser, bool Editable, string? Reason);
        /// <summary>
        /// The same fields as the apply request without the entries. InspectScript reads only the
        /// adapter, the weight range and the temporary deny weight.
        /// </summary>
        private sealed record PowerShellInspectRequest(
            string VmName,
            string AdapterName,
            int ManagedWeightMinimum,
            int ManagedWeightMaximum,
            int TemporaryDenyWeight,
            int NetworkLockInboundWeight,
            int NetworkLockOutboundWeight);

        /// <summary>
        /// The output shape of both scripts: the entries, plus whether an entry at the temporary
        /// deny weight exists.
        /// </summary>
        private sealed record PowerShellInspection(
            IReadOnlyList<SecurityPolicyAclEntry> Entries,
            bool TemporaryDenyPresent);

        /// <summary>
        /// Matches the camelCase JSON emitted by the capability script.
        /// </summary>
        private sealed record HostCapability(
            bool HostEnforcementAvailable,
            string Provider,
            IReadOnlyList<string> MissingCommands);
    }
