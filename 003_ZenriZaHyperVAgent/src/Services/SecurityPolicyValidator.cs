/*
 * Normalizes, validates, hashes and copies security policy definitions. Normalize trims text and
 * lower-cases the keyword fields, so it must run before Validate, whose keyword checks compare
 * exact lowercase strings. Normalize keeps an unparsable CIDR as typed so that Validate can report
 * it. Validate gathers errors in a dictionary keyed by dotted paths such as
 * securityPolicy.rules[2].protocol and rewrites each valid RemoteCidr to its network form.
 * ComputePolicyHash yields a digest that does not depend on rule order, and NormalizeIpv4Cidr is
 * the CIDR parser both Normalize and Validate use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenriZa.HyperV.Agent.Contracts;

namespace ZenriZa.HyperV.Agent.Services;

public static class SecurityPolicyValidator
{
    /// <summary>
    /// Web defaults serialize property names in camelCase, so every hash depends on these options
    /// as well as on the values; changing them changes all hashes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Mutates the policy in place and expects it to be non-null. Null rule entries are skipped
    /// here and left for Validate to report. Example: a Direction of " Inbound " becomes "inbound".
    /// </summary>
    public static void Normalize(SecurityPolicyDefinition policy)
    {
        policy.SecurityGroupId = policy.SecurityGroupId?.Trim() ?? string.Empty;
        policy.DefaultInboundAction = (policy.DefaultInboundAction ?? string.Empty).Trim().ToLowerInvariant();
        policy.DefaultOutboundAction = (policy.DefaultOutboundAction ?? string.Empty).Trim().ToLowerInvariant();
        // A null rule list becomes empty, so once Normalize has run, Validate's null-rules branch
        // is not reached.
        policy.Rules ??= [];
        foreach (var rule in policy.Rules)
        {
            if (rule is null) continue;
            rule.RuleId = rule.RuleId?.Trim() ?? string.Empty;
            rule.Direction = (rule.Direction ?? string.Empty).Trim().ToLowerInvariant();
            rule.Protocol = (rule.Protocol ?? string.Empty).Trim().ToLowerInvariant();
            var requestedCidr = rule.RemoteCidr?.Trim() ?? string.Empty;
            try { rule.RemoteCidr = NormalizeIpv4Cidr(requestedCidr); }
            catch (InvalidOperationException) { rule.RemoteCidr = requestedCidr; }
            rule.Action = (rule.Action ?? string.Empty).Trim().ToLowerInvariant();
            rule.Description = rule.Description?.Trim() ?? string.Empty;
        }
    }

    /// <summary>
    /// Returns an empty dictionary when the policy is valid. Each key holds one message, and keys
    /// compare ignoring case. A later check on the same key replaces an earlier one; for example,
    /// an attribute failure keyed RuleId is overwritten by the ruleId pattern message.
    /// </summary>
    public static Dictionary<string, string[]> Validate(SecurityPolicyDefinition policy, string prefix = "securityPolicy")
    {
        var errors = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        if (policy is null)
        {
            errors[prefix] = ["Security policy is required."];
            return errors;
        }

        var results = new List<ValidationResult>();
        // Data-annotation attributes run first. Each error key uses the first member name the
        // attribute reports, or "request" when it reports none.
        Validator.TryValidateObject(policy, new ValidationContext(policy), results, validateAllProperties: true);
        foreach (var failure in results)
            errors[$"{prefix}.{failure.MemberNames.FirstOrDefault() ?? "request"}"] = [failure.ErrorMessage ?? "Invalid value."];

        // The id must be 1 to 80 characters and must start with a letter or digit.
        if (!Regex.IsMatch(policy.SecurityGroupId ?? string.Empty, "^[A-Za-z0-9][A-Za-z0-9._-]{0,79}$"))
            errors[$"{prefix}.securityGroupId"] = ["SecurityGroupId must use letters, digits, dots, underscores, or hyphens."];
        if (policy.DefaultInboundAction is not ("allow" or "deny"))
            errors[$"{prefix}.defaultInboundAction"] = ["DefaultInboundAction must be allow or deny."];
        if (policy.DefaultOutboundAction is not ("allow" or "deny"))
            errors[$"{prefix}.defaultOutboundAction"] = ["DefaultOutboundAction must be allow or deny."];

        // Without a rule list no per-rule checks can run, so validation returns with the errors
        // gathered so far.
        if (policy.Rules is null)
        {
            errors[$"{prefix}.rules"] = ["Rules must be an array."];
            return errors;
        }
        // Exceeding the limit is reported, but every rule is still checked.
        if (policy.Rules.Count > 64)
            errors[$"{prefix}.rules"] = ["At most 64 security policy rules are allowed."];

        // RuleId uniqueness ignores case, so "Web" and "web" clash, while priorities must differ
        // exactly. The first occurrence is accepted, and each later duplicate is flagged at its
        // own index.
        var ruleIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var priorities = new HashSet<int>();
        for (var index = 0; index < policy.Rules.Count; index++)
        {
            var rule = policy.Rules[index];
            var path = $"{prefix}.rules[{index}]";
            if (rule is null)
            {
                errors[path] = ["Rule entries must not be null."];
                continue;
            }

            var ruleResults = new List<ValidationResult>();
            Validator.TryValidateObject(rule, new ValidationContext(rule), ruleResults, validateAllProperties: true);
            foreach (var failure in ruleResults)
                errors[$"{path}.{failure.MemberNames.FirstOrDefault() ?? "request"}"] = [failure.ErrorMessage ?? "Invalid value."];
            // Only well-formed ids enter the uniqueness set, so a malformed id receives one error
            // rather than two.
            if (!Regex.IsMatch(rule.RuleId ?? string.Empty, "^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$"))
                errors[$"{path}.ruleId"] = ["RuleId must use letters, digits, dots, underscores, or hyphens."];
            else if (!ruleIds.Add(rule.RuleId))
                errors[$"{path}.ruleId"] = ["RuleId values must be unique in a security policy."];
            if (!priorities.Add(rule.Priority))
                errors[$"{path}.priority"] = ["Priority values must be unique in a security policy."];
            if (rule.Direction is not ("inbound" or "outbound"))
                errors[$"{path}.direction"] = ["Direction must be inbound or outbound."];
            if (rule.Action is not ("allow" or "deny"))
                errors[$"{path}.action"] = ["Action must be allow or deny."];
            if (rule.Protocol is not ("tcp" or "udp" or "icmp" or "all"))
                errors[$"{path}.protocol"] = ["Protocol must be tcp, udp, icmp, or all."];

            // Validate also mutates the rule: a valid RemoteCidr is replaced with its network
            // form. A null value is treated as empty and rejected.
            try { rule.RemoteCidr = NormalizeIpv4Cidr(rule.RemoteCidr); }
            catch (InvalidOperationException) { errors[$"{path}.remoteCidr"] = ["RemoteCidr must be a valid IPv4 address or CIDR."]; }

            // For tcp and udp, omitting both ports means all ports, and a single port is PortFrom
            // equal to PortTo. Example: a range from 443 to 80 is reported under portTo.
            if (rule.Protocol is "tcp" or "udp")
            {
                if (rule.PortFrom.HasValue != rule.PortTo.HasValue)
                    errors[$"{path}.portFrom"] = ["PortFrom and PortTo must both be supplied, or both omitted to allow all ports."];
                else if (rule.PortFrom.HasValue && rule.PortFrom.Value > rule.PortTo!.Value)
                    errors[$"{path}.portTo"] = ["PortTo must be greater than or equal to PortFrom."];
            }
            else if (rule.PortFrom.HasValue || rule.PortTo.HasValue)
                errors[$"{path}.portFrom"] = ["ICMP and all-protocol rules must not contain ports."];
        }

        return errors;
    }

    /// <summary>
    /// Rules are sorted by Priority, then by RuleId ignoring case, so reordering the list leaves
    /// the hash unchanged. Text is hashed as stored, so " Allow" and "allow" give different hashes
    /// unless Normalize ran first. Rules must be non-null with no null entries, or sorting throws.
    /// </summary>
    public static string ComputePolicyHash(SecurityPolicyDefinition policy)
    {
        var canonical = new
        {
            policy.SecurityGroupId,
            policy.Revision,
            policy.DefaultInboundAction,
            policy.DefaultOutboundAction,
            policy.PreserveRemoteAccess,
            Rules = policy.Rules
                .OrderBy(x => x.Priority)
                .ThenBy(x => x.RuleId, StringComparer.OrdinalIgnoreCase)
                .Select(x => new { x.RuleId, x.Direction, x.Protocol, x.RemoteCidr, x.PortFrom, x.PortTo, x.Action, x.Priority, x.Enabled, x.Description })
        };
        // The result is the 32-byte digest as 64 lowercase hex characters.
        var bytes = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(canonical, JsonOptions));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Each rule is copied into a new object, so edits to the returned definition do not reach the
    /// record's rule objects.
    /// </summary>
    public static SecurityPolicyDefinition ToDefinition(SecurityPolicyRecord record) => new()
    {
        SecurityGroupId = record.SecurityGroupId,
        Revision = record.Revision,
        DefaultInboundAction = record.DefaultInboundAction,
        DefaultOutboundAction = record.DefaultOutboundAction,
        PreserveRemoteAccess = record.PreserveRemoteAccess,
        Rules = record.Rules.Select(CloneRule).ToList()
    };

    private static SecurityPolicyRuleDefinition CloneRule(SecurityPolicyRuleDefinition rule) => new()
    {
        RuleId = rule.RuleId,
        Direction = rule.Direction,
        Protocol = rule.Protocol,
        RemoteCidr = rule.RemoteCidr,
        PortFrom = rule.PortFrom,
        PortTo = rule.PortTo,
        Action = rule.Action,
        Priority = rule.Priority,
        Enabled = rule.Enabled,
        Description = rule.Description
    };

    /// <summary>
    /// Returns "a.b.c.d/n" with the host bits cleared, and a bare address gets /32. Invalid input
    /// throws InvalidOperationException, which both callers catch.
    /// </summary>
    public static string NormalizeIpv4Cidr(string value)
    {
        var parts = (value ?? string.Empty).Trim().Split('/', StringSplitOptions.TrimEntries);
        // Only IPv4 is accepted; an IPv6 literal parses but is rejected here, and more than one
        // slash fails the length check. Only four plain decimal octets pass: a zero-padded octet
        // or a shortened address parses to another address and is rejected.
        if (parts.Length is < 1 or > 2 || !IPAddress.TryParse(parts[0], out var address) || address.AddressFamily != AddressFamily.InterNetwork || address.ToString() != parts[0])
            throw new InvalidOperationException("Invalid IPv4 CIDR.");
        // A prefix that is not a number maps to -1, so the range check below rejects it.
        var prefix = parts.Length == 1 ? 32 : int.TryParse(parts[1], out var parsed) ? parsed : -1;
        if (prefix is < 0 or > 32)
            throw new InvalidOperationException("Invalid IPv4 prefix.");
        var b = address.GetAddressBytes();
        // Packs the four octets big-endian into one 32-bit value.
        var value32 = (uint)((b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3]);
        var mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
        var masked = value32 & mask;
        // Unpacks the masked value back into network-order bytes for IPAddress.
        ReadOnlySpan<byte> network = [(byte)(masked >> 24), (byte)(masked >> 16), (byte)(masked >> 8), (byte)masked];
        var normalized = new IPAddress(network);
        // The address is converted to its dotted-decimal text when concatenated.
        return normalized + "/" + prefix;
    }
}
